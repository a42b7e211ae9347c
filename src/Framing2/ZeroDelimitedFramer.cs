namespace Framing2
{
    using IxriLin.Comet;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal class ZeroDelimitedFramer : ae.Heartbeat
    {
        #region Fields
        internal const byte StartMarker = 0x00;
        internal const byte EndMarker = 0xFF;
        #endregion

        #region Methods
        [MethodImpl(MethodImplOptions.NoInlining)] internal override ae.Heartbeat Clone()
        {
            return new ZeroDelimitedFramer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal override List<ArraySegment<byte>> WrapFrame()
        {
            if (ul == FrameOpenState.Closed)
            {
                un.Insert(0, new ArraySegment<byte>(new[] { StartMarker }));
                un.Add(new ArraySegment<byte>(new[] { EndMarker }));
                ul = FrameOpenState.Open;
            }
            return un;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal override List<ArraySegment<byte>> UnwrapFrame()
        {
            if (ul == FrameOpenState.Open)
            {
                // Only the marker segments are removed: a read that lacked a marker added none.
                if (un.Count > 0 && un[0].Count == 1 && un[0].Array[un[0].Offset] == StartMarker) un.RemoveAt(0);
                if (un.Count > 0 && un[un.Count - 1].Count == 1 && un[un.Count - 1].Array[un[un.Count - 1].Offset] == EndMarker) un.RemoveAt(un.Count - 1);
                ul = FrameOpenState.Closed;
            }
            return un;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal override void ReadFrame(byte[] data, bool framed = false)
        {
            if (framed)
            {
                ul = FrameOpenState.Open;
                if (data.Length > 0)
                {
                    var endIndex = Array.IndexOf(data, EndMarker);

                    if (endIndex != -1)
                    {
                        um = ConnectionState.Text;
                    }
                    else
                    {
                        endIndex = data.Length;
                        um = ConnectionState.Open;
                    }

                    var startIndex = Array.IndexOf(data, StartMarker);

                    if (startIndex != -1 && startIndex < endIndex)
                    {
                        un.Add(new ArraySegment<byte>(new[] { StartMarker }));
                        startIndex++;
                    }
                    else
                    {
                        startIndex = 0;
                    }

                    var payload = new byte[endIndex - startIndex];
                    Array.Copy(data, startIndex, payload, 0, endIndex - startIndex);
                    un.Add(new ArraySegment<byte>(payload));

                    if (up() == ConnectionState.Text)
                    {
                        un.Add(new ArraySegment<byte>(new[] { EndMarker }));
                    }
                }
                return;
            }

            ul = FrameOpenState.Closed;
            var copy = new byte[data.Length];
            Array.Copy(data, 0, copy, 0, data.Length);
            un.Add(new ArraySegment<byte>(copy));
        }
        #endregion
    }
}
