/*
 * Runs a fixed pool of worker threads that drain per-client request queues and turn each request
 * into either connection setup or script dispatch. The static constructor starts one worker per
 * cache shard, and worker i owns queues 2i and 2i+1 of ServerState.ListenersByIndex.
 * EnqueueMessage adds requests to those same queues under the same list lock. Before calling into
 * the runtime, workers copy session data into named thread slots, and each loop checks
 * ClientScriptSender.IsSuspended and stops once it is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Dispatch
{
    internal class MessageDispatcher
    {
        /// <summary>
        /// Holds the worker threads started by the static constructor, one per shard, in start
        /// order.
        /// </summary>
        internal static List<Thread> Workers;

        static MessageDispatcher()
        {
            Workers = new List<Thread>();
            // GetShardCount is evaluated on each pass of the loop; with 3 shards, workers 0, 1 and
            // 2 start and own queues 0-1, 2-3 and 4-5.
            for (int i = 0; i < Caching.Engine.CacheManager.GetShardCount(); i++)
            {
                Thread iThread = new Thread(RunWorkerLoop);
                // Foreground threads keep the process alive until every worker has returned.
                iThread.IsBackground = false;
                Workers.Add(iThread);
                // The loop index is passed as the worker id that RunWorkerLoop uses to pick its
                // pair of queues.
                iThread.Start(i);
            }
        }

        /// <summary>
        /// The result for data is sent only when the client id is a key of FlagsByName. The lookup
        /// is done under that dictionary's lock, but the script runs outside it, so other threads
        /// are not held during Invoke.
        /// </summary>
        internal static void DispatchScript(ref string a_client_id, ref string a_data, string a_url)
        {
            bool enter;
            string result;
            lock (Runtime.ServerState.FlagsByName)
            {
                enter = Runtime.ServerState.FlagsByName.ContainsKey(a_client_id);
            }
            if (enter)
            {
                // An empty result means nothing is logged and nothing is sent.
                result = Dispatch.ScriptCache.Invoke(a_data);
                if (result != string.Empty)
                {
                    if (IxriLin.Comet.CometSettings.LogClientScripts)
                    {
                        CacheLogging.CacheLogger.AppendLog(a_client_id, a_url, Licensing2.NativeHelper.DecryptString(16248) + result);
                    }
                    // One fixed result value also registers the client with the runtime, and the
                    // result is still sent below.
                    if (result == Licensing2.NativeHelper.DecryptString(16276))
                    {
                        Comet.Runtime.CometRuntime.TryRegisterClient(a_client_id, a_url);
                    }
                    // The result is wrapped as a JSON method call and handed to the throttled
                    // sender, which takes the client id and the script by reference.
                    string script_method_string = IxriLin.JSON.Method(Licensing2.NativeHelper.DecryptString(16312), result);
                    Scripting.ClientScriptSender.SendThrottledScript(ref a_client_id, ref script_method_string);
                }
            }
        }

        /// <summary>
        /// Endless polling loop for one worker: it alternates between its two queues, takes the
        /// whole batch of one queue per pass, handles that batch outside the lock, then sleeps one
        /// millisecond.
        /// </summary>
        internal static void RunWorkerLoop(Object a_thread_id)
        {
            // Worker 1 gets firstQueue 2; queue is bumped before use, so it reads queue 3, then
            // wraps back to 2, then 3, and so on.
            int firstQueue = (int)a_thread_id * 2;
            int queue = firstQueue;
            while (true)
            {
                if (Scripting.ClientScriptSender.IsSuspended)
                {
                    return;
                }

                queue++;
                if (queue >= (firstQueue + 2))
                {
                    queue = firstQueue;
                }

                Requests.AsyncPokeRequest[] requests = null;
                // Any exception while taking the batch leaves requests null, so that pass only
                // sleeps.
                try
                {
                    // Copying with ToArray and then clearing under the lock EnqueueMessage uses
                    // means each request is taken by one pass only; requests added meanwhile wait
                    // for the next pass.
                    lock (Runtime.ServerState.ListenersByIndex[queue])
                    {
                        requests = Runtime.ServerState.ListenersByIndex[queue].ToArray();
                        Runtime.ServerState.ListenersByIndex[queue].Clear();
                    }
                }
                catch { }

                if (requests != null)
                {
                    for (int output_index = 0; output_index < requests.Length; output_index++)
                    {
                        if (Scripting.ClientScriptSender.IsSuspended)
                        {
                            // Break only ends this batch, and the outer check then returns, so the
                            // rest of the batch, already removed from the queue, is not handled.
                            break;
                        }

                        Requests.AsyncPokeRequest request = requests[output_index];
                        // An empty Messages marks a connection request; anything else is treated as a
                        // batch of messages.
                        if (request.Messages == string.Empty)
                        {
                            if (request.Context != null || request.SocketContext != null)
                            {
                                // The session and its id go into named thread slots so code called
                                // on this worker can read them for the current request; the slots
                                // are overwritten for each request.
                                Thread.SetData(Thread.GetNamedDataSlot(Licensing2.NativeHelper.DecryptString(16356)), request.Session);
                                Thread.SetData(Thread.GetNamedDataSlot(Licensing2.NativeHelper.DecryptString(16374)), request.SessionId);

                                // GetClientId is read after processing, which receives the request
                                // by reference.
                                Comet.Runtime.CometRuntime.ProcessConnectionRequest(request.SerializedArguments, ref request);
                                string sockId = request.GetClientId();
                                // A named handler on the event router takes priority; the
                                // ClientCreatedHandler delegate is used only when the router has
                                // no handlers or the request names none.
                                if (EventRouting.EventRouter.hasHandlers && request.EventHandlerName != "")
                                {
                                    EventRouting.EventRouter.RaiseClientCreated(ref sockId, ref request.EventHandlerName);
                                }
                                else if (IxriLin.Comet.CometWorker.ClientCreatedHandler != null)
                                {
                                    IxriLin.Comet.CometWorker.ClientCreatedHandler.Invoke(request.GetClientId());
                                }
                            }
                            // The request is completed even when neither context is set.
                            request.SetAsCompleted();
                        }
                        else
                        {
                            // Messages are split on double quotes; with SenderQueueSize 4 and 10
                            // parts, messageIdx starts at 6 and only parts 6 to 9 are handled.
                            var messages = request.Messages.Split('\"');
                            int messageIdx = 0;
                            if (messages.Length > IxriLin.Comet.CometSettings.SenderQueueSize)
                            {
                                messageIdx = messages.Length - IxriLin.Comet.CometSettings.SenderQueueSize;
                            }
                            while (messageIdx < messages.Length)
                            {
                                string message = messages[messageIdx];
                                if (Scripting.ClientScriptSender.IsSuspended)
                                {
                                    // Returning here leaves the request without Dispatched set.
                                    return;
                                }
                                // A part containing the client id followed by a fixed marker
                                // registers the client instead of being dispatched.
                                if (message.IndexOf(request.GetClientId() + Licensing2.NativeHelper.DecryptString(16396)) >= 0)
                                {
                                    Comet.Runtime.CometRuntime.TryRegisterClient(request.GetClientId(), request.UniqueId);
                                }
                                else
                                {
                                    // Other parts are wrapped for the client with the request's
                                    // UniqueId and sent through DispatchScript, which also
                                    // receives UniqueId as its url for logging and registration.
                                    string data = Scripting.ScriptBuilder.WrapForClient(request.UniqueId, message, true);
                                    Thread.SetData(Thread.GetNamedDataSlot(Licensing2.NativeHelper.DecryptString(16414)), request.Session);
                                    Thread.SetData(Thread.GetNamedDataSlot(Licensing2.NativeHelper.DecryptString(16432)), request.SessionId);
                                    string sockId = request.GetClientId(); 
                                    DispatchScript(ref sockId, ref data, request.UniqueId);
                                }
                                messageIdx++;
                            }
                            // Dispatched is set once every kept part has been handled.
                            request.Dispatched = true;
                        }
                    }
                }
                // The one-millisecond pause runs after every pass, including passes that found an
                // empty queue.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// A request with PoolIndex of -1 is given a new client id when it has none, and PoolIndex is read again
        /// afterwards so the request lands in the queue picked for that id.
        /// </summary>
        internal static void EnqueueMessage(ref Requests.AsyncPokeRequest request)
        {
            int poolIndex = request.PoolIndex;
            if (poolIndex == -1)
            {
                if (string.IsNullOrEmpty(request.GetClientId()))
                {
                    request.SetClientId(Comet.Runtime.CometRuntime.GenerateClientId(request.UniqueId));
                }
                poolIndex = request.PoolIndex;
            }

            // Locking the list object itself matches the lock in RunWorkerLoop, so an Add cannot
            // interleave with the copy-and-clear there.
            lock (Runtime.ServerState.ListenersByIndex[poolIndex])
            {
                Runtime.ServerState.ListenersByIndex[poolIndex].Add(request);
            }
        }
    }
}
