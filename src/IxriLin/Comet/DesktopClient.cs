using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Networking;

namespace IxriLin.Comet
{
    /// <summary>
    /// Socket client of a node towards the Cube relay. A call travels as the [Serializable]
    /// XMLTransfer (a method name and its arguments) in BinaryFormatter bytes, base64 in a text
    /// frame; a received call runs the MessageHandler method it names.
    /// </summary>
    public class DesktopClient
    {
        private readonly Messaging.MessageHandler handler;
        private readonly Uri url;
        private IPAddress socketAddress;
        private int socketPort;
        private ServerConnection connection;

        internal event OnConnection OnClientConnected;
        internal event OnConnection OnClientDisconnected;
        internal event OnError OnErrorReceived;

        /// <param name="url">ws://host:port/path?query of the relay.</param>
        /// <param name="origin">Not sent: ServerConnection carries no origin of its own.</param>
        internal DesktopClient(Messaging.MessageHandler handler, string url, string origin)
        {
            this.handler = handler;
            this.url = new Uri(url);
        }

        /// <summary>
        /// Connects the socket to this address and port instead of the url's host and port.
        /// </summary>
        internal void SocketConfig(IPAddress address, int port)
        {
            socketAddress = address;
            socketPort = port;
        }

        internal bool IsConnected
        {
            get { return connection != null && connection.State == ServerConnection.ConnectionState.Connected && connection.IsConnected(); }
        }

        /// <summary>
        /// Opens a new connection and waits for its handshake; true when it is up.
        /// </summary>
        internal bool Connect()
        {
            ServerConnection current = connection = new ServerConnection(socketAddress != null ? socketAddress.ToString() : url.Host, socketPort > 0 ? socketPort : url.Port, url.PathAndQuery);
            current.MessageHandler = OnMessage;
            // Only the link in use reports its closing; a failed attempt is dropped quietly.
            current.CloseHandler = context => { if (connection == current) OnClientDisconnected?.Invoke(this); };
            current.Connect();
            if (!IsConnected)
            {
                connection = null;
                current.Disconnect();
                return false;
            }
            OnClientConnected?.Invoke(this);
            return true;
        }

        internal void Close()
        {
            connection?.Disconnect();
        }

        /// <summary>
        /// Sends the call and its arguments; the frame goes out in the background.
        /// </summary>
        internal void SendAsync(string method, params object[] parameters)
        {
            connection.Send(Encode(new XMLTransfer { method_name = method, parameters = parameters }));
        }

        internal static string Encode(XMLTransfer call)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, call);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        internal static XMLTransfer Decode(string text)
        {
            return (XMLTransfer)new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(text)));
        }

        private void OnMessage(Sockets.CallContext context)
        {
            try
            {
                XMLTransfer call = Decode(context.Frame.ToString());
                typeof(Messaging.MessageHandler).GetMethod(call.method_name).Invoke(handler, call.parameters);
            }
            catch (Exception e)
            {
                OnErrorReceived?.Invoke(this, e.Message);
            }
        }
    }
}
