/*
 * Receives messages from the Cube server through the DesktopClient that ConnectionManager builds
 * with a MessageHandler. Messages stamped with this node's own encoded address are ignored; the
 * rest go by task code to broadcasts, group sends, per-client delivery, heartbeat updates,
 * pending-entry appends or listener queuing. Tick messages write
 * ConnectionManager.HeartbeatCounter, which the monitor thread compares with LastHeartbeat to
 * decide whether to close or reconnect. SendMessageOrigin and Listener lock one shard's dictionary
 * in ServerState while they read and update it.
 */
using System;
using System.Threading;
using System.Web;
using Requests;
using ClientConnection;
using Comet.Runtime;
using IxriLin.Comet;
using IxriLin.Cube;
using Runtime;
using Scripting;
using Server;
using Workers;

namespace Messaging
{
    /// <summary>
    /// Cube client message handler
    /// </summary>
    internal class MessageHandler
    {
        /// <summary>
        /// Handles the incoming cube messages
        /// and executes the actions related to message
        /// </summary>
        /// <param name="message">The incoming message object</param>
        public void HandleMessage(Message message)
        {
            // Ids are compared as strings; a match means the message came from this node and is
            // skipped.
            if (message.serverId != CometRuntime.GetEncodedIpAddress())
            {
                ExecuteMessage(ref message);
            }
        }
        /// <summary>
        /// Handles the cube messages that require to stay in order...
        /// </summary>
        /// <param name="serverId">The server that sent the message</param>
        /// <param name="messages">The array of messages to execute</param>
        public void HandleMessages(string serverId, Message[] messages)
        {
            if (serverId != CometRuntime.GetEncodedIpAddress())
            {
                // The messages run one after another on the calling thread in array order, which
                // keeps them in sequence.
                foreach (Message item in messages)
                {
                    // A foreach variable can't be passed by ref, so each item is first copied into
                    // a local.
                    Message message = item;
                    ExecuteMessage(ref message);
                }
            }
        }
        /// <summary>
        /// Executes the action related to an incoming cube message
        /// </summary>
        /// <param name="message">The incoming message object</param>
        private static void ExecuteMessage(ref Message message)
        {
            PollingWorker.Log("SIOn executing task:" + ((Tasks)message.task).ToString());
            // A task value that matches no case leaves the switch without doing anything beyond
            // the log line above.
            switch ((Tasks)message.task)
            {
                case Tasks.SendToAll:
                    string msg = message.parameters[0].ToString();
                    ClientScriptSender.BroadcastScript(ref msg, false);
                    break;
                case Tasks.SendToGroup:
                    CometWorker.Groups.Send(message.parameters[0].ToString(), message.parameters[1].ToString(), false);
                    break;
                case Tasks.SendMessage:
                    string clientId = message.parameters[0].ToString();
                    string uniqueId = message.parameters[1].ToString();
                    string messages = message.parameters[2].ToString();
                    string sessionId = "";
                    // Parameter 3 is optional; when it is null, the session id keeps its initial
                    // value.
                    if (message.parameters[3] != null)
                    {
                        sessionId = message.parameters[3].ToString();
                    }
                    AsyncPokeRequest listener = new AsyncPokeRequest();
                    listener.SetClientId(clientId);
                    listener.UniqueId = uniqueId;
                    listener.SessionId = sessionId;
                    ClientScriptSender.FinishContext(ref listener, ref messages);
                    break;
                case Tasks.Tick:
                    // The monitor thread checks this value about every 12.5 seconds (25 sleeps of
                    // 500 ms). If it is nonzero and unchanged since the last check, the connection
                    // is treated as stale, so a steady stream of Tick messages keeps it open.
                    ConnectionManager.HeartbeatCounter = (long)message.parameters[0];
                    break;
                case Tasks.SendToClient:
                    string targetClientId = message.parameters[0].ToString();
                    string script = message.parameters[1].ToString();
                    ClientScriptSender.SendThrottledScript(ref targetClientId, ref script);
                    break;
                case Tasks.SendMessageOrigin:
                    // The shard selects both the PendingEntries dictionary and the object locked
                    // below, so it must be below the scaled shard count that ServerState creates.
                    int shard = Convert.ToInt32(message.parameters[0]);
                    string originClientId = message.parameters[1].ToString();
                    string originUniqueId = message.parameters[2].ToString();
                    string content = message.parameters[3].ToString();
                    string origin = message.parameters[4].ToString();
                    CometRuntime.ResponseMode mode = (CometRuntime.ResponseMode)Convert.ToInt16(message.parameters[5]);
                    // The finally block below makes sure the lock is released even if the append
                    // or the send throws.
                    Monitor.Enter(ServerState.PendingEntries[shard]); // enter the locked area
                    try
                    {
                        // A pending entry keyed by client id plus unique id means a listener is still
                        // waiting here, so the message is appended to it; otherwise it is sent on
                        // directly.
                        if (ServerState.PendingEntries[shard].ContainsKey(originClientId + originUniqueId))
                        {
                            // The text is appended, so "a" followed by "b" becomes "ab". Channel
                            // is overwritten, so the mode of the latest message wins.
                            ServerState.PendingEntries[shard][originClientId + originUniqueId].Content += content;
                            ServerState.PendingEntries[shard][originClientId + originUniqueId].Channel = mode;
                        }
                        else
                        {
                            // With no waiting entry the content is not buffered and goes out right
                            // away.
                            ClientOperations.SendCubeMessage(origin, originClientId, content);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(ServerState.PendingEntries[shard]); // exit the locked area
                    }
                    break;
                case Tasks.Listener:
                    AsyncPokeRequest request = new AsyncPokeRequest();
                    request.SetClientId(message.parameters[0].ToString());
                    request.IsDesktop = Convert.ToBoolean(message.parameters[1]);
                    request.UniqueId = message.parameters[2].ToString();
                    request.IsChunked = Convert.ToBoolean(message.parameters[3]);
                    request.SessionId = message.parameters[4].ToString();
                    request.RelayNode = message.parameters[5].ToString();
                    // Parameter 6 is optional; when null, PiFName keeps its default.
                    if (message.parameters[6] != null)
                    {
                        request.PiFName = message.parameters[6].ToString();
                    }
                    request.SetListening(true);
                    bool isInvalidUserId = false;
                    try
                    {
                        // A listener is valid only if its client id exists in this pool's statuses
                        // and its unique id is registered under that client. A valid listener has
                        // its lastOperation refreshed to local time.
                        Monitor.Enter(ServerState.ClientStatuses[request.PoolIndex]);// enter the lock of the client statuses
                        try
                        {
                            if (!ServerState.ClientStatuses[request.PoolIndex].ContainsKey(request.GetClientId()))
                            {
                                isInvalidUserId = true;
                            }
                            else if (!ServerState.ClientStatuses[request.PoolIndex][request.GetClientId()].uniqueIds.ContainsKey(request.UniqueId))
                            {
                                isInvalidUserId = true;
                            }
                            else
                            {
                                ServerState.ClientStatuses[request.PoolIndex][request.GetClientId()].uniqueIds[request.UniqueId].lastOperation = DateTime.Now;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(ServerState.ClientStatuses[request.PoolIndex]); // exit the lock.
                        }
                    }
                    catch { }
                    // Any exception during the check is swallowed by the empty catch, and the flag
                    // keeps whatever value it had when the exception was thrown.
                    if (!isInvalidUserId)
                    {
                        CometRuntime.TryQueueRequest(ref request, true, true);
                    }
                    else
                    {
                        // A rejected listener is answered at once with a status message in
                        // NewMessage mode and is not queued.
                        request.Mode = CometRuntime.ResponseMode.NewMessage;
                        ClientOperations.SendClientStatus(ref request, "Invalid status or uniqueId");
                    }
                    break;
            }
        }
    }
}
