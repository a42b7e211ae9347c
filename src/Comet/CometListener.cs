/*
 * Accepts TCP clients, spreads them round-robin over a fixed set of static slots, and polls those
 * slots from background worker threads. The workers start a read when data is waiting and drop
 * connections that are inactive or idle. AddContext assigns each new WebSocketConnection to a slot
 * using a shared counter and appends it under a lock on that slot's list. Each PollLoop thread
 * takes one slot from a shared free-slot queue, so two workers never scan the same slot at once,
 * and hands it back after its pass. Before a read the worker waits on the slot's semaphore, which
 * OnReceiveComplete releases after the received bytes are handled or the connection is marked
 * inactive.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using IxriLin.Comet;

namespace Comet
{
    internal class CometListener : Networking.SocketListenerBase, IDisposable
    {
        /// <summary>
        /// Stopped and cleared by Stop; nothing in this class creates it.
        /// </summary>
        internal Workers.BackgroundTask Dispatcher;
        internal readonly PolicyResponder Policy;
        /// <summary>
        /// These handlers default to empty lambdas in the constructor, so they can be handed to
        /// every connection without a null check. AddContext passes the delegates held at the
        /// moment a client arrives.
        /// </summary>
        internal Callbacks.ContextAction ConnectedHandler;
        internal Callbacks.ContextAction ReceivedHandler;
        internal Callbacks.ContextAction ClosedHandler;
        internal Callbacks.ContextAction ErrorHandler;
        internal Callbacks.ContextAction TimeoutHandler;
        internal System.TimeSpan IdleTimeout;
        private string contextRoot;
        private string contextName;
        /// <summary>
        /// Number of slots, set once by the static constructor; AddContext maps its counter onto 0
        /// to shardCount-1.
        /// </summary>
        private static readonly int shardCount;
        /// <summary>
        /// Slot indexes not being scanned right now. A PollLoop worker dequeues one, scans it and
        /// enqueues it again, always under a lock on this queue.
        /// </summary>
        private static Queue<int> freeSlots;
        internal static List<Thread> WorkerThreads;
        /// <summary>
        /// One connection list per slot. Every access takes a Monitor lock on that list, because
        /// AddContext appends while a worker snapshots and removes.
        /// </summary>
        internal static List<List<Models.WebSocketConnection>> ClientSlots;
        /// <summary>
        /// Shared round-robin counter, incremented atomically and wrapped back to zero at 100000.
        /// </summary>
        internal static long RequestCounter;
        /// <summary>
        /// One semaphore per slot with initial and maximum count 1. PollLoop takes it before
        /// BeginReceive, and OnReceiveComplete releases it through the slot index stored in
        /// retryCount.
        /// </summary>
        internal static Dictionary<int, System.Threading.Semaphore> SlotLocks;

        internal CometListener(int port = 0, IPAddress address = null) : base(port, address)
        {
            Bootstrap.InliningGuard.Prime();
            this.ConnectedHandler = context => { };
            this.ReceivedHandler = context => { };
            this.ClosedHandler = context => { };
            this.ErrorHandler = context => { };
            this.TimeoutHandler = context => { };
            this.IdleTimeout = TimeSpan.FromMinutes(1.0);
            this.contextRoot = string.Empty;
            this.contextName = string.Empty;
            this.Policy = new PolicyResponder(this);
        }

        /// <summary>
        /// Answers the fixed policy request (a Flash socket policy request) that ProtocolHandler
        /// hands over: it sends the policy for this listener's port and closes the client.
        /// </summary>
        internal class PolicyResponder
        {
            private readonly CometListener listener;

            internal PolicyResponder(CometListener listener)
            {
                this.listener = listener;
            }

            internal void SendPolicy(TcpClient client)
            {
                // The port comes from the listener at send time, and the trailing NUL byte
                // terminates the policy message.
                string policy = "<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"" + this.listener.GetListenPort() + "\" /></cross-domain-policy>\0";
                client.Client.Send(System.Text.Encoding.UTF8.GetBytes(policy));
                client.Close();
            }
        }

        internal string ContextName
        {
            get
            {
                return this.contextName;
            }
            set
            {
                // Every assignment is forwarded to ConnectionHandler; the getter only returns the
                // local copy.
                this.contextName = value;
                Handlers.ConnectionHandler.SetExpectedOrigin(value);
            }
        }
        internal string ContextRoot
        {
            get
            {
                return this.contextRoot;
            }
            set
            {
                this.contextRoot = value;
                Handlers.ConnectionHandler.SetExpectedKey(value);
            }
        }
        internal override void Stop()
        {
            base.Stop();
            // The null check skips this step for a listener without a dispatcher, and clearing the
            // field keeps a second Stop from stopping it again.
            if (this.Dispatcher != null)
            {
                this.Dispatcher.Stop();
                this.Dispatcher = null;
            }
        }
        /// <summary>
        /// Runs once before the type is first used, so every listener shares the same slots, locks
        /// and worker threads.
        /// </summary>
        static CometListener()
        {
            Bootstrap.InliningGuard.Prime();
            CometListener.WorkerThreads = new List<Thread>();
            CometListener.ClientSlots = new List<List<Models.WebSocketConnection>>();
            CometListener.RequestCounter = 0L;
            CometListener.SlotLocks = new Dictionary<int, System.Threading.Semaphore>();
            CometListener.shardCount = Caching.Engine.CacheManager.GetScaledShardCount();
            CometListener.freeSlots = new Queue<int>();
            // Each slot gets its queue entry, list and semaphore under the same index, so
            // ClientSlots[i] and SlotLocks[i] belong together.
            for (int i = 0; i < Caching.Engine.CacheManager.GetScaledShardCount(); i++)
			{
				CometListener.freeSlots.Enqueue(i);
				CometListener.ClientSlots.Add(new List<Models.WebSocketConnection>());
                CometListener.SlotLocks.Add(i, new System.Threading.Semaphore(1, 1));
			}
			for (int j = 0; j < Caching.Engine.CacheManager.GetShardCount(); j++)
			{
				CometListener.WorkerThreads.Add(new Thread(new ParameterizedThreadStart(CometListener.PollLoop)));
				// Background threads do not keep the process alive on their own.
				CometListener.WorkerThreads[j].IsBackground = true;
				CometListener.WorkerThreads[j].Start(j);
			}
        }
        internal override void AddContext(System.Net.Sockets.TcpClient client)
        {
            long count = Interlocked.Increment(ref CometListener.RequestCounter);
            // Resetting at 100000 keeps the value small enough for the int cast below.
            if (count >= 100000L)
            {
                count = 0L;
                Interlocked.Exchange(ref CometListener.RequestCounter, 0L);
            }
            // Example with shardCount 4: count 6 gives slot 2, and the first client after startup
            // gets count 1 and so slot 1.
            int slot = (int)count % CometListener.shardCount;
            Models.WebSocketConnection connection = new Models.WebSocketConnection(this, client);
            connection.SocketState.RemoteEndPoint = connection.tcpClient.Client.RemoteEndPoint;
            connection.SocketState.SetConnectedHandler(this.ConnectedHandler);
            connection.SocketState.SetOpenedHandler(this.ReceivedHandler);
            connection.SocketState.SetClosedHandler(this.ClosedHandler);
            connection.SocketState.SetSentHandler(this.TimeoutHandler);
            connection.SocketState.SetReceivedHandler(this.ErrorHandler);
            // Starts the idle clock that PollLoop compares with its timeout.
            connection.lastActivity = DateTime.Now;
            connection.SocketState.RaiseConnected();
            // The lock is on the same list object PollLoop locks, so this append cannot interleave
            // with a snapshot or a RemoveAt.
            List<Models.WebSocketConnection> slotList = CometListener.ClientSlots[slot];
            try
            {
                System.Threading.Monitor.Enter(slotList);
                CometListener.ClientSlots[slot].Add(connection);
            }
            finally
            {
                System.Threading.Monitor.Exit(slotList);
            }
        }
        internal static void PollLoop(object workerIndex)
        {
            // Idle limit in milliseconds. A ListenerTimeout of 60000 gives 40000; 30000 would give
            // 10000, which is below 20000, so 25000 is used instead.
            int timeout = IxriLin.Comet.CometSettings.ListenerTimeout - 20000;
            if (timeout < 20000)
            {
                timeout = IxriLin.Comet.CometSettings.ListenerTimeout - 5000;
            }
            while (!Scripting.ClientScriptSender.IsSuspended)
            {
                int slot = 0;
                // Dequeuing the slot gives this worker sole use of it until the slot is enqueued
                // again.
                Queue<int> slotQueue = CometListener.freeSlots;
                try
                {
                    System.Threading.Monitor.Enter(slotQueue);
                    slot = CometListener.freeSlots.Dequeue();
                }
                finally
                {
                    System.Threading.Monitor.Exit(slotQueue);
                }
                Models.WebSocketConnection[] snapshot;
                List<Models.WebSocketConnection> slotList = CometListener.ClientSlots[slot];
                try
                {
                    System.Threading.Monitor.Enter(slotList);
                    // Scanning a copy keeps the lock off during network calls. Connections
                    // appended meanwhile are seen on the next pass.
                    snapshot = CometListener.ClientSlots[slot].ToArray();
                }
                finally
                {
                    System.Threading.Monitor.Exit(slotList);
                }
                int removed = 0;
                int i = 0;
                while (i < snapshot.Length)
                {
                    if (Scripting.ClientScriptSender.IsSuspended)
                    {
                        return;
                    }
                    Models.WebSocketConnection connection = snapshot[i];
                    bool drop = false;
                    if (connection.isActive)
                    {
                        if (connection.tcpClient.Available >= 1)
                        {
                            try
                            {
                                // Records the slot so OnReceiveComplete releases the matching
                                // semaphore.
                                connection.retryCount = slot;
                                if (!CometListener.SlotLocks[slot].WaitOne(5000))
                                {
                                    try
                                    {
                                        CometListener.SlotLocks[slot].Release();
                                    }
                                    catch
                                    {
                                    }
                                }
                                // The semaphore stays taken until OnReceiveComplete runs, so a
                                // further read on this slot waits on it first.
                                connection.tcpClient.Client.BeginReceive(connection.receiveBuffer, 0, connection.receiveBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(connection.server.OnReceiveComplete), connection);
                            }
                            catch (SocketException)
                            {
                                // No read started, so the slot's semaphore is given back here.
                                try
                                {
                                    CometListener.SlotLocks[slot].Release();
                                }
                                catch
                                {
                                }
                                drop = true;
                            }
                        }
                    }
                    else
                    {
                        drop = true;
                    }
                    if (Scripting.ClientScriptSender.IsSuspended)
                    {
                        break;
                    }
                    try
                    {
                        if (!drop)
                        {
                            // Only connections not already marked for dropping are checked for
                            // idleness.
                            TimeSpan idleTime = DateTime.Now - connection.lastActivity;
                            if (idleTime.TotalMilliseconds > timeout)
                            {
                                // Without an httpRequest, drop stays false, so an idle connection
                                // only has lastActivity reset. With one, the string from
                                // DecryptString(5386) is written and ShouldDisconnect decides. An
                                // exception here is swallowed and leaves drop as it was.
                                if (connection.httpRequest != null)
                                {
                                    connection.SocketState.Write(Licensing2.NativeHelper.DecryptString(5386), false, false);
                                    drop = !CometListener.ShouldDisconnect(connection.httpRequest.Path);
                                }
                                if (drop)
                                {
                                    if (connection.tcpClient != null && connection.tcpClient.Connected)
                                    {
                                        connection.tcpClient.Close();
                                    }
                                }
                                else
                                {
                                    // Restarts the idle clock, so the kept connection is checked
                                    // again only after another full timeout.
                                    connection.lastActivity = DateTime.Now;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (drop)
                    {
                        // Only this worker removes from this slot, and AddContext only appends, so
                        // earlier items keep their positions. Example: with snapshot [a, b, c],
                        // dropping a removes index 0, and dropping c at i 2 then removes index 2 -
                        // 1 = 1.
                        connection.Dispose();
                        List<Models.WebSocketConnection> removeList = CometListener.ClientSlots[slot];
                        try
                        {
                            System.Threading.Monitor.Enter(removeList);
                            CometListener.ClientSlots[slot].RemoveAt(i - removed);
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(removeList);
                        }
                        removed++;
                    }
                    i++;
                }
                if (Scripting.ClientScriptSender.IsSuspended)
                {
                    break;
                }
                Queue<int> returnQueue = CometListener.freeSlots;
                try
                {
                    System.Threading.Monitor.Enter(returnQueue);
                    // Back in the queue, the slot can be taken by any worker. The 5 ms sleep keeps
                    // workers from spinning on empty slots.
                    CometListener.freeSlots.Enqueue(slot);
                }
                finally
                {
                    System.Threading.Monitor.Exit(returnQueue);
                }
                System.Threading.Thread.Sleep(5);
            }
        }
        internal static bool ShouldDisconnect(string path)
        {
            // TouchClientStatus returns true for a client or instance it does not know, so this
            // returns true only for a known client instance, and PollLoop keeps just that socket. A
            // missing path, fewer than three '/'-separated parts or an empty name give false.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // For a path such as "/a/b", Split gives ["", "a", "b"], so parts[1] and parts[2] are
            // the two values passed to TouchClientStatus.
            string[] parts = path.Split(new char[]
            {
                '/'
            });
            if (parts.Length < 3)
            {
                return false;
            }
            if (parts[1] == "")
            {
                return false;
            }
            if (!Comet.Runtime.CometRuntime.TouchClientStatus(parts[1], parts[2]))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Completion callback for the read begun in PollLoop; the connection arrives as
        /// AsyncState.
        /// </summary>
        internal void OnReceiveComplete(System.IAsyncResult result)
        {
            Models.WebSocketConnection connection = (Models.WebSocketConnection)result.AsyncState;
            connection.ResetPending();
            try
            {
                if (connection.tcpClient != null)
                {
                    if (connection.tcpClient.Client != null)
                    {
                        // Number of bytes read. A null client or socket, or any exception from
                        // EndReceive, counts as zero.
                        connection.pendingCount = connection.tcpClient.Client.EndReceive(result);
                    }
                    else
                    {
                        connection.pendingCount = 0;
                    }
                }
                else
                {
                    connection.pendingCount = 0;
                }
            }
            catch
            {
                connection.pendingCount = 0;
            }
            try
            {
                // Zero bytes, which EndReceive returns when the peer has closed the connection,
                // lead to MarkInactive instead of request handling.
                if (connection.pendingCount > 0)
                {
                    connection.protocolOptions.HandleRequest(connection);
                }
                else
                {
                    connection.MarkInactive();
                }
            }
            catch
            {
            }
            try
            {
                // Released after handling, whatever happened above, so PollLoop can begin the next
                // read on this slot; an exception from Release is ignored.
                CometListener.SlotLocks[connection.retryCount].Release();
            }
            catch
            {
            }
        }
    }
}
