using System.Net.Security;
using System.Collections.Generic;

namespace WebSocketResponse
{
    /// <summary>
    /// Represents a WebSocket server handshake.
    /// </summary>
    /// <remarks>
    /// As per http://dev.w3.org/html5/websockets/, after receiving the challenge bytes, 
    /// the server needs to produce the challenge response in the following HTTP format:
    /// 
    /// HTTP/1.1 101 WebSocket Protocol Handshake
    /// Upgrade: WebSocket
    /// Connection: Upgrade
    /// Sec-WebSocket-Origin: http://example.com
    /// Sec-WebSocket-Location: ws://example.com/websample
    ///                                             ][
    ///                                          8jKS'y:G*Co,Wxa-
    /// 
    /// Note the bytes at the end, which are the challenge response to be sent
    /// to client. They are kept with SetResponseDigest.
    /// </remarks>
    class HandshakeResponse {
        #region Constants
        /// <summary>
        /// Placeholder {2} holds the optional protocol line and the closing blank line. The 16
        /// spaces are the final part of the text.
        /// </summary>
        private const string webSocketResponseFormat =
            "HTTP/1.1 101 Web Socket Protocol Handshake\r\n" +
            "Upgrade: WebSocket\r\n" +
            "Connection: Upgrade\r\n" +
            "Sec-WebSocket-Origin: {0}\r\n" +
            "Sec-WebSocket-Location: {1}\r\n" +
            "{2}" +
            "                ";
        #endregion

        /// <summary>
        /// Origin and Location start empty, so ToString never formats null for them.
        /// </summary>
        public HandshakeResponse() {
            // Initialization
            this.Location = string.Empty;
            this.Origin = string.Empty;
        }

        private byte[] responseBytes;
        /// <summary>
        /// Gets the challenge response bytes required by client.
        /// </summary>
        internal byte[] GetResponseDigest() {
            // The digest is kept separately and is not included in ToString.
            return this.responseBytes;
        }

        /// <summary>
        /// Sets the challenge response bytes required by client.
        /// </summary>
        internal void SetResponseDigest(byte[] value) {
            this.responseBytes = value;
        }

        /// <summary>
        /// Gets or sets the origin.
        /// </summary>
        internal string Origin { get; set; }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        internal string Location { get; set; }

        private string subProtocol;
        /// <summary>
        /// Gets the subprotocol supplied by client, if one was supplied.
        /// </summary>
        internal string GetSubProtocol() {
            return this.subProtocol;
        }

        /// <summary>
        /// Sets the subprotocol supplied by client.
        /// </summary>
        internal void SetSubProtocol(string value) {
            this.subProtocol = value;
        }

        private Dictionary<string, string> headerTokens;
        /// <summary>
        /// Gets the header tokens which are required for the HTTP-like
        /// handshake by client, for internal use.
        /// </summary>
        internal Dictionary<string, string> GetResponseHeaders() {
            return this.headerTokens;
        }

        /// <summary>
        /// Sets the header tokens which are required for the HTTP-like
        /// handshake by client, for internal use.
        /// </summary>
        internal void SetResponseHeaders(Dictionary<string, string> value) {
            this.headerTokens = value;
        }

        /// <summary>
        /// For details, see http://dev.w3.org/html5/websockets/
        /// </summary>
        public override string ToString() {
            string optionalProtocolHeader = string.Empty;
            // The protocol header is written only when a subprotocol was set. An empty string
            // still produces the header.
            if (this.GetSubProtocol() != null) {
                optionalProtocolHeader = optionalProtocolHeader + "Sec-WebSocket-Protocol: " + this.GetSubProtocol() + "\r\n";
            }
            // The blank line closes the header block in every case.
            optionalProtocolHeader += "\r\n";
            return (string.Format(webSocketResponseFormat, Origin, Location, optionalProtocolHeader));
        }
    }
}
