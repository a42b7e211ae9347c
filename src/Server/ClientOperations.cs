/*
 * Static helpers that route a poke request either back to the local client or to other nodes.
 * ValidateClient checks the HTTP connection and sends a wrapped script back to the client.
 * RegisterPendingClient, SendCubeMessage, NotifyCubeOfUpdate and SendClientStatus each build a
 * Message with a task code and an ordered parameter list and enqueue it on the connection manager.
 * RedirectToHandler instead calls the Comet URL over HTTP. Message parameters are positional, so
 * reordering them changes what each index holds. RegisterPendingClient also records the request in
 * per-pool dictionaries under locks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Web;
using IxriLin.Comet;
using IxriLin.Cube;
using System.Runtime.CompilerServices;

namespace Server
{
    internal static class ClientOperations
    {
        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Check if the connection is available before a request.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ValidateClient(ref Requests.AsyncPokeRequest request, string code)
        {
            // Nothing is written to a dropped client. The mode is set to Cached for chunked
            // requests and Data otherwise, and false tells the caller to stop.
            if (!request.Context.Response.IsClientConnected)
            {
                if (request.IsChunked)
                {
                    request.Mode = Comet.Runtime.CometRuntime.ResponseMode.Cached;
                }
                else
                {
                    request.Mode = Comet.Runtime.CometRuntime.ResponseMode.Data;
                }
                Workers.PollingWorker.Log("CheckClient() Client-disconnected: " + request.GetClientId());
                return false;
            }
            // Empty code means there is nothing to send, which counts as success.
            if (code.Length == 0)
            {
                return true;
            }
            // hasItems is tested on the original code, before the "{items: " prefix is removed for
            // wrapping.
            bool hasItems = code.Contains("{items");
            string script = "";
            // A one-character code cannot contain "{items", so script stays empty and is still
            // passed to TrySendScript together with the original code.
            if (code.Length > 1)
            {
                script = Scripting.ScriptBuilder.WrapForClient(request.UniqueId, code.Replace("{items: ", ""), false);
            }
            if (hasItems)
            {
                // Appends an empty object after the wrapped script when the code carried the items
                // prefix.
                script = script + "{}";
            }
            if (!Scripting.ClientScriptSender.TrySendScript(script, code, ref request))
            {
                return false;
            }
            return true;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RegisterPendingClient(ref Requests.AsyncPokeRequest request)
        {
            Workers.PollingWorker.Log("SendSyncRequest() InternalRequest: " + request.GetClientId());
            // With a cube host configured, the request is registered both remotely and locally.
            // Without one, the client is told at once and the request is completed.
            if (CometSettings.CubeHost != null)
            {
                Message m = new Message();
                m.task = (int)Tasks.Listener;
                m.serverId = request.TargetNode;
                // Parameter order: client id, desktop flag, unique id, chunked flag, session id,
                // encoded IP, then the _pi_fname request parameter.
                m.parameters.Add(request.GetClientId());
                m.parameters.Add(request.IsDesktop);
                m.parameters.Add(request.UniqueId);
                // IsChunked is resolved and stored on the request before being added, so the
                // message and the request carry the same value.
                request.IsChunked = Comet.Runtime.CometRuntime.ResolveChunkedMode(ref request);
                m.parameters.Add(request.IsChunked);
                m.parameters.Add(request.SessionId);
                m.parameters.Add(Comet.Runtime.CometRuntime.GetEncodedIpAddress());
                m.parameters.Add(request.GetParam("_pi_fname"));
                ClientConnection.ConnectionManager.Enqueue(ref m);
                // Each pool index has its own dictionary used as the lock object. The key joins
                // client id and unique id, and a repeat key overwrites the earlier entry with a
                // new Waiting entry.
                lock (Runtime.ServerState.PendingEntries[request.PoolIndex])
                {
                    Runtime.ServerState.PendingEntries[request.PoolIndex][request.GetClientId() + request.UniqueId] = new Runtime.ServerState.PendingEntry("", Comet.Runtime.CometRuntime.ResponseMode.Waiting);
                }
                lock (Runtime.ServerState.OriginListeners[request.PoolIndex])
                {
                    // One list per client id collects every request waiting for that client; the
                    // list is created on first use.
                    if (!Runtime.ServerState.OriginListeners[request.PoolIndex].ContainsKey(request.GetClientId()))
                    {
                        Runtime.ServerState.OriginListeners[request.PoolIndex].Add(request.GetClientId(), new List<Requests.AsyncPokeRequest>());
                    }
                    Runtime.ServerState.OriginListeners[request.PoolIndex][request.GetClientId()].Add(request);
                }
            }
            else
            {
                // Sends the literal string "_pi_allv", including its quotes, with null code.
                Scripting.ClientScriptSender.TrySendScript("\"_pi_allv\"", null, ref request);
                // Only requests that came through the async handler are completed here.
                if (request.IsFromAsyncHandler)
                {
                    request.SetAsCompleted();
                }
            }
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SendCubeMessage(string serverId, string clientId, string script)
        {
            // Parameters are the client id and then the script, addressed to serverId. The message
            // is only enqueued, not awaited.
            Workers.PollingWorker.Log("InternalCubeStart() fileName: " + clientId + " | remoteClient: " + script);
            Message m = new Message();
            m.task = (int)Tasks.SendToClient;
            m.parameters.Add(clientId);
            m.parameters.Add(script);
            m.serverId = serverId;
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Send a request from server to client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void NotifyCubeOfUpdate(ref Requests.AsyncPokeRequest request, string code)
        {
            // Code containing the client id followed by _s is logged when script logging is on and
            // acknowledged to the client, but the message below is still sent.
            if (code.IndexOf(request.GetClientId() + "_s") >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogging.CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, "Detected a server request/response from a client script.  Possibly a server-side memory attack.  Type: SendInternalRequest(); ");
                }
                Scripting.ClientScriptSender.WriteToClient(request.GetClientId(), request.UniqueId, "Ack", ref request);
            }
            // Chunked mode is refreshed before the message is built, as in RegisterPendingClient.
            request.IsChunked = Comet.Runtime.CometRuntime.ResolveChunkedMode(ref request);
            Workers.PollingWorker.Log("SendInternalRequest() Request: " + request.GetClientId() + " | code: " + code);
            Message m = new Message();
            m.task = (int)Tasks.SendMessage;
            m.serverId = request.TargetNode;
            m.parameters.Add(request.GetClientId());
            m.parameters.Add(request.UniqueId);
            m.parameters.Add(code);
            m.parameters.Add(request.SessionId);
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Transmit the request to the processor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SendClientStatus(ref Requests.AsyncPokeRequest request, string code)
        {
            Workers.PollingWorker.Log("WebRequest() " + request.GetClientId() + " | code: " + code);
            Message m = new Message();
            // Unlike the other messages, the pool index comes first and the request's current Mode
            // is sent as an integer. The message goes to the relay node instead of the target
            // node.
            m.parameters.Add(request.PoolIndex);
            m.parameters.Add(request.GetClientId());
            m.parameters.Add(request.UniqueId);
            m.parameters.Add(code);
            m.parameters.Add(Comet.Runtime.CometRuntime.GetEncodedIpAddress());
            m.parameters.Add((int)request.Mode);
            m.serverId = request.RelayNode;
            m.task = (int)Tasks.SendMessageOrigin;
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Send a request from client to server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RedirectToHandler(ref Requests.AsyncPokeRequest request, ref string code)
        {
            // Code containing the client id followed by _c is logged and acknowledged the same
            // way, and the request is still forwarded.
            if (code.IndexOf(request.GetClientId() + "_c") >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogging.CacheLogger.AppendLog(request.GetClientId(), request.UniqueId, "Detected a client request/response from the client script.  Possibly a request replay attack.  Type: SendToCometHandler(); ");
                }
                Scripting.ClientScriptSender.WriteToClient(request.GetClientId(), request.UniqueId, "Ack", ref request);
            }
            HttpContext context = request.Context;
            Workers.PollingWorker.Log("SendToCometHandler() Request: " + request.GetClientId() + " | code: " + code);
            StringBuilder sb = new StringBuilder();
            // The query string is built on the incoming request's file path.
            sb.Append(context.Request.FilePath);
            // The choice of separator depends on whether the configured handler target already
            // contains a query, not on the file path appended above.
            if (!CometSettings.HandlerTarget.Contains("?"))
            {
                sb.Append("?");
            }
            else
            {
                sb.Append("&");
            }
            sb.Append(code);
            sb.Append("&_request_id=" + request.GetClientId());
            if (request.IsDesktop)
            {
                sb.Append("&_pi_sync=1");
            }
            // CSRF values are forwarded only when csrfmiddlewaretoken is present; a null _csrf is
            // concatenated as an empty string.
            if (request.GetParam("csrfmiddlewaretoken") != null)
            {
                sb.Append("&_csrf=" + request.GetParam("_csrf") + "&csrfmiddlewaretoken=" + request.GetParam("csrfmiddlewaretoken"));
            }
            sb.Append("&_timestamp=" + request.UniqueId + "&_tag=" + request.TargetNode);

            try
            {
                // The handler is called synchronously and its response body is discarded. Any
                // failure is swallowed, so the marker below is written either way.
                using (WebClient wc = new WebClient())
                {
                    // The digit-encoded target node sits between the Comet URL and the path with
                    // its query.
                    wc.DownloadData(CometSettings.CometUrl + Comet.Runtime.CometRuntime.EncodeToDigits(ref request.TargetNode) + sb.ToString());
                }
            }
            catch
            {
            }

            // Writes an HTML comment marker to the current response before the request is
            // completed.
            context.Response.Write("<!--finished-->");
            if (request.IsFromAsyncHandler)
            {
                request.SetAsCompleted();
            }
        }
    }
}
