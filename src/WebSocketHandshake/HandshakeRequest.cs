using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Licensing2;

namespace WebSocketHandshake
{
   /// <summary>
    /// Represents a WebSocket client handshake.
    /// </summary>
    /// <remarks>
    /// As per http://dev.w3.org/html5/websockets/, after establishing a connection, 
    /// client sends its handshake to the server, e.g.:
    /// 
    /// GET /websample HTTP/1.1
    /// Upgrade: WebSocket
    /// Connection: Upgrade
    /// Origin: http://example.com
    /// Host: example.com
    /// Sec-Websocket-Key1: 10 28 8V7 8 48      0
    /// Sec-Websocket-Key2: 1x 0  03 1 46d 6   m5
    /// 
    ///                         ^n:ds[4U
    /// 
    /// Note the bytes "^n:ds[4U" at the end, which are the challenge to be answered.
    /// They are kept with SetChallengeBytes.
    /// </remarks>
    class HandshakeRequest {
        #region Constants
        /// <summary>
        /// Placeholder {5} carries the optional Cookie and protocol lines plus the blank line that
        /// ends the header block.
        /// </summary>
        private const string AutomaticHandshakeFormat =
                  "GET {0} HTTP/1.1\r\n" +
                  "Upgrade: WebSocket\r\n" +
                  "Connection: Upgrade\r\n" +
                  "Origin: {1}\r\n" +
                  "Host: {2}\r\n" +
                  "Sec-Websocket-Key1: {3}\r\n" +
                  "Sec-Websocket-Key2: {4}\r\n" +
                  "{5}";
        #endregion

        /// <summary>
        /// Fields start as empty strings, not null.
        /// </summary>
        internal HandshakeRequest() {
            // Initialization
            this.Host = string.Empty;
            this.Key1 = string.Empty;
            this.Key2 = string.Empty;
            this.Origin = string.Empty;
            this.Path = string.Empty;
        }

        /// <summary>
        /// Reads the handshake from an incoming request.
        /// </summary>
        /// <param name="challengeBytes">Bytes following the headers</param>
        /// <param name="request">Incoming request</param>
        internal HandshakeRequest(ArraySegment<byte> challengeBytes, HttpRequest2 request) : this() {
            // Header names are looked up through NativeHelper.DecryptString.
            SetChallengeBytes(challengeBytes);
            this.Path = request.Path;
            this.Key1 = request.GetHeader(NativeHelper.DecryptString(6366));
            this.Key2 = request.GetHeader(NativeHelper.DecryptString(6406));
            SetExtraHeaders(request.GetHeader(NativeHelper.DecryptString(6446)));
            this.Origin = request.GetHeader(NativeHelper.DecryptString(6494));
            this.Host = request.GetHeader(NativeHelper.DecryptString(6510));
            // The cookie collection is stored by reference.
            SetCookies(request.Cookies);
        }

        /// <summary>
        /// Gets or sets the resource name, included page path and query string, if any. 
        /// </summary>
        internal string Path { get; set; }

        private ArraySegment<byte> challengeBytes;
        /// <summary>
        /// Gets the bytes to be challenged at the server. These bytes exactly follow after the carriage return, i.e.
        /// "^n:ds[4U" in the example above.
        /// </summary>
        internal ArraySegment<byte> GetChallengeBytes() {
            return this.challengeBytes;
        }

        /// <summary>
        /// Sets the bytes to be challenged at the server.
        /// </summary>
        internal void SetChallengeBytes(ArraySegment<byte> value) {
            this.challengeBytes = value;
        }

        /// <summary>
        /// Checks whether the handshake is complete.
        /// </summary>
        /// <returns>True if yes, false if no.</returns>
        internal bool IsComplete() {
            // Checks for non-null only. Empty strings count as present, and the challenge bytes
            // are not checked.
            return (this.Path != null && this.Host != null && this.Origin != null
                    && this.Key1 != null && this.Key2 != null);
        }

        private HttpCookieCollection cookieCollection;
        /// <summary>
        /// Gets the collection of cookies that were included in this client handshake.
        /// </summary>
        internal HttpCookieCollection GetCookies() {
            return this.cookieCollection;
        }

        /// <summary>
        /// Sets the collection of cookies that were included in this client handshake.
        /// </summary>
        internal void SetCookies(HttpCookieCollection value) {
            this.cookieCollection = value;
        }

        private string extraHeaders;
        /// <summary>
        /// Gets the additional header value sent by the client, if any. Null otherwise.
        /// </summary>
        internal string GetExtraHeaders() {
            return this.extraHeaders;
        }

        /// <summary>
        /// Sets the additional header value sent by the client.
        /// </summary>
        internal void SetExtraHeaders(string value) {
            this.extraHeaders = value;
        }

        /// <summary>
        /// Gets or sets the value of the Host header.
        /// </summary>
        internal string Host { get; set; }

        /// <summary>
        /// Gets or sets the value of the Origin header.
        /// </summary>
        internal string Origin { get; set; }

        /// <summary>
        /// Gets or sets the value of Sec-WebSocket-Key1 header.
        /// </summary>
        internal string Key1 { get; set; }

        /// <summary>
        /// Gets or sets the value of Sec-WebSocket-Key2 header.
        /// </summary>
        internal string Key2 { get; set; }

        private Dictionary<string, string> headerTokens;
        /// <summary>
        /// Gets the header tokens collection, for internal use.
        /// </summary>
        internal Dictionary<string, string> GetHeaders() {
            return this.headerTokens;
        }

        /// <summary>
        /// Sets the header tokens collection, for internal use.
        /// </summary>
        internal void SetHeaders(Dictionary<string, string> value) {
            this.headerTokens = value;
        }

        /// <summary>
        /// For details, see http://dev.w3.org/html5/websockets/
        /// </summary>
        public override string ToString() {
            String queryHeaders = String.Empty;
            if (this.GetCookies() != null && this.GetCookies().Count > 0) {
                // Each cookie is written as name=value, separated by "; ", as WebSockets.HandshakeRequest
                // writes them.
                HttpCookieCollection cookies = this.GetCookies();
                queryHeaders = queryHeaders + "Cookie: " + String.Join("; ", Enumerable.Range(0, cookies.Count).Select(i => cookies[i].Name + "=" + cookies[i].Value)) + "\r\n";
            }
            if (this.GetExtraHeaders() != null) {
                // The extra header value is always sent as Sec-WebSocket-Protocol.
                queryHeaders = queryHeaders + "Sec-WebSocket-Protocol: " + this.GetExtraHeaders() + "\r\n";
            }
            // Always ends the headers with a blank line, even when no optional headers were added.
            queryHeaders += "\r\n";
            return String.Format(AutomaticHandshakeFormat, this.Path, this.Origin, this.Host, Key1, Key2, queryHeaders);
        }
    }
}
