namespace ae
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One frame of a socket connection: the bytes it holds in un, whether they carry the
    /// protocol's wrapping (ul) and what kind of frame it is (um).
    /// </summary>
    internal abstract class Heartbeat
    {
        /// <summary>
        /// Text, Binary, Close, Ping and Pong carry the RFC 6455 opcode values, so a frame's kind
        /// casts to and from af.WebSocketProtocol.OpCode. Text also marks a complete message
        /// (ResetPending clears such a frame before the next read); Open marks one still arriving.
        /// </summary>
        internal enum ConnectionState { Open = 0, Text = 1, Binary = 2, Close = 8, Ping = 9, Pong = 10 }

        internal enum FrameOpenState { Open, Closed }

        internal FrameOpenState ul = FrameOpenState.Closed;
        internal ConnectionState um = ConnectionState.Text;
        internal List<ArraySegment<byte>> un = new List<ArraySegment<byte>>();

        internal ConnectionState up()
        {
            return um;
        }

        internal void uq(ConnectionState state)
        {
            um = state;
        }

        /// <summary>
        /// Number of bytes the frame holds.
        /// </summary>
        internal ulong uo()
        {
            ulong length = 0;
            foreach (var segment in un)
            {
                length += (ulong)segment.Count;
            }
            return length;
        }

        internal void uu()
        {
            un.Clear();
            ul = FrameOpenState.Closed;
        }

        internal abstract Heartbeat Clone();

        internal abstract List<ArraySegment<byte>> WrapFrame();

        internal abstract List<ArraySegment<byte>> UnwrapFrame();

        internal abstract void ReadFrame(byte[] data, bool framed = false);

        public override string ToString()
        {
            var bytes = new List<byte>();
            foreach (var segment in UnwrapFrame())
            {
                bytes.AddRange(segment);
            }
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
