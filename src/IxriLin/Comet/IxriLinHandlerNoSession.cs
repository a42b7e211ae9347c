/*
 * Same asynchronous comet entry point as IxriLinHandler, but it implements only IHttpAsyncHandler,
 * so no session state is requested and no session id is recorded. A request is either answered as
 * a handler page or given a unique id and passed to CometRuntime.HandleIncomingRequest.
 */
using System;
using System.Web;
using System.Runtime.CompilerServices;
using System.Threading;
using Requests;
using Comet.Runtime;

namespace IxriLin.Comet
{
    public class IxriLinHandlerNoSession : IHttpAsyncHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            AsyncPokeRequest result = new AsyncPokeRequest(context, cb, extraData);
            result.Url = context.Request.Url.OriginalString;
            result.IsFromAsyncHandler = true;
            // When the runtime serves the page itself, the request is completed synchronously and
            // skips id assignment.
            if (CometRuntime.TryServeHandlerPage(result))
            {
                result.SetAsCompleted();
                return result;
            }
            string strSay;
            strSay = result.GetParam(Strings.Say);
            // A say value that is present and not the welcome marker is reused as the client's
            // existing id.
            if (strSay != Strings.Welcome && strSay != null)
            {
                result.UniqueId = strSay;
            }
            else
            {
                // New clients draw from the same shared counter as the session handler, so ids
                // stay distinct across both handlers.
                long usrIndex = Interlocked.Increment(ref CometRuntime.UniqueIdCounter);
                result.UniqueId = usrIndex.ToString();
            }
            // process it
            CometRuntime.HandleIncomingRequest(ref result);
            // return result to finish process
            return result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndProcessRequest(IAsyncResult result)
        {
        }

        public bool IsReusable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return true; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessRequest(HttpContext context)
        {
            // Synchronous processing is rejected; ASP.NET must call BeginProcessRequest.
            throw new InvalidOperationException(Exceptions.BeginProcessRequestExpected);
        }

    }
}
