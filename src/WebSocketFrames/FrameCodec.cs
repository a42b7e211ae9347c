/*
 * Reads and writes the header of WebSocket frames. ParseHeader decodes the final flag, opcode,
 * payload length and mask key from a received buffer, using ReadNetworkValue for extended lengths.
 * BuildFrame encodes a text-frame header for PayloadLength, using ToNetworkBytes. Both helpers
 * convert multi-byte lengths between network byte order and the machine's order.
 */
using System;
using System.Collections.Generic;

namespace WebSocketFrames
{
    internal class FrameCodec
    {
        internal const byte FinBit = 0x80;

        internal bool IsFinal;

        internal bool IsMasked;

        internal int MaskKey;

        internal Framing.WebSocketProtocol.OpCode OpCode;

        internal ulong PayloadLength;

        internal ulong FullPayloadLength;

        /// <summary>
        /// Reads size bytes starting at start as a big-endian number; on little-endian machines the
        /// bytes are copied in reverse. Bytes 0x01 0x02 become {0x02, 0x01}, which ToUInt16 reads
        /// as 258. Only UInt16 and UInt64 are handled; any other T returns 0.
        /// </summary>
        internal ulong ReadNetworkValue<T>(ref byte[] value, int start, int size)
        {
            byte[] data = new byte[size];
            int end = start + size - 1;

            if (BitConverter.IsLittleEndian)
            {
                for (int i = end; i >= start; i--)
                {
                    data[end - i] = value[i];
                }
            }
            else
            {
                for (int i = start; i <= end; i++)
                {
                    data[i - start] = value[i];
                }
            }

            if (typeof(T) == typeof(UInt16))
            {
                return BitConverter.ToUInt16(data, 0);
            }
            else if (typeof(T) == typeof(UInt64))
            {
                return BitConverter.ToUInt64(data, 0);
            }

            return 0x0;
        }

        /// <summary>
        /// Returns the offset where the payload begins. A masked frame with a 200-byte payload has
        /// length byte 126, two length bytes and four mask bytes, so the method returns 2 + 2 + 4 =
        /// 8. The buffer must hold the whole header.
        /// </summary>
        internal int ParseHeader(ref byte[] data)
        {
            int offset = 2;
            //
            //  Fin RSV RSV RSV Opcode
            //   1   0   0   0   0
            //
            byte opcode = (byte)(data[0] & 0x0F);    // 00001111
            byte flag_bits = (byte)(data[0] & 0xF0); // 11110000
            // IsFinal follows the frame's final bit; a fragment of a longer message clears it.
            if ((flag_bits & FinBit) == 0x80)
            {
                IsFinal = true;
            }
            else
            {
                IsFinal = false;
            }

            //
            // Mask PayloadLen
            //  1  0000000
            PayloadLength = (byte)(data[1] & 0x7F);
            // 126 means the real length is in the next two bytes and 127 means it is in the next
            // eight; smaller values are the length itself.
            if (PayloadLength == 126)
            {
                PayloadLength = this.ReadNetworkValue<UInt16>(ref data, offset, 2);
                offset += 2;
            }
            else if (PayloadLength == 127)
            {
                PayloadLength = this.ReadNetworkValue<UInt64>(ref data, offset, 8);
                offset += 8;
            }
            FullPayloadLength = PayloadLength;

            //
            //PayloadLen + n byte mask key(if mask section is 1)
            //
            IsMasked = Convert.ToBoolean((data[1] & 0x80) == 0x80);
            MaskKey = 0;
            if (IsMasked)
            {
                // The mask key is read as an Int32 in the machine's byte order, without the swap
                // used for lengths.
                MaskKey = BitConverter.ToInt32(data, offset);
                offset += 4;
            }

            OpCode = (Framing.WebSocketProtocol.OpCode)opcode;

            return offset;
        }

        /// <summary>
        /// Returns the value's bytes in big-endian order for ushort, ulong or int, truncating to
        /// the smaller types; any other type throws InvalidCastException.
        /// </summary>
        internal static byte[] ToNetworkBytes<T>(ulong value)
        {
            byte[] target_bytes = null;
            Type s_type = typeof(T);
            if (s_type == typeof(ushort))
            {
                target_bytes = BitConverter.GetBytes((UInt16)value);
            }
            else if (s_type == typeof(ulong))
            {
                target_bytes = BitConverter.GetBytes(value);
            }
            else if (s_type == typeof(int))
            {
                target_bytes = BitConverter.GetBytes((int)value);
            }
            else
            {
                throw new InvalidCastException(Licensing2.NativeHelper.DecryptString(16564));
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(target_bytes);
            }

            return target_bytes;
        }

        internal byte[] BuildFrame()
        {
            List<byte[]> bytes_blocks = new List<byte[]>();

            byte[] buffer;

            //write final data
            buffer = new byte[1]; buffer[0] = 0x81;
            // 0x81 sets the final bit with opcode 1, so every built header is a single-frame text
            // header, whatever OpCode and IsFinal hold.
            bytes_blocks.Add(buffer);

            //write payload_length
            if (PayloadLength <= 125)
            {
                // Lengths up to 125 fit in the length byte itself, and the mask bit is left clear.
                buffer = new byte[1]; buffer[0] = (byte)PayloadLength;
                bytes_blocks.Add(buffer);
            }
            else if(PayloadLength < 65535)
            {
                // Lengths from 126 to 65534 use marker 126 and two big-endian bytes, so 300
                // becomes 126, 0x01, 0x2C; larger lengths use marker 127 and eight bytes.
                buffer = new byte[1]; buffer[0] = 126;
                bytes_blocks.Add(buffer);

                buffer = ToNetworkBytes<UInt16>(PayloadLength);
                bytes_blocks.Add(buffer);
            }
            else
            {
                buffer = new byte[1]; buffer[0] = 127;
                bytes_blocks.Add(buffer);

                buffer = ToNetworkBytes<UInt64>(PayloadLength);
                bytes_blocks.Add(buffer);
            }

            //generate mask key
            Random random = new Random();
            MaskKey = random.Next(Int32.MaxValue);

            List<byte> final_block = new List<byte>();
            foreach (var block in bytes_blocks)
            {
                final_block.AddRange(block);
            }

            // The returned array holds only the header bytes, which makes it 2, 4 or 10 bytes
            // long.
            return final_block.ToArray();
        }

        /// <summary>
        /// Defaults to a final frame with the Close opcode until ParseHeader overwrites these
        /// fields.
        /// </summary>
        public FrameCodec()
        {
            this.IsFinal = true;
            this.OpCode = Framing.WebSocketProtocol.OpCode.Close;
        }
    }
}
