/*
 * Base stage of the connection-handling chain: it takes the first bytes of a new connection, works
 * out the protocol and hands the connection to the matching handler, and it sends frames for open
 * connections. ProcessHandshake installs a protocol handler and a framer on the connection.
 * SendFrame guards each send with the connection's receiveLock, which OnSendComplete releases when
 * the asynchronous send finishes.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace Handlers
{
    internal class ProtocolHandler
    {
        protected ProtocolHandler()
        {

        }

        private static ProtocolHandler instance;

        /// <summary>
        /// Shared by Current and by the WebSocketHandler singleton for their lazy creation.
        /// </summary>
        internal static object InstanceLock = new object();

        internal static ProtocolHandler Current()
        {
            if (instance == null)
            {
                // Checked again inside the lock, so two threads that race here build one instance.
                lock (InstanceLock)
                {
                    if (instance == null)
                        instance = new ProtocolHandler();
                }
            }
            return instance;
        }

        internal Handlers.IMessageHandler NextHandler;

        /// <summary>
        /// Connections that are not yet open go through the handshake; this base class has no frame
        /// handling, so an open connection reaching it is marked inactive.
        /// </summary>
        internal virtual void HandleRequest(Models.WebSocketConnection context)
        {
            if (context.isOpen == false)
            {
                this.ProcessHandshake(context);
                return;
            }

            context.MarkInactive();
        }

        /// <summary>
        /// Only the first pendingCount bytes of the receive buffer are decoded as UTF-8 to form the
        /// request text.
        /// </summary>
        internal void ProcessHandshake(Models.WebSocketConnection context)
        {
            //00Aa: Handle Client Request
            string requestText = System.Text.Encoding.UTF8.GetString(context.receiveBuffer, 0, context.pendingCount);
            // A request whose whole text equals a fixed string gets the server's policy reply and
            // is closed without any HTTP parsing.
            if (requestText == Licensing2.NativeHelper.DecryptString(16454))
            {
                context.server.Policy.SendPolicy(context.tcpClient);
                context.MarkInactive();
                return;
            }

            //00Bb: default Investigate Client Protocol Type
            context.httpRequest = new WebSocketHandshake.HttpRequest2(requestText);

            //00Cc: Switch Protocol Method by Request Type
            switch (context.httpRequest.Protocol)
            {
                // HTTP/1.1 requests get the WebSocketHandler stage with zero-delimited framing,
                // while WebSocket requests get the service singleton with WebSocketProtocol
                // framing.
                case WebSocketHandshake.ProtocolVersion.Http11: //protocol is HTTP 1.1 
                    context.protocolOptions = WebSockets.WebSocketHandler.GetInstance();
                    context.SocketState.Frame = new Framing.ZeroDelimitedFramer();
                    break;
                case WebSocketHandshake.ProtocolVersion.WebSocket: //protocol is a WebSocket
                    context.protocolOptions = Services.ServiceSingleton.GetInstance();
                    context.SocketState.Frame = new Framing.WebSocketProtocol();
                    break;
                default: // -Not supported protocol, close connection.
                    // Any other protocol is marked Unsupported so the check below writes the fixed
                    // rejection reply instead of handing the connection on.
                    context.httpRequest.Protocol = WebSocketHandshake.ProtocolVersion.Unsupported;
                    break;
            }

            if (context.httpRequest.Protocol != WebSocketHandshake.ProtocolVersion.Unsupported)
            {
                context.protocolOptions.HandleRequest(context);
            }
            else
            {
                context.SocketState.Write(Licensing2.NativeHelper.DecryptString(16504), true, true);
            }        
        }

        /// <summary>
        /// Sends one frame only while the connection is active. zero_copy_send sends the frame's
        /// unwrapped segments instead of wrapping it, and close_after_send swaps in a callback that
        /// also marks the connection inactive once the send completes.
        /// </summary>
        internal void SendFrame(Framing.Heartbeat response, Models.WebSocketConnection context, bool zero_copy_send = false, bool close_after_send = false)
        {
            if (context.isActive == true)
            {
                AsyncCallback callback = OnSendComplete;
                if (close_after_send)
                {
                    callback = OnSendCompleteAndClose;
                }

                // Waits up to 25 seconds for the connection's receiveLock; a timeout marks the
                // connection inactive and nothing is sent. A successful wait is given back by the
                // Release in OnSendComplete.
                if (context.receiveLock.WaitOne(25000))
                {
                    try
                    {
                        var send_data = zero_copy_send ? response.UnwrapFrame() : response.WrapFrame();
                        context.tcpClient.Client.BeginSend(send_data, SocketFlags.None, callback, context);
                    }
                    catch
                    {
                        context.MarkInactive();
                    }
                }
                else
                {
                    context.MarkInactive();
                }
            }
        }

        /// <summary>
        /// Ends the send and releases receiveLock even when EndSend fails, so the wait taken in
        /// SendFrame is always given back; RaiseSent fires in both cases.
        /// </summary>
        internal void OnSendComplete(IAsyncResult result)
        {
            Models.WebSocketConnection context = (Models.WebSocketConnection)result.AsyncState;

            try
            {
                context.tcpClient.Client.EndSend(result);
            }
            catch
            {
                context.MarkInactive();
            }

            try
            {
                context.receiveLock.Release();
            }
            catch { }

            context.SocketState.RaiseSent();
        }

        /// <summary>
        /// Completes the send as usual, including Release and RaiseSent, and only then marks the
        /// connection inactive.
        /// </summary>
        internal void OnSendCompleteAndClose(IAsyncResult result)
        {
            Models.WebSocketConnection context = (Models.WebSocketConnection)result.AsyncState;

            this.OnSendComplete(result);
            context.MarkInactive();
        }
    }
}
