using Handlers;
using Framing;

namespace WebSockets
{
    sealed internal class WebSocketHandler : FramedProtocolHandler
    {
        static WebSocketHandler instance;

        /// <summary>
        /// The chain continues with a handler of the same name in the global namespace.
        /// </summary>
        private WebSocketHandler()
        {
            this.NextHandler = new global::WebSocket.WebSocketHandler();
        }

        internal static WebSocketHandler GetInstance()
        {
            // As in ProtocolHandler, the null check is repeated inside the lock, so a race
            // creates one instance.
            if (instance == null)
            {
                lock (ProtocolHandler.InstanceLock)
                {
                    if (instance == null)
                        instance = new WebSocketHandler();
                }
            }
            return instance;
        }
    }
}
