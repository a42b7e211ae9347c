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
        internal static bool ValidateClient(ref aa.AsyncPokeRequest request, string code)
        {
            if (!request.re.Response.IsClientConnected)
            {
                if (request.rs)
                {
                    request.ru = Comet.Runtime.CometRuntime.ResponseMode.Cached;
                }
                else
                {
                    request.ru = Comet.Runtime.CometRuntime.ResponseMode.Data;
                }
                Workers.PollingWorker.Log("CheckClient() Client-disconnected: " + request.sg());
                return false;
            }
            if (code.Length == 0)
            {
                return true;
            }
            bool hasItems = code.Contains("{items");
            string script = "";
            if (code.Length > 1)
            {
                script = ac.ScriptBuilder.sy(request.rz, code.Replace("{items: ", ""), false);
            }
            if (hasItems)
            {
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
        internal static void RegisterPendingClient(ref aa.AsyncPokeRequest request)
        {
            Workers.PollingWorker.Log("SendSyncRequest() InternalRequest: " + request.sg());
            if (CometSettings.CubeHost != null)
            {
                Message m = new Message();
                m.task = 4;
                m.serverId = request.rw;
                m.parameters.Add(request.sg());
                m.parameters.Add(request.ra);
                m.parameters.Add(request.rz);
                request.rs = Comet.Runtime.CometRuntime.ResolveChunkedMode(ref request);
                m.parameters.Add(request.rs);
                m.parameters.Add(request.rv);
                m.parameters.Add(Comet.Runtime.CometRuntime.GetEncodedIpAddress());
                m.parameters.Add(request.sd("_pi_fname"));
                ClientConnection.ConnectionManager.Enqueue(ref m);
                lock (Runtime.ServerState.PendingEntries[request.rq])
                {
                    Runtime.ServerState.PendingEntries[request.rq][request.sg() + request.rz] = new Runtime.ServerState.PendingEntry("", Comet.Runtime.CometRuntime.ResponseMode.Waiting);
                }
                lock (Runtime.ServerState.OriginListeners[request.rq])
                {
                    if (!Runtime.ServerState.OriginListeners[request.rq].ContainsKey(request.sg()))
                    {
                        Runtime.ServerState.OriginListeners[request.rq].Add(request.sg(), new List<aa.AsyncPokeRequest>());
                    }
                    Runtime.ServerState.OriginListeners[request.rq][request.sg()].Add(request);
                }
            }
            else
            {
                Scripting.ClientScriptSender.TrySendScript("\"_pi_allv\"", null, ref request);
                if (request.rr)
                {
                    request.sl();
                }
            }
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SendCubeMessage(string serverId, string fileName, string userTag)
        {
            Workers.PollingWorker.Log("InternalCubeStart() fileName: " + fileName + " | remoteClient: " + userTag);
            Message m = new Message();
            m.task = 6;
            m.parameters.Add(fileName);
            m.parameters.Add(userTag);
            m.serverId = serverId;
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Send a request from server to client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void NotifyCubeOfUpdate(ref aa.AsyncPokeRequest request, string code)
        {
            if (code.IndexOf(request.sg() + "_s") >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogging.CacheLogger.AppendLog(request.sg(), request.rz, "Detected a server request/response from a client script.  Possibly a server-side memory attack.  Type: SendInternalRequest(); ");
                }
                Scripting.ClientScriptSender.WriteToClient(request.sg(), request.rz, "Ack", ref request);
            }
            request.rs = Comet.Runtime.CometRuntime.ResolveChunkedMode(ref request);
            Workers.PollingWorker.Log("SendInternalRequest() Request: " + request.sg() + " | code: " + code);
            Message m = new Message();
            m.task = 1;
            m.serverId = request.rw;
            m.parameters.Add(request.sg());
            m.parameters.Add(request.rz);
            m.parameters.Add(code);
            m.parameters.Add(request.rv);
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Transmit the request to the processor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SendClientStatus(ref aa.AsyncPokeRequest request, string code)
        {
            Workers.PollingWorker.Log("WebRequest() " + request.sg() + " | code: " + code);
            Message m = new Message();
            m.parameters.Add(request.rq);
            m.parameters.Add(request.sg());
            m.parameters.Add(request.rz);
            m.parameters.Add(code);
            m.parameters.Add(Comet.Runtime.CometRuntime.GetEncodedIpAddress());
            m.parameters.Add((int)request.ru);
            m.serverId = request.rx;
            m.task = 5;
            ClientConnection.ConnectionManager.Enqueue(ref m);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Send a request from client to server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RedirectToHandler(ref aa.AsyncPokeRequest request, ref string code)
        {
            if (code.IndexOf(request.sg() + "_c") >= 0)
            {
                if (CometSettings.LogClientScripts)
                {
                    CacheLogging.CacheLogger.AppendLog(request.sg(), request.rz, "Detected a client request/response from the client script.  Possibly a request replay attack.  Type: SendToCometHandler(); ");
                }
                Scripting.ClientScriptSender.WriteToClient(request.sg(), request.rz, "Ack", ref request);
            }
            HttpContext context = request.re;
            Workers.PollingWorker.Log("SendToCometHandler() Request: " + request.sg() + " | code: " + code);
            StringBuilder sb = new StringBuilder();
            sb.Append(context.Request.FilePath);
            if (!CometSettings.HandlerTarget.Contains("?"))
            {
                sb.Append("?");
            }
            else
            {
                sb.Append("&");
            }
            sb.Append(code);
            sb.Append("&_request_id=" + request.sg());
            if (request.ra)
            {
                sb.Append("&_pi_sync=1");
            }
            if (request.sd("csrfmiddlewaretoken") != null)
            {
                sb.Append("&_csrf=" + request.sd("_csrf") + "&csrfmiddlewaretoken=" + request.sd("csrfmiddlewaretoken"));
            }
            sb.Append("&_timestamp=" + request.rz + "&_tag=" + request.rw);

            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadData(CometSettings.CometUrl + Comet.Runtime.CometRuntime.EncodeToDigits(ref request.rw) + sb.ToString());
                }
            }
            catch
            {
            }

            context.Response.Write("<!--finished-->");
            if (request.rr)
            {
                request.sl();
            }
        }
    }
}
