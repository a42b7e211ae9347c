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
        /// <param name="script">Live transfer</param>
        internal static void AppendToEntry(string id, ref string script) {
            // Unknown IDs are ignored, and any exception inside is swallowed, so appending never
            // fails for the caller.
            int pindex = KeyHashing.GetBucketIndex(id);
            try {
                lock (ServerState.ItemsByIndex[pindex]) {
                    if (ServerState.ItemsByIndex[pindex].ContainsKey(id)) {
                        CacheEntry entry = ServerState.ItemsByIndex[pindex][id];
                        entry.Buffer.Append(script);
                        if (CometSettings.QueueLength > 0) {
                            //check the queue length
                            entry.QueueCount++;
                            entry.MessageSizes.Add(script.Length);
                            // With a QueueLength above zero, the buffer keeps at most QueueLength
                            // messages and drops the oldest first. For example, with QueueLength 2
                            // and sizes [10, 20], appending 5 removes the first 10 chars and
                            // leaves [20, 5].
                            if (entry.QueueCount > CometSettings.QueueLength) {
                                long oldestLength = entry.MessageSizes[0];
                                entry.MessageSizes.RemoveAt(0);
                                // MessageSizes holds string lengths in append order, so removing
                                // that many leading chars removes exactly the oldest message.
                                entry.Buffer.Remove(0, (int)oldestLength);
                                entry.QueueCount--;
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
        /// <param name="request">Client request transfer object</param>
        /// <param name="scripts">The location where we put the code of the client.</param>
        /// <param name="forceIfWindow">Force TRUE</param>
        /// <param name="chunkedModeOverflow">Enables buffer overflow monitoring</param>
        /// <returns>TRUE if successfully popped out, otherwise FALSE.</returns>
        internal static bool TryReadEntry(ref AsyncPokeRequest request, out string scripts, bool forceIfWindow, ref bool chunkedModeOverflow) {
            // Returns true whenever the entry exists, even when scripts is empty. Returns false
            // only when there is no entry for the client.
            scripts = null;
            chunkedModeOverflow = false;
            int length = 0;
            lock (ServerState.ItemsByIndex[request.PoolIndex]) {
                if (ServerState.ItemsByIndex[request.PoolIndex].ContainsKey(request.GetClientId())) {
                    if (CometSettings.QueueLength > 0) {
                        // The whole buffer is drained below, so the queue bookkeeping starts again
                        // from zero.
                        ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].QueueCount = 0;
                        ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].MessageSizes.Clear();
                    }
                    scripts = ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].Buffer.ToString();
                    length = scripts.Length;
                    if (length > 0) {
                        if (CometSettings.ChunkedMode) {
                            // ChunkBytes counts chars delivered since the last overflow. Once it
                            // exceeds 200000, the overflow flag is set and the count starts again
                            // from 0.
                            ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].ChunkBytes += length;
                            if (ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].ChunkBytes > 200000) {
                                chunkedModeOverflow = true;
                                ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].ChunkBytes = 0;
                            }
                        }
                        // Removes only the chars just read, under the same lock, so nothing
                        // appended later can be lost between the read and the removal.
                        ServerState.ItemsByIndex[request.PoolIndex][request.GetClientId()].Buffer.Remove(0, length);
                    }
                }
            }
            if (scripts != null)
                return (true);
            return (false); 
        }
    }
}
