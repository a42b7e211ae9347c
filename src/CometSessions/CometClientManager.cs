/*
 * Keeps a table of open comet socket connections, keyed by client id and handler name, and pushes
 * messages to them. Connect starts one listener. Its received callback (HandleSubscribe) registers
 * a subscription, and its error callback (ProcessPollRequest) answers a poll. The table is split
 * into shards, and each shard dictionary serves as its own lock. When a subscribed connection
 * closes, its closed handler (RegisterPath) drops the mapping through RemoveRequests, which may
 * then ask the runtime to register the client again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Callbacks;
using Caching.Engine;
using CacheBuffers;
using Comet;
using Comet.Runtime;
using Hashing;
using Runtime;

namespace CometSessions {
    internal static class CometClientManager {

		/// <summary>
		/// Created by Connect and set back to null after a failed bind; the notify and remove
		/// methods do nothing while it is null.
		/// </summary>
		internal static CometListener
			Client;

		/// <summary>
		/// Guards IsStarted in Connect only; the shard dictionaries are locked separately.
		/// </summary>
		internal static object
			SyncRoot;

        /// <summary>
        /// Set by the first Connect and never cleared here, so every later call returns at once,
        /// even after a bind failure.
        /// </summary>
        internal static bool
			IsStarted;

        /// <summary>
        /// One closed-handler delegate per shard, each pointing to RegisterPath; it has the same
        /// length and indexes as PendingRequests.
        /// </summary>
        internal static List<ContextAction>
			ResponseHandlers;

		/// <summary>
		/// Shards of client id to (handler name to connection), picked by KeyHashing.GetBucketIndex
		/// or by a request's PoolIndex; every access to a shard here happens inside a lock on that
		/// shard dictionary.
		/// </summary>
		internal static List<Dictionary<string, Dictionary<string, Sockets.CallContext>>>
			PendingRequests;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartListener(object state) {
            Thread.Sleep(1000);
            CometClientManager.Client.Start();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Connect() {
            // Only the first caller gets past this check, and IsStarted is set before any bind is
            // tried.
            lock (CometClientManager.SyncRoot) {
                if (CometClientManager.IsStarted) { return; }
                CometClientManager.IsStarted = true;
            }
            // An address of IPAddress.None means no socket server is configured, so no listener is
            // created.
            if (!IxriLin.Comet.CometSettings.SocketServerAddress.Equals(IPAddress.None))
            {
                if (CometClientManager.Client == null)
                {
                    try {
                        CometClientManager.Client = new CometListener(IxriLin.Comet.CometSettings.SocketPortNumber, IxriLin.Comet.CometSettings.SocketServerAddress);
                        CometClientManager.Client.ContextName = IxriLin.Comet.CometSettings.SocketOriginName;
                        // Both callbacks are set before the listener is started on the pool
                        // thread.
                        CometClientManager.Client.ReceivedHandler = new ContextAction(HandleSubscribe);
                        CometClientManager.Client.ErrorHandler = new ContextAction(ProcessPollRequest);
                        ThreadPool.QueueUserWorkItem(new WaitCallback(StartListener));
                    }
                    catch
                    {
                        // A partly built listener is stopped and dropped, and a new exception
                        // naming the address and port replaces the original one.
                        if (CometClientManager.Client != null) { try { CometClientManager.Client.Stop(); } catch {} CometClientManager.Client = null; }
                        throw new Exception("Error binding comet service ip " + IxriLin.Comet.CometSettings.SocketServerAddress.ToString() + " & port " + IxriLin.Comet.CometSettings.SocketPortNumber.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Adds one empty shard and one RegisterPath handler per scaled shard count, so indexes 0
        /// to count-1 are valid in both lists.
        /// </summary>
        static CometClientManager() {
            CometClientManager.Client = null;
            CometClientManager.SyncRoot = "ITC"; CometClientManager.IsStarted = false;
            ResponseHandlers = null;
            CometClientManager.PendingRequests = new List<Dictionary<string, Dictionary<string, Sockets.CallContext>>>();

            ResponseHandlers = new List<ContextAction>();

            for (int i = 0; i < CacheManager.GetScaledShardCount(); i++)
            {
                CometClientManager.ResponseHandlers.Add(new ContextAction(RegisterPath));
                CometClientManager.PendingRequests.Add(new Dictionary<string, Dictionary<string, Sockets.CallContext>>());
            }
        }

        /// <summary>
        /// Answers a poll sent over the socket. A path "/abc12/h1/ID" splits into "", "abc12", "h1"
        /// and "ID", giving client id "abc12", handler "h1" and, when present, the last id. A frame
        /// "Hxyz" becomes messages "xyz", which go to the runtime with the request marked as
        /// listening.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ProcessPollRequest(Sockets.CallContext context)
        {
            // Requests without a received message are ignored and left open. The same goes for an
            // empty client id or a message that does not start with "H".
            if (context.Frame == null) { return; }

            // Unlike a missing frame, an empty path, or one with fewer than three segments, closes
            // the connection.
            if (context.GetRequestInfo().Path == "") { context.Close(); return; }
            string path = context.GetRequestInfo().Path;

            string[] parts = path.Split('/');

            if (parts.Length < 3) { context.Close(); return; }

            string clientId = parts[1];
            string handlerName = parts[2];

            if (string.IsNullOrEmpty(clientId)) { return; }

            string messages = context.Frame.ToString();

            if (!messages.StartsWith("H")) { return; }

            messages = messages.Substring(1);

            Requests.AsyncPokeRequest request = new Requests.AsyncPokeRequest(context, null, null);
            request.IsSocketRequest = true;
            request.SetClientId(clientId);
            request.Messages = messages;
            request.UniqueId = handlerName;
            request.SetListening(true);

              // Without a fourth path segment, the last id defaults to the encoded server address.
              string lastId = CometRuntime.GetEncodedIpAddress();

            if (parts.Length > 3)
            {
                lastId = parts[3];
            }

            CometRuntime.SendScriptResponse(ref request, true, ref messages, lastId);
        }

        /// <summary>
        /// Closed handler set on each subscribed connection. It parses the same path layout as
        /// HandleSubscribe and removes that client and handler mapping with deleted false, so the
        /// connection, already closed, is not closed again. Paths with fewer than three segments
        /// are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RegisterPath(Sockets.CallContext context)
        {
            if (context.GetRequestInfo().Path == "") { return; }

            string path = context.GetRequestInfo().Path;

            string[] parts = path.Split('/');

            if (parts.Length < 3) { return; }

            string clientId = parts[1];
            string handlerName = parts[2];

            CometClientManager.RemoveRequests(clientId, handlerName, false);
        }

        /// <summary>
        /// Writes to one handler's connection of the client whose id is passed as uniqueType.
        /// Returns false with no listener or no entry for that id. Returns true whenever the entry
        /// exists, even if uniqueName is missing and nothing is written. The ref argument itself is
        /// not changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool NotifySubscriber(string uniqueType, string uniqueName, ref string message)
        {
            if (CometClientManager.Client == null) { return false; }

            int hash = KeyHashing.GetBucketIndex(uniqueType);

            lock (CometClientManager.PendingRequests[hash])
            {
                Dictionary<string, Sockets.CallContext> connections = null;

                CometClientManager.PendingRequests[hash].TryGetValue(uniqueType, out connections);

                if (connections != null)
                {
                    if (connections.ContainsKey(uniqueName))
                    {
                        Sockets.CallContext connection = connections[uniqueName];

                        string msg = message;

                        msg = Scripting.ScriptBuilder.WrapForClient(uniqueName, msg, false);

                        connection.Write(msg, false, false);
                    }
                }
                else { return false; }
            }

            return true;
        }

        /// <summary>
        /// Same lookup as NotifySubscriber, but the message is wrapped once per handler name and
        /// written to every connection of the client while the shard lock is held.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool NotifyAllSubscribers(string uniqueType, ref string message)
        {
            if (CometClientManager.Client == null) { return false; }

            int hash = KeyHashing.GetBucketIndex(uniqueType);

            lock (CometClientManager.PendingRequests[hash])
            {
                Dictionary<string, Sockets.CallContext> connections = null;

                CometClientManager.PendingRequests[hash].TryGetValue(uniqueType, out connections);

                if (connections != null)
                {
                    foreach (string handlerName in connections.Keys)
                    {
                        Sockets.CallContext connection = connections[handlerName];

                        string msg = message;

                        msg = Scripting.ScriptBuilder.WrapForClient(handlerName, msg, false);

                        connection.Write(msg, false, false);
                    }
                }
                else { return false; }
            }

            return true;
        }

        /// <summary>
        /// Registers a subscription from a path such as "/ab123/h1/ID". It needs four segments, a
        /// client id of at least five characters with digits at positions 3 and 4, and a fourth
        /// segment equal to the encoded server address. A wrong address or too few segments closes
        /// the connection, while a bad client id just returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void HandleSubscribe(Sockets.CallContext context)
        {
            if (context.GetRequestInfo().Path == "") { context.Close(); return; }
            string path = context.GetRequestInfo().Path;

            string[] parts = path.Split('/');

            if (parts.Length < 4) { context.Close(); return; }

            string clientId = parts[1];
            string handlerName = parts[2];

            if (clientId.Length < 5) { return; }

            if (!char.IsDigit(clientId,3)) { return; }

            if (!char.IsDigit(clientId,4)) { return; }

            if (parts[3] != CometRuntime.GetEncodedIpAddress()) { context.Close(); return; }

            // The request is used only for this client's shard index and to read any buffered
            // message for it.
            Requests.AsyncPokeRequest request = new Requests.AsyncPokeRequest();
            request.SetClientId(clientId);

            context.ClientId = clientId;
            // When this connection closes, the shard's RegisterPath delegate removes its mapping.
            context.SetClosedHandler(CometClientManager.ResponseHandlers[request.PoolIndex]);

            lock (CometClientManager.PendingRequests[request.PoolIndex])
            {
                Dictionary<string, Dictionary<string, Sockets.CallContext>> shard = CometClientManager.PendingRequests[request.PoolIndex];

                if (shard.ContainsKey(clientId))
                {
                    if (shard[clientId].ContainsKey(handlerName))
                    {
                        // A newer subscription for the same client and handler replaces the older
                        // one. The older connection is not closed here, and its close no longer
                        // removes the mapping, which is now the newer one's.
                        shard[clientId][handlerName].SetClosedHandler(old => { });
                        shard[clientId][handlerName] = context;
                    }
                    else
                    {
                        shard[clientId].Add(handlerName, context);
                    }
                }
                else
                {
                    // The first subscription for a client creates its handler map.
                    shard.Add(clientId, new Dictionary<string, Sockets.CallContext>());

                    shard[clientId].Add(handlerName, context);
                }
            }

            string out_msg = null;
            bool chunkedModeOverflow = false;
            // A message already buffered for this client is pushed at once to all its handlers,
            // including the one just added, after the shard lock is released.
            if (CacheBufferStore.TryReadEntry(ref request, out out_msg, true, ref chunkedModeOverflow) && out_msg != null)
            {
                CometClientManager.NotifyAllSubscribers(clientId, ref out_msg);
            }
        }

        /// <summary>
        /// Handler name "x" means any handler, so the result is true as soon as the client has an
        /// entry; otherwise the named handler must be registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool HasSubscription(string clientId, string handlerName)
        {
            int pool_index = KeyHashing.GetBucketIndex(clientId);

            lock (CometClientManager.PendingRequests[pool_index])
            {
                if (CometClientManager.PendingRequests[pool_index].ContainsKey(clientId)) {
                    return handlerName == "x" ? true : CometClientManager.PendingRequests[pool_index][clientId].ContainsKey(handlerName);
                }
            }

            return false;
        }

        /// <summary>
        /// Closes and unregisters one connection, dropping the client entry once it has no handlers
        /// left. Handler "y" is ignored, and nothing happens without a listener. Unlike
        /// RemoveRequests, it never re-registers the client with the runtime.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSubscription(string clientId, string handlerName)
        {
            if (handlerName == "y") { return; }

            if (CometClientManager.Client == null) { return; }

            int pool_index = KeyHashing.GetBucketIndex(clientId);

            lock (CometClientManager.PendingRequests[pool_index])
            {
                if (CometClientManager.PendingRequests[pool_index].ContainsKey(clientId))
                {
                    Sockets.CallContext connection = null;

                    CometClientManager.PendingRequests[pool_index][clientId].TryGetValue(handlerName, out connection);

                    if (connection != null)
                    {

                        connection.Close();

                        CometClientManager.PendingRequests[pool_index][clientId].Remove(handlerName);

                        if (CometClientManager.PendingRequests[pool_index][clientId].Count == 0)
                        {
                            CometClientManager.PendingRequests[pool_index].Remove(clientId);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Drops subscriptions for a client and decides whether to re-register it. With handler
        /// "x", each connection gets "slm" and is closed, and then each handler name is
        /// re-registered. Otherwise one mapping is removed, and its connection is closed only when
        /// deleted is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveRequests(string clientId, string handlerName,bool deleted)
        {
            if (CometClientManager.Client == null) { return; }

            int pool_index = KeyHashing.GetBucketIndex(clientId);

            bool remove_reference = false;

            Dictionary<string, Sockets.CallContext> dereference_all=null;

            lock (CometClientManager.PendingRequests[pool_index])
            {
                if (CometClientManager.PendingRequests[pool_index].ContainsKey(clientId))
                {
                        if (handlerName == "x")
                        {
                            // The removed map is kept so the re-registration below can walk it
                            // outside the lock; once it is removed from the shard, no method here
                            // reaches it.
                            CometClientManager.PendingRequests[pool_index].TryGetValue(clientId, out dereference_all);

                            if (dereference_all != null)
                            {
                                foreach (Sockets.CallContext connection in dereference_all.Values)
                                {
                                    // A failed write is ignored so that each connection still gets
                                    // closed.
                                    try { connection.Write("slm", false, false); }
                                    catch { }

                                    connection.Close();

                                }
                            }

                            CometClientManager.PendingRequests[pool_index].Remove(clientId);

                        }
                        else
                        {
                            Sockets.CallContext connection = null;

                            CometClientManager.PendingRequests[pool_index][clientId].TryGetValue(handlerName, out connection);

                            remove_reference = connection!=null;

                            if (deleted)
                            {
                                
                                    if (connection != null)
                                    {
                                        connection.Close();
                                    }
                            }

                            if (remove_reference)
                            {
                                    CometClientManager.PendingRequests[pool_index][clientId].Remove(handlerName);

                                    if (CometClientManager.PendingRequests[pool_index][clientId].Count == 0)
                                    {
                                        CometClientManager.PendingRequests[pool_index].Remove(clientId);
                                    }
                            }
                        }
                }
            }

            // Only the "x" branch sets dereference_all, so that case returns before the
            // single-handler logic.
            if (dereference_all != null)
            {
                foreach (string key in dereference_all.Keys)
                {
                    CometRuntime.TryRegisterClient(clientId, key);
                }

                return;
            }

            if (remove_reference)
            {
                    bool needToClearClient = true;

                    int pool = KeyHashing.GetBucketIndex(clientId);

                    // If the handler's last operation is younger than ConnectionLostTimeout
                    // milliseconds (say 300 ms ago with a 5000 ms timeout), the client is kept. If
                    // it is older, lastOperation is moved back by ListenerTimeout milliseconds and
                    // the client is still kept. needToClearClient stays true only when some step
                    // of the status lookup throws.
                    if (pool >= 0 && handlerName != "ITCS")
                    {
                        lock (ServerState.ClientStatuses[pool])
                        {
                            try
                            {
                                DateTime lastOperation = ServerState.ClientStatuses[pool][clientId].uniqueIds[handlerName].lastOperation;

                                if ((DateTime.Now - lastOperation).TotalMilliseconds < IxriLin.Comet.CometSettings.ConnectionLostTimeout)
                                { needToClearClient = false; }
                                else
                                {
                                    //connection lost

                                    ServerState.ClientStatuses[pool][clientId].uniqueIds[handlerName].lastOperation = DateTime.Now.AddMilliseconds(-1 * IxriLin.Comet.CometSettings.ListenerTimeout);

                                    needToClearClient = false;
                                }
                            }
                            catch { }
                        }
                    }

                    else if (handlerName == "ITC")
                    {
                        // Reached when pool is negative or the handler is "ITCS"; only "ITC"
                        // avoids the clear here, so "ITCS" is always re-registered.
                        needToClearClient = false;
                    }

                    // Re-registration happens outside both locks.
                    if (needToClearClient)
                    {
                        CometRuntime.TryRegisterClient(clientId, handlerName);
                    }
            }
        }
    }
}
