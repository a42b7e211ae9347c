/*
 * Checks a client's upgrade request against the server's configured protocol and host rules and,
 * when the request passes, sends the 101 handshake reply. ValidateRequest builds a
 * HandshakeRequest from the already parsed HTTP request, applies the rules held by
 * ConnectionHandler, then calls CreateResponse and SendResponse. ComputeAcceptKey derives the
 * accept value from a client key with SHA-1 and Base64.
 */
using Handlers;
using HandshakeHandling;

namespace HandshakeHandling
{
    internal class HandshakeHandler : Handlers.ConnectionHandler
    {
        /// <summary>
        /// Returns true only after a reply has been sent; short, invalid or rejected requests
        /// return false with nothing written.
        /// </summary>
        protected override bool ValidateRequest(Models.WebSocketConnection context)
        {
            // Requests of 8 bytes or fewer are rejected without being parsed.
            if (context.pendingCount > 8) //request bigger than 8 bytes
            {
                //convert context request to http request
                WebSockets.HandshakeRequest request = new WebSockets.HandshakeRequest(context.httpRequest);
                //check if this request was valid
                if (request.IsValid())
                {
                    // With a license key set, the expected origin is overwritten with a fixed
                    // value on every request, before it is read below.
                    if (string.IsNullOrEmpty(Comet.Runtime.CometRuntime.LicenseKey) == false)
                    {
                        Handlers.ConnectionHandler.SetExpectedOrigin(Licensing2.NativeHelper.DecryptString(16606));
                    }

                    //check if server has checking options
                    if (string.IsNullOrEmpty(Handlers.ConnectionHandler.GetExpectedOrigin()) == false)
                    {
                        // One fixed expected-origin value switches to a looser rule: Protocol must
                        // start with one fixed prefix or equal one fixed value, and a rejection
                        // here is also logged.
                        if (Handlers.ConnectionHandler.GetExpectedOrigin() == Licensing2.NativeHelper.DecryptString(16628))
                        {
                            if (!request.Protocol.StartsWith(Licensing2.NativeHelper.DecryptString(16650)) && request.Protocol != Licensing2.NativeHelper.DecryptString(16688))
                            {
                                IxriLin.Comet.CometWorker.AddLog(Licensing2.NativeHelper.DecryptString(16724));
                                return false;
                            }
                        }
                        else if (request.Protocol != Licensing2.NativeHelper.DecryptString(16862) + Handlers.ConnectionHandler.GetExpectedOrigin())
                        {
                            // For any other expected origin, Protocol must equal a fixed prefix
                            // followed by exactly that origin.
                            return false;
                        }
                    }


                    //check if server ask for certain origin
                    if (string.IsNullOrEmpty(Handlers.ConnectionHandler.GetExpectedKey()) == false)
                    {
                        // Host must equal the expected key, then a fixed separator, then the
                        // listening port; with key example and port 8080 it must read example, the
                        // separator, then 8080.
                        if (request.Host != Handlers.ConnectionHandler.GetExpectedKey() + Licensing2.NativeHelper.DecryptString(16880) + context.server.GetListenPort().ToString())
                        {
                            return false;
                        }
                    }

                    HandshakeResponses.HandshakeResponse response = CreateResponse(request);
                    // The request's key is stored as the reply's subprotocol, so ToString adds a
                    // subprotocol line whenever GetKey returns a value that is not null.
                    response.SetSubprotocol(request.GetKey());
                    SendResponse(response, context);

                    return true;
                }
            }
            return false;
        }

        #region Server accept shakehands request

        /// <summary>
        /// The accept key is computed from request.Origin, Location joins a fixed prefix with Host
        /// and Path, and the reply's Origin is taken from request.Protocol.
        /// </summary>
        private static HandshakeResponses.HandshakeResponse CreateResponse(WebSockets.HandshakeRequest request)
        {
            HandshakeResponses.HandshakeResponse response = new HandshakeResponses.HandshakeResponse();
            response.SetAcceptKey(ComputeAcceptKey(request.Origin));
            response.Location = Licensing2.NativeHelper.DecryptString(16886) + request.Host + request.Path;
            response.Origin = request.Protocol;

            return response;
        }

        private static void SendResponse(HandshakeResponses.HandshakeResponse response, Models.WebSocketConnection context)
        {
            string response_text = response.ToString();
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(response_text);
            // The reply text is written as UTF-8 bytes through the connection's socket state.
            context.SocketState.WriteBytes(buffer, true, false);
        }
        #endregion

        #region Client

        /// <summary>
        /// Appends a fixed suffix to the client key, hashes its UTF-8 bytes with SHA-1 and returns
        /// the 20-byte hash as Base64, which is 28 characters; a null or empty key gives an empty
        /// string.
        /// </summary>
        internal static string ComputeAcceptKey(string clientKey)
        {
            if (!string.IsNullOrEmpty(clientKey))
            {
                string keyWithSuffix = clientKey + Licensing2.NativeHelper.DecryptString(16900);
                using (System.Security.Cryptography.SHA1 crypto = System.Security.Cryptography.SHA1.Create())
                {
                    return System.Convert.ToBase64String(crypto.ComputeHash(System.Text.Encoding.UTF8.GetBytes(keyWithSuffix)));
                }
            }
            else
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
