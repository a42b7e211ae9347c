/*
 * Holds the fields of a WebSocket opening request and renders them as an HTTP GET upgrade request
 * that declares protocol version 8. It can be built empty, or filled from a parsed request: Path,
 * Host, the version and the cookies are copied directly, and the other fields are set from headers
 * as the constructor assigns them. Key, version, cookies and headers are private, with plain get
 * and set methods. IsValid requires non-null Host and Origin and a version of at least 8. ToString
 * produces the request text, adding a Cookie header when cookies are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using IxriLin.Comet;
using System.Runtime.CompilerServices;

namespace WebSockets
{
    internal class HandshakeRequest
    {
        /// <summary>
        /// Placeholders: {0} path, {1} Origin header, {2} Host, {3} protocol header, {4} key
        /// header, {5} extra headers ending with the blank line. ToString uses an identical literal
        /// with its arguments in this index order.
        /// </summary>
        private const string HandshakeFormat = "GET {0} HTTP/1.1\r\nHost: {2}\r\nOrigin: {1}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {4}\r\nSec-WebSocket-Protocol: {3}\r\nSec-WebSocket-Version: 8\r\n{5}";
        internal string Host;
        internal string Origin;
        internal string Protocol;
        internal string Path;
        private System.Web.HttpCookieCollection cookies;
        private string key;
        private string version;
        /// <summary>
        /// Set only through SetHeaders; nothing in this class reads it when building the request
        /// text.
        /// </summary>
        private Dictionary<string, string> headers;

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal HandshakeRequest()
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            this.Host = string.Empty;
            this.Origin = string.Empty;
            this.Protocol = string.Empty;
            this.Path = string.Empty;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal HandshakeRequest(WebSocketHandshake.HttpRequest2 request)
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            this.Host = string.Empty;
            this.Origin = string.Empty;
            this.Protocol = string.Empty;
            this.Path = string.Empty;

            this.Path = request.Path;
            this.Origin = request.GetHeader("Sec-WebSocket-Key");
            // A null or empty result from this lookup falls back to the WebSocket-Protocol header
            // below.
            this.SetKey(request.GetHeader("Sec-WebSocket-Protocol"));
            if (string.IsNullOrEmpty(this.GetKey()))
            {
                this.SetKey(request.GetHeader("WebSocket-Protocol"));
            }
            this.Protocol = request.GetHeader("Origin");
            this.Host = request.GetHeader("Host");
            this.SetVersion(request.GetHeader("Sec-WebSocket-Version"));
            this.SetCookies(request.Cookies);
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal System.Web.HttpCookieCollection GetCookies()
        {
            return this.cookies;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetCookies(System.Web.HttpCookieCollection value)
        {
            this.cookies = value;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string GetKey()
        {
            return this.key;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetKey(string value)
        {
            this.key = value;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string GetVersion()
        {
            return this.version;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetVersion(string value)
        {
            this.version = value;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Dictionary<string, string> GetHeaders()
        {
            return this.headers;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetHeaders(Dictionary<string, string> value)
        {
            this.headers = value;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsValid()
        {
            // The version must parse as an integer of at least 8. int.Parse throws instead of
            // returning false when the version is null or not numeric.
            return this.Host != null && this.Origin != null && !(int.Parse(this.GetVersion()) < 8);
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string extraHeaders = string.Empty;
            if (this.GetCookies() != null)
            {
                // A request carries its cookies as name=value pairs in one Cookie header.
                System.Web.HttpCookieCollection cookies = this.GetCookies();
                // Cookies are joined as name=value pairs separated by "; ", so cookies a=1 and b=2
                // give "Cookie: a=1; b=2".
                extraHeaders += "Cookie: " + string.Join("; ", Enumerable.Range(0, cookies.Count).Select(i => cookies[i].Name + "=" + cookies[i].Value)) + "\r\n";
            }
            // The final CRLF ends the header block, so the output always ends with a blank line.
            extraHeaders += "\r\n";
            // Arguments are positional: Path fills {0}, Protocol {1}, Host {2}, the key {3},
            // Origin {4}, and the extra headers {5}.
            return string.Format("GET {0} HTTP/1.1\r\nHost: {2}\r\nOrigin: {1}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {4}\r\nSec-WebSocket-Protocol: {3}\r\nSec-WebSocket-Version: 8\r\n{5}", new object[]
				{
					this.Path,
					this.Protocol,
					this.Host,
					this.GetKey(),
					this.Origin,
					extraHeaders
				});
        }
    }
}
