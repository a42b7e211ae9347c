/*
 * Holds the fields of a 101 Switching Protocols reply and renders them as the reply text. The
 * accept key and the subprotocol are kept in m_Version and m_Key through their get and set pairs.
 * ToString fills a response template with the accept key and an optional subprotocol header.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace HandshakeResponses
{
    internal class HandshakeResponse
    {
        private const string SwitchingProtocolsResponse = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {0}\r\n{1}";

        string m_Version;

        string m_Key;

        Dictionary<string, string> m_OtherParams;

        internal string Location;

        internal string Origin;

        internal int Port;

        internal HandshakeResponse()
        {
            this.Location = string.Empty;
            this.Origin = string.Empty;
        }

        /// <summary>
        /// Fills the accept key and the subprotocol from two headers of an already parsed request;
        /// Location and Origin start empty.
        /// </summary>
        internal HandshakeResponse(WebSocketHandshake.HttpRequest2 reader)
        {
            this.Location = string.Empty;
            this.Origin = string.Empty;
            this.SetAcceptKey(reader.GetHeader(Licensing2.NativeHelper.DecryptString(15874)));
            this.SetSubprotocol(reader.GetHeader(Licensing2.NativeHelper.DecryptString(15918)));
        }

        internal string GetAcceptKey()
        {
            return this.m_Version;
        }

        internal void SetAcceptKey(string value)
        {
            this.m_Version = value;
        }

        internal string GetSubprotocol()
        {
            return this.m_Key;
        }

        internal void SetSubprotocol(string value)
        {
            this.m_Key = value;
        }

        internal Dictionary<string, string> GetHeaders()
        {
            return this.m_OtherParams;
        }

        internal void SetHeaders(Dictionary<string, string> value)
        {
            this.m_OtherParams = value;
        }

        public override string ToString()
        {
            string otherData = string.Empty;

            // A subprotocol header line is added only when one is set; a null subprotocol leaves
            // only the closing text.
            if (GetSubprotocol() != null)
            {
                otherData = otherData + Licensing2.NativeHelper.DecryptString(15966) + GetSubprotocol() + Licensing2.NativeHelper.DecryptString(16018);
            }

            otherData = otherData + Licensing2.NativeHelper.DecryptString(16026);
            // The template is formatted with the accept key as argument 0 and the collected header
            // text as argument 1.
            return string.Format(Licensing2.NativeHelper.DecryptString(16034), GetAcceptKey(), otherData);
        }
    }
}
