using System;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Comet.Runtime;
using Hashing;

namespace Requests
{
    /// <summary>
    /// One client request (an HTTP request, a socket poll or a request relayed by another node)
    /// and the IAsyncResult handed back to ASP.NET for it.
    /// </summary>
    internal class AsyncPokeRequest : IAsyncResult
    {
        /// <summary>The HTTP context; null for socket and relayed requests.</summary>
        internal HttpContext Context;
        internal HttpSessionState Session;
        /// <summary>Session id; null until known.</summary>
        internal string SessionId;
        /// <summary>The page's unique id (the handler name on a socket).</summary>
        internal string UniqueId;
        /// <summary>The node the client came through, when it is another one.</summary>
        internal string TargetNode;
        /// <summary>UniqueName of the configured event handler; empty when there is none.</summary>
        internal string EventHandlerName = "";
        /// <summary>Serialized arguments of a connection request.</summary>
        internal string SerializedArguments;
        /// <summary>Messages to dispatch; empty for a connection request.</summary>
        internal string Messages = string.Empty;
        /// <summary>The request URL.</summary>
        internal string Url;
        /// <summary>The node that relayed a listener; null for local requests.</summary>
        internal string RelayNode;
        internal string PiFName;
        /// <summary>Desktop client.</summary>
        internal bool IsDesktop;
        /// <summary>Socket request (SocketContext).</summary>
        internal bool IsSocketRequest;
        internal bool Queued;
        /// <summary>Came through the async handler, so it must be completed.</summary>
        internal bool IsFromAsyncHandler;
        /// <summary>Chunked mode.</summary>
        internal bool IsChunked;
        /// <summary>Its messages have been dispatched.</summary>
        internal bool Dispatched;
        internal Sockets.CallContext SocketContext;
        /// <summary>Shard of the client id; -1 while there is no client id.</summary>
        internal int PoolIndex = -1;
        internal CometRuntime.ResponseMode Mode = CometRuntime.ResponseMode.Waiting;
        /// <summary>Scripts kept for the client until it can take them.</summary>
        internal StringBuilder PendingScripts = new StringBuilder();

        private string id = string.Empty;
        private bool listening;
        private readonly AsyncCallback callback;
        private readonly object state;
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        private readonly DateTime started = DateTime.Now;
        private bool completed;
        private bool completedSynchronously;
        private ManualResetEvent handle;

        internal AsyncPokeRequest()
        {
        }

        internal AsyncPokeRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            Context = context;
            callback = cb;
            state = extraData;
        }

        internal AsyncPokeRequest(Sockets.CallContext context, AsyncCallback cb, object extraData)
        {
            SocketContext = context;
            callback = cb;
            state = extraData;
        }

        /// <summary>Reads a request parameter from the query string or the form.</summary>
        internal string GetParam(string name)
        {
            if (Context != null)
                return Context.Request.QueryString[name] ?? Context.Request.Form[name];
            int queryStart = Url == null ? -1 : Url.IndexOf('?');
            return queryStart < 0 ? null : HttpUtility.ParseQueryString(Url.Substring(queryStart + 1))[name];
        }

        /// <summary>Sets the messages to dispatch.</summary>
        internal void SetMessages(ref string messages)
        {
            Messages = messages;
        }

        /// <summary>Sets the client id and its shard.</summary>
        internal void SetClientId(string clientId)
        {
            id = clientId;
            PoolIndex = KeyHashing.GetBucketIndex(clientId);
        }

        /// <summary>The client id.</summary>
        internal string GetClientId()
        {
            return id;
        }

        /// <summary>Listener that has waited ListenerTimeout: it is answered and closed now.</summary>
        internal bool HasListenerTimedOut()
        {
            return listening && (DateTime.Now - started).TotalMilliseconds >= IxriLin.Comet.CometSettings.ListenerTimeout;
        }

        internal void SetListening(bool value)
        {
            listening = value;
        }

        /// <summary>Listener: what it cannot take now is kept for its next poll.</summary>
        internal bool IsListening()
        {
            return listening;
        }

        /// <summary>Waits until the request is completed.</summary>
        internal void WaitForCompletion()
        {
            AsyncWaitHandle.WaitOne();
        }

        /// <summary>Completes the request; the callback runs once.</summary>
        internal void SetAsCompleted()
        {
            lock (this)
            {
                if (completed)
                    return;
                completed = true;
                completedSynchronously = Thread.CurrentThread.ManagedThreadId == thread;
                if (handle != null)
                    handle.Set();
            }
            if (callback != null)
                callback(this);
        }

        public bool IsCompleted
        {
            get { return completed; }
        }

        public object AsyncState
        {
            get { return state; }
        }

        public bool CompletedSynchronously
        {
            get { return completedSynchronously; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (this)
                {
                    if (handle == null)
                        handle = new ManualResetEvent(completed);
                    return handle;
                }
            }
        }
    }
}
