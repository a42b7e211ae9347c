/*
 * RFC 6455 frames for a socket connection. ReadFrame parses a header whenever no payload is
 * pending, then copies payload bytes into Segments and unmasks them. WrapFrame inserts a header in
 * front of those bytes and UnwrapFrame removes it again, with OpenState recording whether the
 * header is present. When a frame is cloned, only the type is carried over; the new frame starts
 * empty.
 */
namespace Framing
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// RFC 6455 frame. Received payloads are unmasked and gathered across reads until the
    /// message's final frame is complete; frames are written unmasked, as FrameCodec builds them.
    /// </summary>
    internal class WebSocketProtocol : Framing.Heartbeat
    {
        internal enum OpCode { Continuation = 0, Text = 1, Binary = 2, Close = 8, Ping = 9, Pong = 10 }

        private WebSocketFrames.FrameCodec header;
        private OpCode messageType;
        private ulong remaining;
        private ulong position;

        internal WebSocketProtocol()
        {
        }

        internal override Framing.Heartbeat Clone()
        {
            return new WebSocketProtocol();
        }

        internal override List<ArraySegment<byte>> WrapFrame()
        {
            if (OpenState == FrameOpenState.Closed)
            {
                var codec = new WebSocketFrames.FrameCodec();
                codec.PayloadLength = GetLength();
                byte[] bytes = codec.BuildFrame();
                // The codec's first byte is replaced with FinBit plus State, so every frame
                // written is a single final frame whose opcode is the frame's kind.
                bytes[0] = (byte)(WebSocketFrames.FrameCodec.FinBit | (byte)State);
                Segments.Insert(0, new ArraySegment<byte>(bytes));
                OpenState = FrameOpenState.Open;
            }
            return Segments;
        }

        internal override List<ArraySegment<byte>> UnwrapFrame()
        {
            if (OpenState == FrameOpenState.Open)
            {
                Segments.RemoveAt(0);
                OpenState = FrameOpenState.Closed;
            }
            return Segments;
        }

        /// <summary>
        /// framed: data holds frame bytes from the socket (a header, or the rest of a payload
        /// begun in an earlier read); otherwise data is a raw payload to add.
        /// </summary>
        internal override void ReadFrame(byte[] data, bool framed = false)
        {
            // Segments read here hold only payload, so the frame counts as unwrapped.
            OpenState = FrameOpenState.Closed;
            int offset = 0;
            if (framed && remaining == 0)
            {
                // While a message is still Open, its earlier payloads are kept so that
                // continuation frames add to them. A completed message is cleared first.
                if (State != ConnectionState.Open)
                {
                    Segments.Clear();
                }
                header = new WebSocketFrames.FrameCodec();
                offset = header.ParseHeader(ref data);
                // A continuation frame keeps the opcode of the message's first frame.
                if (header.OpCode != OpCode.Continuation)
                {
                    messageType = header.OpCode;
                }
                remaining = header.PayloadLength;
                position = 0;
            }

            // count stops at the payload's end. Example: remaining 10, 30 bytes read, header
            // offset 6, so count = 10.
            int count = framed ? (int)Math.Min(remaining, (ulong)(data.Length - offset)) : data.Length;
            var payload = new byte[count];
            Array.Copy(data, offset, payload, 0, count);
            Segments.Add(new ArraySegment<byte>(payload));
            if (!framed)
            {
                return;
            }

            if (header.IsMasked)
            {
                byte[] key = BitConverter.GetBytes(header.MaskKey);
                for (int i = 0; i < count; i++)
                {
                    // position carries the mask index across reads. A payload split after 5 bytes
                    // resumes at key[5 % 4] = key[1].
                    payload[i] ^= key[(position + (ulong)i) % 4];
                }
            }
            position += (ulong)count;
            remaining -= (ulong)count;
            State = remaining > 0 || !header.IsFinal ? ConnectionState.Open : (ConnectionState)messageType;
        }
    }
}
