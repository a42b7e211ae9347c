/*
 * Holds the state for one TCP client accepted by the listener. This includes the client socket, a
 * 4096-byte receive buffer, activity flags and a timestamp, a message size limit, and two
 * single-slot semaphores for sending and receiving. The constructor builds a call-context object
 * that points back to this connection and records the remote endpoint. Dispose clears the active
 * flag and closes the socket through that context, while MarkInactive only clears the flag.
 * ResetPending resets a text frame in progress and zeroes the pending count.
 */
using System;
using System.Net.Sockets;
using IxriLin.Comet;
using System.Threading;
using IxriLin.Cube;
using System.Runtime.CompilerServices;

namespace Models
{
    internal class WebSocketConnection : IDisposable
    {
        /// <summary>
        /// Created in the constructor with a reference back to this connection. Dispose closes the
        /// socket through it, and ResetPending reads its current frame.
        /// </summary>
        internal readonly Sockets.CallContext SocketState;
        internal byte[] receiveBuffer;
        internal bool isActive;
        internal DateTime lastActivity;
        internal TcpClient tcpClient;
        internal Handlers.ProtocolHandler protocolOptions;
        internal WebSocketHandshake.HttpRequest2 httpRequest;
        internal bool isOpen;
        internal ulong maxMessageSize;
        /// <summary>
        /// A Semaphore with one slot of capacity one acts as a mutex that, unlike lock, may be
        /// released by a different thread than the one that took it.
        /// </summary>
        internal Semaphore sendLock;
        internal int pendingCount;
        internal Semaphore receiveLock;
        internal Comet.CometListener server;
        internal int retryCount;

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal WebSocketConnection(Comet.CometListener server, TcpClient client)
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            this.isActive = true;
            this.lastActivity = DateTime.MinValue;
            this.protocolOptions = Handlers.ProtocolHandler.Current();
            // Size limit in bytes: 5,120,000, which is 5000 × 1024.
            this.maxMessageSize = 5120000;
            this.sendLock = new Semaphore(1, 1);
            this.receiveLock = new Semaphore(1, 1);

            this.server = server;
            this.tcpClient = client;
            // The socket receive buffer and the managed buffer below use the same 4096-byte size.
            client.Client.ReceiveBufferSize = 4096;
            this.receiveBuffer = new byte[4096];
            Sockets.CallContext state = new Sockets.CallContext(this);
            state.RemoteEndPoint = client.Client.RemoteEndPoint;
            this.SocketState = state;
        }

        /// <summary>
        /// Disconnect the socket safely.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            this.isActive = false;
            this.SocketState.CloseSocket();
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void MarkInactive()
        {
            this.isActive = false;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ResetPending()
        {
            // Only a frame currently in the Text state is reset; a null frame or any other state
            // is left alone. pendingCount is zeroed in every case.
            if (this.SocketState.Frame != null && this.SocketState.Frame.GetState() == Framing.Heartbeat.ConnectionState.Text)
            {
                this.SocketState.Frame.Reset();
            }
            pendingCount = 0;
        }
    }
}
