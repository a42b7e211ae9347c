using System;
using System.Collections.Generic;
using System.Linq;
using Requests;
using IxriLin.Comet;
using Runtime;
using Hashing;
using CacheState;

namespace CacheBuffers {
    /// <summary>
    /// Stream management.
    /// </summary>
    internal static class CacheBufferStore {
        /// <summary>
        /// Adds inf to parent client stream.
        /// </summary>
        /// <param name="id">Client ID</param>
        /// <param name="s">Live transfer</param>
        internal static void AppendToEntry(string id, ref string s) {
            // Unknown IDs are ignored, and any exception inside is swallowed, so appending never
            // fails for the caller.
            int pindex = KeyHashing.GetBucketIndex(id);
            try {
                lock (ServerState.ItemsByIndex[pindex]) {
                    if (ServerState.ItemsByIndex[pindex].ContainsKey(id)) {
                        CacheEntry ct = ServerState.ItemsByIndex[pindex][id];
                        ct.Buffer.Append(s);
                        if (CometSettings.QueueLength > 0) {
                            //check the queue length
                            ct.QueueCount++;
                            ct.MessageSizes.Add((long)s.Length);
                            // With a QueueLength above zero, the buffer keeps at most QueueLength
                            // messages and drops the oldest first. For example, with QueueLength 2
                            // and sizes [10, 20], appending 5 removes the first 10 chars and
                            // leaves [20, 5].
                            if (ct.QueueCount > CometSettings.QueueLength) {
                                long remove = ct.MessageSizes[0];
                                ct.MessageSizes.RemoveAt(0);
                                // MessageSizes holds string lengths in append order, so removing
                                // that many leading chars removes exactly the oldest message.
                                ct.Buffer.Remove(0, (int)remove);
                                ct.QueueCount--;
                            }
                        }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Creates a place for the new client.
        /// </summary>
        /// <param name="id">Client ID</param>
        internal static void CreateEntry(string id) {
            // Idempotent: an existing entry and its buffered scripts are kept.
            int pindex = KeyHashing.GetBucketIndex(id);
            lock (ServerState.ItemsByIndex[pindex]) {
                if (!ServerState.ItemsByIndex[pindex].ContainsKey(id)) {
                    ServerState.ItemsByIndex[pindex].Add(id, new CacheEntry());
                }
            }
        }

        /// <summary>
        /// Removes track entry containing client script.
        /// </summary>
        /// <param name="id">Client ID</param>
        internal static void RemoveEntry(string id) {
            int pindex = KeyHashing.GetBucketIndex(id);
            lock (ServerState.ItemsByIndex[pindex]) {
                // Removing an ID that is not present has no effect.
                ServerState.ItemsByIndex[pindex].Remove(id);
            }
        }

        /// <summary>
        /// Gets stream with deleting the last piece, if not empty.
        /// </summary>
        /// <param name="c">Client request transfer object</param>
        /// <param name="scripts">The location where we put the code of the client.</param>
        /// <param name="forceIfWindow">Force TRUE</param>
        /// <param name="chunkedModeOverflow">Enables buffer overflow monitoring</param>
        /// <returns>TRUE if successfully popped out, otherwise FALSE.</returns>
        internal static bool TryReadEntry(ref AsyncPokeRequest c, out string scripts, bool forceIfWindow, ref bool chunkedModeOverflow) {
            // Returns true whenever the entry exists, even when scripts is empty. Returns false
            // only when there is no entry for the client.
            scripts = null;
            chunkedModeOverflow = false;
            int i = 0;
            lock (ServerState.ItemsByIndex[c.PoolIndex]) {
                if (ServerState.ItemsByIndex[c.PoolIndex].ContainsKey(c.GetClientId())) {
                    if (CometSettings.QueueLength > 0) {
                        // The whole buffer is drained below, so the queue bookkeeping starts again
                        // from zero.
                        ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].QueueCount = 0;
                        ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].MessageSizes.Clear();
                    }
                    scripts = ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].Buffer.ToString();
                    i = scripts.Length;
                    if (i > 0) {
                        if (CometSettings.ChunkedMode) {
                            // ChunkBytes counts chars delivered since the last overflow. Once it
                            // exceeds 200000, the overflow flag is set and the count starts again
                            // from 0.
                            ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].ChunkBytes += (long)i;
                            if (ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].ChunkBytes > 200000) {
                                chunkedModeOverflow = true;
                                ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].ChunkBytes = 0;
                            }
                        }
                        // Removes only the chars just read, under the same lock, so nothing
                        // appended later can be lost between the read and the removal.
                        ServerState.ItemsByIndex[c.PoolIndex][c.GetClientId()].Buffer.Remove(0, i);
                    }
                }
            }
            if (scripts != null)
                return (true);
            return (false); 
        }
    }
}
