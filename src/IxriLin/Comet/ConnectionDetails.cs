/*
 * Holds the details of one client connection: ids, request path, URLs, user agent, host data and
 * flags. They are exposed through read-only properties over internal fields that code in the same
 * assembly fills in. The class is serializable, and the HTTP context is left out of serialization.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;

namespace IxriLin.Comet
{
    [Serializable]
    public class ConnectionDetails
    {
        internal string clientId;
        [NonSerialized]
        internal HttpContext context;

        internal string sessionId;
        /// <summary>
        /// Public and mutable, unlike the other values, which callers can only read.
        /// </summary>
        public Dictionary<string, string> RequestParams;

        internal string requestPath;
        internal Uri url;
        internal Uri urlReferrer;
        internal string userAgent;
        internal string userHostAddress;
        internal string userHostName;
        internal bool isSecureConnection;
        internal bool isDesktopClient = false;
        internal bool isAuthenticated = false;
        /// <summary>
        /// isVisualJSCall, reConnected and UserLanguages have no property in this class.
        /// </summary>
        internal bool isVisualJSCall = false;
        internal string[] UserLanguages;
        internal bool reConnected = false;

        /// <summary>
        /// String fields start empty and RequestParams starts as an empty dictionary, so a new
        /// object returns no null from those getters; url, urlReferrer and UserLanguages stay null
        /// until set.
        /// </summary>
        public ConnectionDetails()
        {
            this.clientId = "";
            this.sessionId = "";

            this.RequestParams = new Dictionary<string, string>();
            this.requestPath = "";
            this.userAgent = "";
            this.userHostAddress = "";
            this.userHostName = "";
            this.isSecureConnection = false;
        }

        public string ClientId
        {
            get { return this.clientId; }
        }

        /// <summary>
        /// HttpContext is not serializable, so it is left out when the object is serialized and is
        /// null in a deserialized copy.
        /// </summary>
        public HttpContext Context
        {
            get { return this.context; }
        }

        public string SessionId
        {
            get { return this.sessionId; }
        }

        public string RequestPath
        {
            get { return this.requestPath; }
        }

        public Uri Url
        {
            get { return this.url; }
        }
        public Uri UrlReferrer
        {
            get { return this.urlReferrer; }
        }

        public string UserAgent
        {
            get { return this.userAgent; }
        }

        public string UserHostAddress
        {
            get { return this.userHostAddress; }
        }

        public string UserHostName
        {
            get { return this.userHostName; }
        }

        public bool IsSecureConnection
        {
            get { return this.isSecureConnection; }
        }

        public bool IsDesktopClient
        {
            get { return this.isDesktopClient; }
        }

        public bool IsAuthenticated
        {
            get { return this.isAuthenticated; }
        }

    }
}
