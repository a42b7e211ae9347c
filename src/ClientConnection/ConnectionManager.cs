using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Comet.Runtime;
using Messaging;
using IxriLin.Comet;
using IxriLin.Cube;
using Scripting;
using Workers;
using System.Web;

namespace ClientConnection
{
    /// <summary>
    /// Manages the connection to the Cube server
    /// </summary>
    internal class ConnectionManager
    {
        /// <summary>
        /// Holds the cube client instance
        /// </summary>
        private static DesktopClient client = null;
        /// <summary>
        /// Controller object for connecting...
        /// </summary>
        internal static string syncLock = "lock";
        /// <summary>
        /// Thread that checks the health of the connection
        /// </summary>
        internal static Thread monitorThread = null;
        /// <summary>
        /// Holds the heartbeat value seen at the last check
        /// </summary>
        internal static long LastHeartbeat = 0;
        /// <summary>
        /// Holds the heartbeat value received from the Cube server
        /// </summary>
        internal static long HeartbeatCounter = 0;
        /// <summary>
        /// Thread that sends the queued messages
        /// </summary>
        internal static Thread sendThread = null;
        /// <summary>
        /// Queues of messages to be sent to other nodes, consumed
        /// by a single thread
        /// </summary>
        internal static List<List<Message>> Queues = new List<List<Message>>();
        /// <summary>
        /// Thread start point of the connection maker thread body
        /// </summary>
        static ThreadStart ConnectionMakerStart;
        /// <summary>
        /// Thread start point of the connection health check thread
        /// </summary>
        static ThreadStart MonitorStart;
        /// <summary>
        /// Thread start point of the queue consuming thread
        /// </summary>
        static ThreadStart SenderStart;
        /// <summary>
        /// If true the node is waiting for reconnection
        /// </summary>
        static Boolean isConnecting = false;
        /// <summary>
        /// The Number of reconnections made until now
        /// </summary>
        static Int64 reConnectionCounter = 0;
        /// <summary>
        /// Prepares infrastructure for Cube communication
        /// </summary>
        static ConnectionManager()
        {
            // The lock and the Count check make set-up run once even if this is entered again.
            lock (ConnectionManager.syncLock)
            {
                if (Queues.Count > 0)
                {
                    return;
                }
                // Five queues, one per message reason; Enqueue indexes them by reason, so a reason
                // must be 0 to 4.
                for (int i = 0; i < 5; i++)
                {
                    Queues.Add(new List<Message>());
                }
                // Without a Cube host name the queues exist but no connection or threads start,
                // and Enqueue drops everything because client stays null.
                if (CometSettings.CubeHostName == null)
                {
                    return;
                }
                if (ConnectionMakerStart == null)
                {
                    ConnectionMakerStart = StartConnection;
                }
                new Thread(ConnectionMakerStart).Start();
            }
        }
        /// <summary>
        /// Forces closing of the client socket
        /// </summary>
        internal static void CloseClient()
        {
            if (client != null)
            {
                client.Close();
            }
        }
        /// <summary>
        /// Starts the thread that sends the queued messages
        /// </summary>
        private static void StartSendThread()
        {
            if (SenderStart == null)
            {
                SenderStart = SendQueuedMessages;
            }
            sendThread = new Thread(SenderStart);
            sendThread.IsBackground = true;
            sendThread.Start();
        }
        /// <summary>
        /// Connects to Cube server
        /// </summary>
        private static void ConnectToCube()
        {
            lock (syncLock)
            {
                // Another thread may already have connected while this one waited for the lock.
                DesktopClient current = client;
                if (current != null && current.IsConnected)
                {
                    return;
                }
                string url = "/Middleware/Cube.aspx?id=" + CometRuntime.GetEncodedIpAddress();
                if (CometSettings.CubeHostName.Contains("wss://"))
                {
                    url = "" + url;
                }
                else
                {
                    url = "" + url;
                }
                // Set before connecting so the monitor does not treat the link as failed during
                // the attempt.
                isConnecting = true;
                DesktopClient newClient = new DesktopClient(new MessageHandler(), CometSettings.CubeHostName + url, "");
                newClient.OnClientConnected += new OnConnection(OnConnected);
                newClient.OnClientDisconnected += OnDisconnected;
                newClient.OnErrorReceived += OnErrorReceived;
                if (!CometSettings.CubeSocketAddress.Equals(IPAddress.None))
                {
                    if (CometSettings.CubeSocketPortNumber > 0)
                    {
                        newClient.SocketConfig(CometSettings.CubeSocketAddress, CometSettings.CubeSocketPortNumber);
                    }
                }
                // On failure, retry on a new thread after 500 ms; isConnecting stays true until
                // some attempt succeeds.
                if (!newClient.Connect())
                {
                    System.Threading.Thread.Sleep(500);
                    new Thread(ConnectToCube).Start();
                }
                else
                {
                    isConnecting = false;
                }
            }
        }
        /// <summary>
        /// Handles the error at cube websocket connection
        /// </summary>
        /// <param name="sockValue">The socket that has sent the error</param>
        /// <param name="e">The error message</param>
        private static void OnErrorReceived(DesktopClient sockValue, string e)
        {
        }
        /// <summary>
        /// Re-connects to Cube if the connection has closed
        /// </summary>
        /// <param name="sockValue">The socket that has been disconnected</param>
        private static void OnDisconnected(DesktopClient sockValue)
        {
            if (ClientScriptSender.IsSuspended)
            {
                return;
            }
            // The first three drops reconnect the same socket; after that a fresh client is built.
            // The counter resets on a successful connection.
            long reconnects = Interlocked.Increment(ref reConnectionCounter);
            if (reconnects > 3)
            {
                client = null;
                ConnectToCube();
                return;
            }
            // Clearing LastHeartbeat stops the monitor from matching an old heartbeat right after
            // reconnecting.
            LastHeartbeat = 0;
            sockValue.Connect();
        }
        /// <summary>
        /// Assigns a newly connected client to client object
        /// </summary>
        /// <param name="sockValue">The websocket after the connection established</param>
        private static void OnConnected(DesktopClient sockValue)
        {
            client = sockValue;
            System.Threading.Interlocked.Exchange(ref reConnectionCounter, 0);
        }
        /// <summary>
        /// Queues a message to be sent to the Cube server
        /// </summary>
        /// <param name="messageObj">The message to queue</param>
        internal static void Enqueue(ref Message messageObj)
        {
            if (ClientScriptSender.IsSuspended)
            {
                return;
            }
            // Messages are dropped, not kept, while no client is connected.
            if (client != null)
            {
                lock (Queues[messageObj.reason])
                {
                    Queues[messageObj.reason].Add(messageObj);
                }
            }
        }
        
