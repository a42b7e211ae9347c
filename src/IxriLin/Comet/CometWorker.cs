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
        internal static DefineClassObjects ClientConnectedHandler;
        internal static DefineClassObjects VisualJSClientConnectedHandler;
        internal static ClientJoinDelegate ClientJoinedHandler;
        internal static FirstJointObjects FirstJointHandler;
        internal static ClientDisconnectedDelegate ClientDisconnectedHandler;
        internal static ClientCreatedDelegate ClientCreatedHandler;
        internal static DecisionDelegate ReconnectDecisionHandler;

        /// <summary>
        /// A new client connects: the handler fills the server objects the client may call.
        /// </summary>
        public static event DefineClassObjects OnClientConnected { add { ClientConnectedHandler += value; } remove { ClientConnectedHandler -= value; } }

        /// <summary>
        /// The same as OnClientConnected for VisualJS calls when legacy routing is on.
        /// </summary>
        public static event DefineClassObjects OnVisualJSClientConnected { add { VisualJSClientConnectedHandler += value; } remove { VisualJSClientConnectedHandler -= value; } }

        /// <summary>
        /// A client joins an existing joint: the handler adds objects of its own to the shared ones.
        /// </summary>
        public static event ClientJoinDelegate OnClientJoined { add { ClientJoinedHandler += value; } remove { ClientJoinedHandler -= value; } }

        /// <summary>
        /// The first client of a joint connects: the handler fills the objects the joint shares.
        /// </summary>
        public static event FirstJointObjects OnFirstJoint { add { FirstJointHandler += value; } remove { FirstJointHandler -= value; } }

        public static event ClientDisconnectedDelegate OnClientDisconnected { add { ClientDisconnectedHandler += value; } remove { ClientDisconnectedHandler -= value; } }

        public static event ClientCreatedDelegate OnClientCreated { add { ClientCreatedHandler += value; } remove { ClientCreatedHandler -= value; } }

        /// <summary>
        /// Decides whether a returning session is handed its earlier client (ReConnectToSameInstanceTimeout).
        /// </summary>
        public static event DecisionDelegate OnReconnectDecision { add { ReconnectDecisionHandler += value; } remove { ReconnectDecisionHandler -= value; } }

        /// <summary>
        /// A client posts a file: the handler receives it and may save it.
        /// </summary>
        public static event OnFileUploadRequest OnFileUpload { add { global::Comet.Runtime.CometRuntime.FileUploadHandler += value; } remove { global::Comet.Runtime.CometRuntime.FileUploadHandler -= value; } }

        /// <summary>
        /// The node's address, which identifies it to the Cube relay: the configured SocketServerIP
        /// (so two nodes on one machine can be 127.0.0.1 and 127.0.0.2), else this host's first IPv4.
        /// </summary>
        internal static string IPAddress => (CometSettings.SocketServerIP != System.Net.IPAddress.None ? CometSettings.SocketServerIP : Array.Find(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork) ?? System.Net.IPAddress.Loopback).ToString();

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
        /// Pushes a script to a client; it is buffered until the client listens. With a Cube host
        /// the relay also carries it to the other nodes (Tasks.SendToClient), which drop ids they do not know.
        /// </summary>
        public static void SendToClient(string clientId, string script)
        {
            ClientScriptSender.SendThrottledScript(ref clientId, ref script);
            if (CometSettings.CubeHost != null)
                Server.ClientOperations.SendCubeMessage(global::Comet.Runtime.CometRuntime.GetEncodedIpAddress(), clientId, script);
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
        internal static void ServeResource(ref HttpContext context)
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
