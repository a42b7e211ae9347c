/*
 * Frames byte messages with a 0x00 start byte and a 0xFF end byte, each kept as its own one-byte
 * entry in the inherited Segments list. ReadFrame fills Segments from received bytes and sets
 * State to Text only when an end marker arrived. WrapFrame and UnwrapFrame add or strip the marker
 * segments in place. OpenState guards them so each acts once per switch, and both return the
 * shared list itself.
 */
namespace Framing
{
    using IxriLin.Comet;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal class ZeroDelimitedFramer : Framing.Heartbeat
    {
        #region Fields
        internal const byte StartMarker = 0x00;
        internal const byte EndMarker = 0xFF;
        #endregion

        #region Methods
        /// <summary>
        /// Returns a new framer; no segments or state from this instance are passed to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal override Framing.Heartbeat Clone()
        {
            return new ZeroDelimitedFramer();
        }

        /// <summary>
        /// Markers are added only to a Closed list, so a second call does not add a second pair.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal override List<ArraySegment<byte>> WrapFrame()
        {
            if (OpenState == FrameOpenState.Closed)
            {
                Segments.Insert(0, new ArraySegment<byte>(new[] { StartMarker }));
                Segments.Add(new ArraySegment<byte>(new[] { EndMarker }));
                OpenState = FrameOpenState.Open;
            }
            return Segments;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] internal override List<ArraySegment<byte>> UnwrapFrame()
        {
            if (OpenState == FrameOpenState.Open)
            {
                // Only the marker segments are removed: a read that lacked a marker added none.
                if (Segments.Count > 0 && Segments[0].Count == 1 && Segments[0].Array[Segments[0].Offset] == StartMarker) Segments.RemoveAt(0);
                if (Segments.Count > 0 && Segments[Segments.Count - 1].Count == 1 && Segments[Segments.Count - 1].Array[Segments[Segments.Count - 1].Offset] == EndMarker) Segments.RemoveAt(Segments.Count - 1);
                OpenState = FrameOpenState.Closed;
            }
            return Segments;
        }

        /// <summary>
        /// Framed {0x00,'h','i',0xFF} gives segments [0x00],['h','i'],[0xFF] with State Text, and
        /// framed {'a','b'} gives one segment with State Open. Bytes before a found start marker or
        /// after the first end marker are dropped, and empty framed data adds nothing. Unframed
        /// data is copied whole into one segment.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal override void ReadFrame(byte[] data, bool framed = false)
        {
            if (framed)
            {
                OpenState = FrameOpenState.Open;
                if (data.Length > 0)
                {
                    var endIndex = Array.IndexOf(data, EndMarker);

                    if (endIndex != -1)
                    {
                        State = ConnectionState.Text;
                    }
                    else
                    {
                        endIndex = data.Length;
                        State = ConnectionState.Open;
                    }

                    var startIndex = Array.IndexOf(data, StartMarker);

                    // A start marker that lies past the end marker is ignored, so the payload then
                    // starts at byte 0.
                    if (startIndex != -1 && startIndex < endIndex)
                    {
                        Segments.Add(new ArraySegment<byte>(new[] { StartMarker }));
                        startIndex++;
                    }
                    else
                    {
                        startIndex = 0;
                    }

                    var payload = new byte[endIndex - startIndex];
                    Array.Copy(data, startIndex, payload, 0, endIndex - startIndex);
                    Segments.Add(new ArraySegment<byte>(payload));

                    if (GetState() == ConnectionState.Text)
                    {
                        Segments.Add(new ArraySegment<byte>(new[] { EndMarker }));
                    }
                }
                return;
            }

            OpenState = FrameOpenState.Closed;
            var copy = new byte[data.Length];
            Array.Copy(data, 0, copy, 0, data.Length);
            Segments.Add(new ArraySegment<byte>(copy));
        }
        #endregion
    }
}