        /// <summary>
        /// Connects to the Cube server and starts the health check and sender threads
        /// </summary>
        private static void StartConnection()
        {
            if (MonitorStart == null)
            {
                MonitorStart = MonitorConnection;
            }
            monitorThread = new Thread(MonitorStart);
            // Client initialization point.
            ConnectToCube();
            // Gives the first connection 4 seconds before health checks and sending begin.
            Thread.Sleep(4000);
            monitorThread.IsBackground = true;
            monitorThread.Start();
            StartSendThread();
        }
        /// <summary>
        /// Body for the connection health check thread
        /// </summary>
        private static void MonitorConnection()
        {
            while (!ClientScriptSender.IsSuspended)
            {
                // About 12.5 seconds between checks, in 500 ms steps so suspension is noticed
                // quickly.
                for (int count = 0; count < 25; count++)
                {
                    Thread.Sleep(500);
                    if (ClientScriptSender.IsSuspended)
                    {
                        return;
                    }
                }
                // A local copy, since a reconnect may set client to null on another thread.
                DesktopClient current = client;
                if (current != null)
                {
                    // An unchanged, non-zero heartbeat across a full interval means no Tick
                    // arrived, so the link is closed or rebuilt.
                    if (LastHeartbeat == HeartbeatCounter && HeartbeatCounter != 0)
                    {
                        if (!isConnecting) // might be closing / opening so dont treat this client as failed
                        {
                            HeartbeatCounter = 0;
                            if (current.IsConnected)
                            {
                                current.Close();
                            }
                            else
                            {
                                ConnectToCube();
                            }
                        }
                    }
                    else
                    {
                        LastHeartbeat = HeartbeatCounter;
                        // Zero means no Tick has been seen yet; -1 on both sides makes the next
                        // check match on a non-zero value, so a relay that never sends Ticks gets
                        // the link closed after two intervals.
                        if (LastHeartbeat == 0)
                        {
                            LastHeartbeat = -1;
                            HeartbeatCounter = -1; // means that no need to close connection for now
                        }
                        if (current.IsConnected)
                        {
                            // The ping asks the relay for activity so a Tick can arrive before the
                            // next check.
                            current.SendAsync("{ \"task\" : \"Ping\"}", new object[0]);
                        }
                    }
                }
                else if(!isConnecting)
                {
                    // With no client and no attempt running, wait 2 seconds and check again to
                    // avoid racing a starting connection.
                    System.Threading.Thread.Sleep(2000);
                    if (!isConnecting) // might be closing / opening so dont treat this client as failed
                    {
                        ConnectToCube();
                    }
                }
            }
        }
        /// <summary>
        /// Sends queued Cube messages to Cube servers
        /// </summary>
        private static void SendQueuedMessages()
        {
            List<Message> pack = new List<Message>();
            while (!ClientScriptSender.IsSuspended)
            {
                Thread.Sleep(200);
                if (client != null)
                {
                    // Queues are drained in reason order 0 to 4 into one pack; each queue is
                    // locked only while it is copied and cleared.
                    for (int i = 0; i < 5; i++)
                    {
                        Message[] msgArr;
                        lock (Queues[i])
                        {
                            msgArr = Queues[i].ToArray();
                            Queues[i].Clear();
                        }
                        pack.AddRange(msgArr);
                    }
                    if (pack.Count > 0)
                    {
                        bool sent = false;
                        try
                        {
                            if (client.IsConnected)
                            {
                                client.SendAsync("CubePack", pack);
                                sent = true;
                                PollingWorker.Log("IxriLin-host.AliveChecker Thread.AliveCheck - Pack sent, AliveCheck of backend with CubeServers");
                            }
                        }
                        catch { }
                        // Unsent messages go back to the front of queue 0 in their drained order,
                        // so they go out first in the next pack whatever their original reason.
                        if (!sent)
                        {
                            // put the messages back to be sent again
                            lock (Queues[0])
                            {
                                Queues[0].InsertRange(0, pack);
                            }
                        }
                        // The buffer is reused across rounds, so it must be cleared after each
                        // attempt.
                        pack.Clear();
                    }
                }
            }
        }
    }
}
