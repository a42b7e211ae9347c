using System;
using System.Collections.Generic;
using System.Web;

namespace WebSocketHandshake
{
    /// <summary>
    /// The request line, headers and cookies of a raw HTTP request (or response) text. Anything
    /// after the blank line that ends the headers is ignored.
    /// </summary>
    internal class HttpRequest2
    {
        internal WebSocketHandshake.ProtocolVersion Protocol;
        internal string Path;
        internal HttpCookieCollection Cookies;
        private readonly Dictionary<string, string> headers;

        internal HttpRequest2(string text)
        {
            this.Path = string.Empty;
            this.Cookies = new HttpCookieCollection();
            this.headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    this.headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            string cookie = this.GetHeader("Cookie");
            if (cookie != null)
            {
                foreach (string pair in cookie.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        this.Cookies.Add(new HttpCookie(pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim()));
                    }
                }
            }
            // "METHOD target HTTP/1.1". Only an RFC 6455 request carries Sec-WebSocket-Version; the
            // older draft (Upgrade: WebSocket with key1/key2) counts as Http11, which
            // ProtocolHandler answers with that draft's handshake and framing.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length == 3 && requestLine[2] == "HTTP/1.1")
            {
                this.Path = requestLine[1];
                this.Protocol = this.GetHeader("Sec-WebSocket-Version") != null ? WebSocketHandshake.ProtocolVersion.WebSocket : WebSocketHandshake.ProtocolVersion.Http11;
            }
            else
            {
                this.Protocol = WebSocketHandshake.ProtocolVersion.Unsupported;
            }
        }

        /// <summary>
        /// The value of a header, matched without regard to case; null when the request lacks it.
        /// </summary>
        internal string GetHeader(string header)
        {
            string value;
            return this.headers.TryGetValue(header, out value) ? value : null;
        }
    }
}
