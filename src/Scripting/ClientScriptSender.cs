/*
 * Delivers script strings to clients and keeps the bookkeeping around delivery. TrySendScript and
 * WriteToClient write straight to one request's HTTP response or socket, and TrySendScript stores
 * what it could not deliver in request.PendingScripts. The fan-out methods hand a script to each
 * client's subscribers and fall back to that client's CacheBufferStore entry when
 * NotifyAllSubscribers returns false. BroadcastScript also queues the script on every shard with
 * client statuses and can forward it as a SendToAll message. Shared static state holds the
 * throttle counters and a pending-write counter that the methods here change through Interlocked.
 */
namespace Scripting
{
    using System;
    using System.Runtime.CompilerServices;

    internal class ClientScriptSender
    {
        #region Fields
        internal static bool IsSuspended;
        /// <summary>
        /// SendThrottledScript adds ThrottleStep to ThrottleCounter on each call, and a step of
        /// zero or less turns throttling off.
        /// </summary>
        internal static long ThrottleStep;
        internal static long ThrottleCounter;
        internal static string ThrottleSuffix = Licensing2.NativeHelper.DecryptString(30254);
        internal static long PendingWriteCount;
        #endregion

        #region Methods
        /// <summary>
        /// Returns true when request is null or the script was written. Returns false when there is
        /// no HttpContext, a write throws, the client drops during the write, or the client was not
        /// connected at the start. When storing, pending is preferred over script, so a caller can
        /// queue a different form than the one sent. When pending is null after wrapping, the
        /// stored script keeps the chunked wrapping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static bool TrySendScript(string script, string pending, ref Requests.AsyncPokeRequest request)
        {
            if (request != null)
            {
                System.Web.HttpContext context = request.Context;
                if (context == null)
                {
                    request.PendingScripts.Append(pending ?? script);
                    return false;
                }

                if (context.Response.IsClientConnected)
                {
                    // Chunked requests get a fixed prefix and suffix around the script before any
                    // write path below uses it.
                    if (request.IsChunked)
                    {
                        script = string.Concat(Licensing2.NativeHelper.DecryptString(29594), script, Licensing2.NativeHelper.DecryptString(29600));
                    }

                    try
                    {
                        if (request.IsListening())
                        {
                            // The lowercased request method is compared with a fixed string. For
                            // matching non-desktop requests the script gets a second fixed
                            // wrapping, a failed write falls to the outer catch, and the
                            // connection is not checked again afterwards.
                            if ((context.Request.RequestType.ToLower() == Licensing2.NativeHelper.DecryptString(29606)) && !request.IsDesktop)
                            {
                                context.Response.Write(Licensing2.NativeHelper.DecryptString(29616) + script + Licensing2.NativeHelper.DecryptString(29648));
                            }
                            else
                            {
                                try
                                {
                                    context.Response.Write(script);
                                }
                                catch (System.Exception)
                                {
                                    if (pending != null)
                                    {
                                        request.PendingScripts.Append(pending);
                                    }
                                    else
                                    {
                                        request.PendingScripts.Append(script);
                                    }
                                    return false;
                                }

                                // A write that did not throw can still go to a dropped client, so
                                // the connection is checked again and the script is stored for
                                // later.
                                if (!context.Response.IsClientConnected)
                                {
                                    if (pending != null)
                                    {
                                        request.PendingScripts.Append(pending);
                                    }
                                    else
                                    {
                                        request.PendingScripts.Append(script);
                                    }
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            // Other wise write to response...
                            context.Response.Write(script);
                        }

                        // Flush errors are swallowed, so a failed flush still lets the method
                        // return true.
                        if (request.IsChunked)
                        {
                            try
                            {
                                context.Response.Flush();
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        int markerIndex;

                        // Blank scripts are not logged, nor are scripts where a fixed marker
                        // begins at index 0, 1 or 2. A marker at index 5, or no marker at all,
                        // gets logged with another fixed substring removed.
                        if (IxriLin.Comet.CometSettings.LogClientScripts && script.Trim().Length > 0)
                        {
                            markerIndex = script.IndexOf(Licensing2.NativeHelper.DecryptString(29658));
                            if (markerIndex < 0 || markerIndex > 2)
                            {
                                CacheLogging.CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, Licensing2.NativeHelper.DecryptString(29684) + script.Replace(Licensing2.NativeHelper.DecryptString(29702), string.Empty));
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        request.PendingScripts.Append(pending ?? script);
                        return false;
                    }
                }
                else
                {
                    // With an empty client id there is nothing to unregister; otherwise the client
                    // is unregistered under its id and the request's UniqueId. Neither path stores
                    // the script.
                    if (request.GetClientId() == string.Empty)
                    {
                        return false;
                    }

                    // It seems client is not connected..
                    Comet.Runtime.CometRuntime.UnregisterClient(request.GetClientId(), request.UniqueId);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Socket requests count as connected without a check, while HTTP requests use
        /// IsClientConnected. Write and flush exceptions are swallowed and only logged when
        /// LogClientScripts is on, so the caller never learns whether delivery worked. The flush
        /// comes after logging and only for HTTP requests.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void WriteToClient(string clientId, string sessionId, string script, ref Requests.AsyncPokeRequest request)
        {
            if (request != null)
            {
                var connected = true;
                if (!request.IsSocketRequest)
                {
                    connected = request.Context.Response.IsClientConnected;
                }

                if (connected)
                {
                    try
                    {
                        if (request.IsSocketRequest)
                        {
                            request.SocketContext.Write(script, false, false);
                        }
                        else
                        {
                            request.Context.Response.Write(script);
                        }

                        if (IxriLin.Comet.CometSettings.LogClientScripts && script.Trim().Length > 0)
                        {
                            var markerIndex = script.IndexOf(Licensing2.NativeHelper.DecryptString(29738));
                            if (markerIndex < 0 || markerIndex > 2)
                            {
                                CacheLogging.CacheLogger.AppendLog(clientId, sessionId, Licensing2.NativeHelper.DecryptString(29764) + script.Replace(Licensing2.NativeHelper.DecryptString(29782), string.Empty));
                            }
                        }

                        if (!request.IsSocketRequest)
                        {
                            request.Context.Response.Flush();
                        }
                    }
                    catch (System.Exception)
                    {
                        if (IxriLin.Comet.CometSettings.LogClientScripts)
                        {
                            CacheLogging.CacheLogger.AppendLog(clientId, sessionId, Licensing2.NativeHelper.DecryptString(29818) + script.Replace(Licensing2.NativeHelper.DecryptString(29892), string.Empty));
                        }
                    }
                }
                else if (IxriLin.Comet.CometSettings.LogClientScripts)
                {
                    CacheLogging.CacheLogger.AppendLog(clientId, sessionId, Licensing2.NativeHelper.DecryptString(29928) + script.Replace(Licensing2.NativeHelper.DecryptString(30002), string.Empty));
                }
            }
        }

        /// <summary>
        /// Messages are set on the request before it is queued for dispatch, and request is
        /// dereferenced directly, so it must not be null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void FinishContext(ref Requests.AsyncPokeRequest request, ref string script)
        {
            request.SetMessages(ref script);
            Dispatch.MessageDispatcher.EnqueueMessage(ref request);
        }

        /// <summary>
        /// Subscribers are notified once per active client id, and only when
        /// CometClientManager.Client is set. Each shard's status check and its enqueue take
        /// separate locks, so a shard can gain or lose clients between them. The shard count is
        /// re-read on every pass. With forward false, no SendToAll message reaches
        /// ConnectionManager.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void BroadcastScript(ref string script, bool forward = true)
        {
            System.Threading.Thread.Sleep(1);
            if (CometSessions.CometClientManager.Client != null)
            {
                Comet.Runtime.CometRuntime.GetActiveClientIds(out string[] clientIds);
                var count = clientIds.Length;
                for (var index = 0; index < count; index++)
                {
                    CometSessions.CometClientManager.NotifyAllSubscribers(clientIds[index], ref script);
                }
            }

            for (var shard = 0; shard < Caching.Engine.CacheManager.GetScaledShardCount(); shard++)
            {
                lock (Runtime.ServerState.ClientStatuses[shard])
                {
                    if (Runtime.ServerState.ClientStatuses[shard].Count == 0)
                    {
                        continue;
                    }
                }

                lock (Runtime.ServerState.QueuesByIndex[shard])
                {
                    Runtime.ServerState.QueuesByIndex[shard].Enqueue(script);
                }
            }

            if (!forward)
            {
                return;
            }

            var message = new IxriLin.Cube.Message();
            message.parameters.Add(script);
            message.task = (int)IxriLin.Cube.Tasks.SendToAll;
            message.reason = (int)IxriLin.Cube.Reasons.Task;
            ClientConnection.ConnectionManager.Enqueue(ref message);
        }

        /// <summary>
        /// Each client id's subscribers get the script, and when NotifyAllSubscribers returns false
        /// it goes into that client's cache buffer entry instead. The count is taken once before
        /// the loop, and SendScriptList does the same for a List.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SendScriptArray(ref string[] clientIds, string script)
        {
            System.Threading.Thread.Sleep(1);
            for (int count = clientIds.Length, index = 0; index < count; index++)
            {
                if (!CometSessions.CometClientManager.NotifyAllSubscribers(clientIds[index], ref script))
                {
                    CacheBuffers.CacheBufferStore.AppendToEntry(clientIds[index], ref script);
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SendScriptList(ref System.Collections.Generic.List<string> clientIds, string script)
        {
            System.Threading.Thread.Sleep(1);
            for (int count = clientIds.Count, index = 0; index < count; index++)
            {
                if (!CometSessions.CometClientManager.NotifyAllSubscribers(clientIds[index], ref script))
                {
                    CacheBuffers.CacheBufferStore.AppendToEntry(clientIds[index], ref script);
                }
            }
        }

        /// <summary>
        /// From 0 with ThrottleStep 5 the counter goes 5, 10, 15, and at 15 the script gets a fixed
        /// tail containing ThrottleSuffix and the counter restarts at the current second modulo 4
        /// (0 to 3). With IsLicenseOverride set and more than ten active clients, the whole script
        /// is replaced by a fixed string and the counter is untouched. The caller sees the changed
        /// text through ref, and delivery follows the subscriber-or-buffer rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SendThrottledScript(ref string clientId, ref string script)
        {
            if (ThrottleStep > 0)
            {
                if (Licensing.SecureEncoder.IsLicenseOverride && IxriLin.Comet.CometWorker.ActiveClientCount > 10)
                {
                    script = Licensing2.NativeHelper.DecryptString(30038);
                }
                else
                {
                    ThrottleCounter += ThrottleStep;
                    if (ThrottleCounter >= 12)
                    {
                        script = script + Licensing2.NativeHelper.DecryptString(30164) + ThrottleSuffix + Licensing2.NativeHelper.DecryptString(30244);
                        ThrottleCounter = DateTime.Now.Second % 4;
                    }
                }
            }
            if (!CometSessions.CometClientManager.NotifyAllSubscribers(clientId, ref script))
            {
                CacheBuffers.CacheBufferStore.AppendToEntry(clientId, ref script);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal static long GetPendingWriteCount()
        {
            // Interlocked.Read keeps the 64-bit read whole even on 32-bit platforms, where a plain
            // long read can tear.
            long count = System.Threading.Interlocked.Read(ref PendingWriteCount);
            return count;
        }

        /// <summary>
        /// Interlocked.Add keeps concurrent increments and decrements from losing updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void IncrementPendingWrites()
        {
            System.Threading.Interlocked.Add(ref PendingWriteCount, 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal static void DecrementPendingWrites()
        {
            System.Threading.Interlocked.Add(ref PendingWriteCount, -1);
        }
        /// <summary>
        /// An empty group name, or a name with no member list, changes nothing. Removing the last
        /// member deletes the group entry inside the lock. FreeClientResources is then called with
        /// the group name after the lock is released.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void RemoveClientFromGroup(string clientId, string groupName)
        {
            if (groupName == string.Empty)
            {
                return;
            }

            var groupEmptied = false;

            System.Collections.Generic.List<string> members;
            lock (Runtime.ServerState.StringListsByName)
            {
                Runtime.ServerState.StringListsByName.TryGetValue(groupName, out members);
                if (members == null)
                {
                    return;
                }

                members.Remove(clientId);
                if (members.Count == 0)
                {
                    Runtime.ServerState.StringListsByName.Remove(groupName);
                    groupEmptied = true;
                }
            }
            if (groupEmptied)
            {
                IxriLin.Comet.ResourceManager.FreeClientResources(groupName);
            }
        }
        #endregion
    }
}
