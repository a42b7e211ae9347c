namespace Framing
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One frame of a socket connection: the bytes it holds in Segments, whether they carry the
    /// protocol's wrapping (OpenState) and what kind of frame it is (State).
    /// </summary>
    internal abstract class Heartbeat
    {
        /// <summary>
        /// Text, Binary, Close, Ping and Pong carry the RFC 6455 opcode values, so a frame's kind
        /// casts to and from WebSocketProtocol.OpCode. Text also marks a complete message
        /// (ResetPending clears such a frame before the next read); Open marks one still arriving.
        /// </summary>
        internal enum ConnectionState { Open = 0, Text = 1, Binary = 2, Close = 8, Ping = 9, Pong = 10 }

        internal enum FrameOpenState { Open, Closed }

        internal FrameOpenState OpenState = FrameOpenState.Closed;
        internal ConnectionState State = ConnectionState.Text;
        internal List<ArraySegment<byte>> Segments = new List<ArraySegment<byte>>();

        internal ConnectionState GetState()
        {
            return State;
        }

        internal void SetState(ConnectionState state)
        {
            State = state;
        }

        /// <summary>
        /// Number of bytes the frame holds.
        /// </summary>
        internal ulong GetLength()
        {
            ulong length = 0;
            foreach (var segment in Segments)
            {
                length += (ulong)segment.Count;
            }
            return length;
        }

        internal void Reset()
        {
            Segments.Clear();
            OpenState = FrameOpenState.Closed;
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
