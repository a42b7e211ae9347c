using System;
using System.Runtime.CompilerServices;
using Requests;
using Comet.Runtime;
using IxriLin.Comet;
using IxriLin.Internal;
using Licensing;
using Licensing2;

namespace Scripting
{
    /// <summary>
    /// Builds the script text sent to a client: the client page, the connect script, and the
    /// envelope that carries a script (or reads a client's message) when base64 transfers are on.
    /// </summary>
    internal static class ScriptBuilder
    {
        /// <summary>
        /// The client page. TryServeHandlerPage replaces the three placeholders with the handler
        /// path, the handler target and the page's query parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string BuildClientPage()
        {
            return NativeHelper.DecryptString(6516) + NativeHelper.DecryptString(17002) + NativeHelper.DecryptString(6546) + NativeHelper.DecryptString(17030) + NativeHelper.DecryptString(6572) + NativeHelper.DecryptString(17092) + NativeHelper.DecryptString(6598);
        }

        /// <summary>
        /// Connect script with a module: the connect script followed by the module's own code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string BuildModuleConnectScript(string clientId, string handlerLoc, string id, ref ModuleDefiner md, string joint, ref AsyncPokeRequest request)
        {
            return BuildConnectScript(clientId, handlerLoc, id, true, joint, request.IsDesktop, request.UniqueId) + md.Code.ToString();
        }

        /// <summary>
        /// Connect script: one call that hands the client its id, where to reach the handler and
        /// the server's encoded address (sent back with each later request), then the joint
        /// script of a group join, if any.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string BuildConnectScript(string clientId, string handlerLoc, string id, bool connected, string joint, bool isDesktop, string uniqueId)
        {
            return IxriLin.JSON.Method(NativeHelper.DecryptString(6624), clientId, handlerLoc, id, connected, isDesktop, uniqueId, CometRuntime.GetEncodedIpAddress()) + joint;
        }

        /// <summary>
        /// With base64 transfers on, wraps a script for the client instance uniqueId into a call
        /// that carries it base64 encoded (escape()d text, as SecureEncoder does), or, with decode
        /// set, turns such a call back into its script, leaving any text around it as it is; a
        /// text without the call (a client's message) is decoded as a whole. With base64 off the
        /// text goes unchanged both ways.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string WrapForClient(string uniqueId, string code, bool decode)
        {
            if (!CometSettings.Base64Enabled)
            {
                return code;
            }
            string head = IxriLin.JSON.Method(NativeHelper.DecryptString(6650), uniqueId, string.Empty);
            // The call ends with the payload's closing quote and parenthesis.
            head = head.Substring(0, head.Length - 2);
            if (!decode)
            {
                return head + Convert.ToBase64String(CometSettings.SerializationEncoding.GetBytes(SecureEncoder.PercentEncode(code))) + "\")";
            }
            int start = code.IndexOf(head);
            int end = code.LastIndexOf("\")");
            bool wrapped = start >= 0 && end >= start + head.Length;
            string payload = wrapped ? code.Substring(start + head.Length, end - start - head.Length) : code;
            string text;
            Encoding.CachedEncoder.DecodeValue(ref payload, out text, false);
            return wrapped ? code.Substring(0, start) + text + code.Substring(end + 2) : text;
        }
    }
}
