using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Web;
using ClientConnection;
using Caching.Engine;
using IxriLin.Cube;
using Licensing2;
using Runtime;
using Scripting;

namespace IxriLin.Comet
{
    /// <summary>
    /// Server side entry points of a site: the callbacks it hands in, pushing scripts to clients
    /// and groups, and the log.
    /// </summary>
    public static class CometWorker
    {
        /// <summary>
        /// The backing delegates are invoked directly by the runtime; they are null while no
        /// handlers are attached.
        /// </summary>
        internal static DefineClassObjects nd;
        internal static DefineClassObjects ne;
        internal static ClientJoinDelegate nf;
        internal static FirstJointObjects ng;
        internal static ClientDisconnectedDelegate nh;
        internal static ClientCreatedDelegate ni;
        internal static DecisionDelegate nj;

        /// <summary>
        /// A new client connects: the handler fills the server objects the client may call.
        /// </summary>
        public static event DefineClassObjects OnClientConnected { add { nd += value; } remove { nd -= value; } }

        /// <summary>
        /// The same as OnClientConnected for VisualJS calls when legacy routing is on.
        /// </summary>
        public static event DefineClassObjects OnVisualJSClientConnected { add { ne += value; } remove { ne -= value; } }

        /// <summary>
        /// A client joins an existing joint: the handler adds objects of its own to the shared ones.
        /// </summary>
        public static event ClientJoinDelegate OnClientJoined { add { nf += value; } remove { nf -= value; } }

        /// <summary>
        /// The first client of a joint connects: the handler fills the objects the joint shares.
        /// </summary>
        public static event FirstJointObjects OnFirstJoint { add { ng += value; } remove { ng -= value; } }

        public static event ClientDisconnectedDelegate OnClientDisconnected { add { nh += value; } remove { nh -= value; } }

        public static event ClientCreatedDelegate OnClientCreated { add { ni += value; } remove { ni -= value; } }

        /// <summary>
        /// Decides whether a returning session is handed its earlier client (ReConnectToSameInstanceTimeout).
        /// </summary>
        public static event DecisionDelegate OnReconnectDecision { add { nj += value; } remove { nj -= value; } }

        /// <summary>
        /// A client posts a file: the handler receives it and may save it.
        /// </summary>
        public static event OnFileUploadRequest OnFileUpload { add { global::Comet.Runtime.CometRuntime.FileUploadHandler += value; } remove { global::Comet.Runtime.CometRuntime.FileUploadHandler -= value; } }

        /// <summary>
        /// The first IPv4 address of this host; it identifies the node to the Cube relay.
        /// </summary>
        internal static string IPAddress => Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";

        /// <summary>
        /// Number of connected clients.
        /// </summary>
        internal static long ActiveClientCount => ClientScriptSender.GetPendingWriteCount();

        /// <summary>
        /// Writes to the library's log file; nothing is written while no log folder is configured.
        /// </summary>
        public static void AddLog(string message)
        {
            CacheManager.WriteLog(message);
        }

        /// <summary>
        /// Physical folder of the web application, ending in a separator.
        /// </summary>
        internal static string GetApplicationPath()
        {
            return HttpRuntime.AppDomainAppPath;
        }

        /// <summary>
        /// Pushes a script to a client of this node; it is buffered until the client listens.
        /// </summary>
        public static void SendToClient(string clientId, string script)
        {
            ClientScriptSender.SendThrottledScript(ref clientId, ref script);
        }

        /// <summary>
        /// Pushes a script to every client of this node and, through the Cube relay, of the others.
        /// </summary>
        public static void SendToAll(string script)
        {
            ClientScriptSender.BroadcastScript(ref script);
        }

        /// <summary>
        /// Serves a resource stored through ResourceManager (see ResourceManager.GetResourceURL).
        /// </summary>
        internal static void nl(ref HttpContext context)
        {
            string name = context.Request[NativeHelper.DecryptString(20006)];
            ResourceType type = (ResourceType)Enum.Parse(typeof(ResourceType), context.Request["ResourceType"]);
            string encoding = context.Request.Headers["Accept-Encoding"] ?? string.Empty;
            ResourceManager.Compress compress = encoding.Contains("gzip") ? ResourceManager.Compress.Gzip : encoding.Contains("deflate") ? ResourceManager.Compress.Deflate : ResourceManager.Compress.None;
            byte[] bytes;
            string mime;
            bool found;
            if (type == ResourceType.Image)
                found = ResourceManager.TakeImageOnce(name, out bytes, out mime);
            else if (type == ResourceType.Video)
                found = ResourceManager.TakeVideoOnce(name, out bytes, out mime);
            else
                found = ResourceManager.TryGetCompressed(name, out bytes, out mime, compress);
            if (!found || bytes == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            if (type == ResourceType.Text)
            {
                if (compress != ResourceManager.Compress.None)
                    context.Response.AppendHeader("Content-Encoding", compress.ToString().ToLower());
                context.Response.Charset = CometSettings.ResourceOutputCharset;
            }
            // ResourceManager stores either a MIME type or the file extension.
            context.Response.ContentType = (mime ?? string.Empty).Contains("/") ? mime : MimeMapping.GetMimeMapping("." + mime);
            context.Response.BinaryWrite(bytes);
        }

        /// <summary>
        /// Groups are the joints: clients that connected under one joint id share its server
        /// objects (ServerState.StringListsByName).
        /// </summary>
        public static class Groups
        {
            /// <summary>
            /// Pushes a script to every client of the group on this node; with forward set, the
            /// Cube relay passes it on to the other nodes.
            /// </summary>
            public static void Send(string group, string message, bool forward)
            {
                List<string> members = null;
                lock (ServerState.StringListsByName)
                {
                    if (ServerState.StringListsByName.TryGetValue(group, out members))
                        members = new List<string>(members);
                }
                if (members != null)
                    ClientScriptSender.SendScriptList(ref members, message);
                if (!forward)
                    return;
                Message m = new Message();
                m.task = (int)Tasks.SendToGroup;
                m.reason = (int)Reasons.Task;
                m.parameters.Add(group);
                m.parameters.Add(message);
                ConnectionManager.Enqueue(ref m);
            }

            /// <summary>
            /// Takes a client out of its joint; the joint's resources are freed with its last client.
            /// </summary>
            internal static void UnpinClient(string clientId)
            {
                ClientScriptSender.RemoveClientFromGroup(clientId, Cache.SharedCache.GetValue(clientId));
            }
        }
    }
}
