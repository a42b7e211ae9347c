using System;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Comet.Runtime;
using Hashing;

namespace aa
{
    /// <summary>
    /// One client request (an HTTP request, a socket poll or a request relayed by another node)
    /// and the IAsyncResult handed back to ASP.NET for it.
    /// </summary>
    internal class AsyncPokeRequest : IAsyncResult
    {
        /// <summary>The HTTP context; null for socket and relayed requests.</summary>
        internal HttpContext re;
        internal HttpSessionState rf;
        /// <summary>Session id; null until known.</summary>
        internal string rv;
        /// <summary>The page's unique id (the handler name on a socket).</summary>
        internal string rz;
        /// <summary>The node the client came through, when it is another one.</summary>
        internal string rw;
        /// <summary>UniqueName of the configured event handler; empty when there is none.</summary>
        internal string qz = "";
        /// <summary>Serialized arguments of a connection request.</summary>
        internal string rb;
        /// <summary>Messages to dispatch; empty for a connection request.</summary>
        internal string rc = string.Empty;
        /// <summary>The request URL.</summary>
        internal string rd;
        /// <summary>The node that relayed a listener; null for local requests.</summary>
        internal string rx;
        internal string sa;
        /// <summary>Desktop client.</summary>
        internal bool ra;
        /// <summary>Socket request (rg).</summary>
        internal bool rh;
        internal bool rl;
        /// <summary>Came through the async handler, so it must be completed.</summary>
        internal bool rr;
        /// <summary>Chunked mode.</summary>
        internal bool rs;
        /// <summary>Its messages have been dispatched.</summary>
        internal bool sb;
        internal ad.CallContext rg;
        /// <summary>Shard of the client id; -1 while there is no client id.</summary>
        internal int rq = -1;
        internal CometRuntime.ResponseMode ru = CometRuntime.ResponseMode.Waiting;
        /// <summary>Scripts kept for the client until it can take them.</summary>
        internal StringBuilder ry = new StringBuilder();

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
            re = context;
            callback = cb;
            state = extraData;
        }

        internal AsyncPokeRequest(ad.CallContext context, AsyncCallback cb, object extraData)
        {
            rg = context;
            callback = cb;
            state = extraData;
        }

        /// <summary>Reads a request parameter from the query string or the form.</summary>
        internal string sd(string name)
        {
            if (re != null)
                return re.Request.QueryString[name] ?? re.Request.Form[name];
            int q = rd == null ? -1 : rd.IndexOf('?');
            return q < 0 ? null : HttpUtility.ParseQueryString(rd.Substring(q + 1))[name];
        }

        /// <summary>Sets the messages to dispatch.</summary>
        internal void se(ref string messages)
        {
            rc = messages;
        }

        /// <summary>Sets the client id and its shard.</summary>
        internal void sf(string clientId)
        {
            id = clientId;
            rq = KeyHashing.GetBucketIndex(clientId);
        }

        /// <summary>The client id.</summary>
        internal string sg()
        {
            return id;
        }

        /// <summary>Listener that has waited ListenerTimeout: it is answered and closed now.</summary>
        internal bool sh()
        {
            return listening && (DateTime.Now - started).TotalMilliseconds >= IxriLin.Comet.CometSettings.ListenerTimeout;
        }

        internal void si(bool value)
        {
            listening = value;
        }

        /// <summary>Listener: what it cannot take now is kept for its next poll.</summary>
        internal bool sj()
        {
            return listening;
        }

        /// <summary>Waits until the request is completed.</summary>
        internal void sk()
        {
            AsyncWaitHandle.WaitOne();
        }

        /// <summary>Completes the request; the callback runs once.</summary>
        internal void sl()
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
