/*
 * Wraps the inherited base64 encoder with a one-entry cache. The last input, its encoded output
 * and the mode flag are held in static fields shared by all threads and guarded by a single lock.
 * A repeat call with the same input and flag returns a copy of the cached output without encoding
 * again. Decoding is passed straight through without caching, using the serialization encoding
 * from the Comet settings.
 */
using System;
using System.Text;
using System.Web;
using IxriLin.Comet;
using System.Runtime.CompilerServices;

namespace Encoding
{
    internal class CachedEncoder : Licensing.SecureEncoder
    {
        internal static string lastInput;
        internal static string lastOutput;
        internal static bool lastSmall;
        private static readonly object cacheLock = new object();

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EncodeWithCache(ref string val, out string result, bool useSmall)
        {
            lock (cacheLock)
            {
                // Both the string and the mode must match, because the same text encodes
                // differently with and without the TripleDES step.
                if (lastInput == val && lastSmall == useSmall)
                {
                    result = (string)lastOutput.Clone();
                    return;
                }
                EncryptToBase64(ref val, out result, CometSettings.SerializationEncoding, useSmall);
                // The cache fields are updated only after encoding returns, so an exception during
                // encoding leaves the previous entry in place.
                lastInput = (string)val.Clone();
                lastOutput = (string)result.Clone();
                lastSmall = useSmall;
            }
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void DecodeValue(ref string val, out string result, bool useSmall)
        {
            DecryptFromBase64(ref val, out result, CometSettings.SerializationEncoding, useSmall);
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CachedEncoder()
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            lastInput = "";
            lastOutput = "";
        }
    }
}
