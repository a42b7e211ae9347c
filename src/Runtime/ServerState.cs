using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Requests;
using CacheLogging;
using CacheState;
using Caching.Engine;
using ClientConnection;
using Comet.Runtime;
using IxriLin.Caching;
using IxriLin.Comet;
using Workers;

namespace Runtime
{
    /// <summary>
    /// Holds the shared state of the server for each shard
    /// </summary>
    internal class ServerState
    {
        /// <summary>
        /// Holds the pending messages of each shard
        /// </summary>
        internal static List<Dictionary<string, PendingEntry>> PendingEntries = new List<Dictionary<string, PendingEntry>>();
        /// <summary>
        /// Holds the listeners of each shard
        /// </summary>
        internal static Dictionary<int, List<AsyncPokeRequest>> ListenersByIndex = new Dictionary<int, List<AsyncPokeRequest>>();
        /// <summary>
        /// Holds the listeners of each shard by key
        /// </summary>
        internal static Dictionary<int, Dictionary<string, List<AsyncPokeRequest>>> ListenersByKey = new Dictionary<int, Dictionary<string, List<AsyncPokeRequest>>>();
        /// <summary>
        /// Holds the origin listeners of each shard by key
        /// </summary>
        internal static Dictionary<int, Dictionary<string, List<AsyncPokeRequest>>> OriginListeners = new Dictionary<int, Dictionary<string, List<AsyncPokeRequest>>>();
        /// <summary>
        /// Filled elsewhere; the constructor leaves it empty.
        /// </summary>
        internal static Dictionary<int, int> IndexMap = new Dictionary<int, int>();
        /// <summary>
        /// List of objects for syncing, one for each shard
        /// </summary>
        internal static object[] IndexLocks;
        /// <summary>
        /// Holds the cache entries of each shard
        /// </summary>
        internal static List<Dictionary<string, CacheEntry>> ItemsByIndex = new List<Dictionary<string, CacheEntry>>();
        internal static Dictionary<string, bool> FlagsByName = new Dictionary<string, bool>();
        internal static List<Dictionary<string, Dictionary<string, bool>>> FlagsByIndexAndName = new List<Dictionary<string, Dictionary<string, bool>>>();
        internal static List<Dictionary<string, List<string>>> GroupMembers = new List<Dictionary<string, List<string>>>();
        /// <summary>
        /// Holds the client statuses of each shard
        /// </summary>
        internal static List<Dictionary<string, ClientCodeStatus>> ClientStatuses = new List<Dictionary<string, ClientCodeStatus>>();
        internal static List<Dictionary<string, Dictionary<string, bool>>> BoolFlagsByIndex = new List<Dictionary<string, Dictionary<string, bool>>>();
        internal static Dictionary<string, int> CountsByName = new Dictionary<string, int>();
        internal static Dictionary<string, List<string>> StringListsByName = new Dictionary<string, List<string>>();
        internal static Dictionary<string, string> ValuesByName = new Dictionary<string, string>();
        internal static List<string> Names = new List<string>();
        /// <summary>
        /// Holds a queue for each shard
        /// </summary>
        internal static Dictionary<int, Queue<string>> QueuesByIndex = new Dictionary<int, Queue<string>>();
        /// <summary>
        /// Holds the cached items
        /// </summary>
        internal static PCache Cache;
        /// <summary>
        /// Starts at zero on each process start; ids are not unique across restarts.
        /// </summary>
        internal static long NextId;
        /// <summary>
        /// Initializes the shard collections and starts the worker threads
        /// </summary>
        static ServerState()
        {
            // Resets the shared heartbeat so the connection monitor does not compare against a
            // value left from earlier use.
            ConnectionManager.HeartbeatCounter = 0;
            NextId = 0;
            Cache = new PCache();
            // Removal callback is set before any shard is filled, so no removal goes unlogged.
            Cache.OnItemRemoved = CacheLogger.OnItemRemoved;
            // Only the collections are sized by the scaled shard count; polling threads below use
            // the unscaled count, so a shard index taken from a listener must stay below the
            // scaled count.
            IndexLocks = new Object[CacheManager.GetScaledShardCount()];
            // Each shard index i gets one entry in every per-shard list and dictionary, so List
            // index and dictionary key i always refer to the same shard.
            for (int i = 0; i < CacheManager.GetScaledShardCount(); i++)
            {
                GroupMembers.Add(new Dictionary<string, List<string>>());
                ClientStatuses.Add(new Dictionary<string, ClientCodeStatus>());
                BoolFlagsByIndex.Add(new Dictionary<string, Dictionary<string, bool>>());
                QueuesByIndex.Add(i, new Queue<string>());
                ListenersByKey.Add(i,new Dictionary<string,List<AsyncPokeRequest>>());
                OriginListeners.Add(i, new Dictionary<string, List<AsyncPokeRequest>>());
                ListenersByIndex.Add(i, new List<AsyncPokeRequest>());
                ItemsByIndex.Add(new Dictionary<string, CacheEntry>());
                // Per-shard lock object; callers lock the shard's own collection in some places,
                // so the two are not interchangeable.
                IndexLocks[i] = new Object();
                FlagsByIndexAndName.Add(new Dictionary<string, Dictionary<string, bool>>());
                PendingEntries.Add(new Dictionary<string, PendingEntry>());
            }
            // One background polling thread per unscaled shard, started with its shard index as
            // the thread argument; background threads do not keep the process alive.
            for (int i = 0; i < CacheManager.GetShardCount(); i++)
            {
                System.Threading.Thread thread = new System.Threading.Thread(PollingWorker.RunLoop);
                thread.IsBackground = true;
                PollingWorker.Threads.Add(thread);
                thread.Start(i);
            }
        }
        /// <summary>
        /// Holds a pending message and its response mode
        /// </summary>
        internal class PendingEntry
        {
            /// <summary>
            /// Holds the message(s) that should be sent to the clients
            /// </summary>
            internal string Content;
            /// <summary>
            /// Holds the response mode of the message(s)
            /// </summary>
            internal CometRuntime.ResponseMode Channel;
            /// <summary>
            /// Stores the message and its response mode
            /// </summary>
            /// <param name="message">The message to send</param>
            /// <param name="mode">The response mode of the message</param>
            public PendingEntry(string message, CometRuntime.ResponseMode mode)
            {
                // Content is appended to later while the shard's pending dictionary is locked, so
                // it must start as the first message text.
                this.Content = message;
                this.Channel = mode;
            }
        }
    }
}
