using System.Net;

namespace Sockets
{
    /// <summary>
    /// The state of one socket connection: its current frame (Frame), the events it raises and the
    /// sends that go through its connection's ProtocolHandler. Each event calls the handler that
    /// the matching setter gave it: RaiseConnected/SetConnectedHandler when the socket is accepted or connected,
    /// RaiseOpened/SetOpenedHandler when the handshake has passed, CloseSocket/SetClosedHandler when
    /// it is closed, RaiseSent/SetSentHandler when a send has completed, RaiseReceived/
    /// SetReceivedHandler when a text message has been received. A handler that is not set does nothing.
    /// </summary>
    internal class CallContext
    {
        internal EndPoint RemoteEndPoint;
        internal Framing.Heartbeat Frame;
        internal WebSocketHandshake.ProtocolVersion Protocol;
        internal string ClientId;
        private readonly Models.WebSocketConnection connection;
        private Callbacks.ContextAction onConnect = c => { };
        private Callbacks.ContextAction onOpen = c => { };
        private Callbacks.ContextAction onClose = c => { };
        private Callbacks.ContextAction onSent = c => { };
        private Callbacks.ContextAction onReceive = c => { };

        internal CallContext(Models.WebSocketConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// The request that opened the connection; null until its first data has arrived.
        /// </summary>
        internal WebSocketHandshake.HttpRequest2 GetRequestInfo()
        {
            return this.connection.httpRequest;
        }

        internal void RaiseConnected()
        {
            this.onConnect(this);
        }

        internal void RaiseOpened()
        {
            this.onOpen(this);
        }

        /// <summary>
        /// Closes the socket and raises the closed event (Dispose calls it once).
        /// </summary>
        internal void CloseSocket()
        {
            this.connection.tcpClient.Close();
            this.onClose(this);
        }

        internal void RaiseSent()
        {
            this.onSent(this);
        }

        internal void RaiseReceived()
        {
            this.onReceive(this);
        }

        internal void SetConnectedHandler(Callbacks.ContextAction handler)
        {
            this.onConnect = handler;
        }

        internal void SetOpenedHandler(Callbacks.ContextAction handler)
        {
            this.onOpen = handler;
        }

        internal void SetClosedHandler(Callbacks.ContextAction handler)
        {
            this.onClose = handler;
        }

        internal void SetSentHandler(Callbacks.ContextAction handler)
        {
            this.onSent = handler;
        }

        internal void SetReceivedHandler(Callbacks.ContextAction handler)
        {
            this.onReceive = handler;
        }

        /// <summary>
        /// Asks for the connection to end: it is marked inactive, and the listener's next scan
        /// drops it and disposes it, which runs CloseSocket. The closed event does not run here, so a
        /// closed handler may change the caller's maps without re-entering them.
        /// </summary>
        internal void Close()
        {
            this.connection.MarkInactive();
        }

        /// <summary>
        /// Sends a frame: raw sends its payload as it is (a handshake), otherwise the frame is
        /// wrapped in the protocol's framing; close ends the connection after the send.
        /// </summary>
        internal void SendFrame(Framing.Heartbeat frame, bool raw, bool close)
        {
            this.connection.protocolOptions.SendFrame(frame, this.connection, raw, close);
        }

        internal void Write(string text, bool raw, bool close)
        {
            this.WriteBytes(System.Text.Encoding.UTF8.GetBytes(text), raw, close);
        }

        /// <summary>
        /// Sends bytes in a new frame of the connection's kind; before a protocol is chosen (the
        /// refusal of an unsupported request) they can only go raw, in any frame kind.
        /// </summary>
        internal void WriteBytes(byte[] data, bool raw, bool close)
        {
            Framing.Heartbeat frame = this.Frame != null ? this.Frame.Clone() : new Framing.ZeroDelimitedFramer();
            frame.ReadFrame(data);
            this.SendFrame(frame, raw, close);
        }
    }
}
