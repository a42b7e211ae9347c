/*
 * Runs the client side of a WebSocket link over TCP. Connect starts an asynchronous connect and
 * then blocks, polling, until the handshake is accepted, Disconnect runs or ConnectTimeout passes.
 * OnConnectCompleted wires the callbacks into a new connection and loops, issuing receives guarded
 * by sendLock and sending a handshake while unauthenticated. OnReceive passes each chunk to
 * ProcessReceived, which checks the handshake response or reads frames, and then releases the lock
 * for the next receive.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using Sockets;
using Framing;

namespace Networking
{
	partial class ServerConnection
	{
		internal enum ConnectionState { Initializing, Connecting, Connected }

		private TcpClient client;
		private bool connecting;
		private Models.WebSocketConnection connection;
		private WebSockets.HandshakeRequest handshake;

		internal TimeSpan ConnectTimeout = new TimeSpan(0, 0, 0, 10);
		internal bool IsAuthenticated;
		internal ConnectionState State = ConnectionState.Initializing;
		/// <summary>
		/// OpenHandler, CloseHandler and MessageHandler are handed to the socket state in
		/// OnConnectCompleted, so replacements must be assigned before Connect; all five do nothing
		/// by default.
		/// </summary>
		internal Callbacks.ContextAction OpenHandler = new Callbacks.ContextAction(OnOpen);
		internal Callbacks.ContextAction CloseHandler = new Callbacks.ContextAction(OnClose);
		internal Callbacks.ContextAction MessageHandler = new Callbacks.ContextAction(OnMessage);
		internal Callbacks.ContextAction ErrorHandler = new Callbacks.ContextAction(OnError);
		internal Callbacks.ContextAction PingHandler = new Callbacks.ContextAction(OnPing);
		internal string Origin;
		private readonly int port;
		private readonly string host;

		internal string PendingData = "";
		internal bool IsClosed;

		internal bool IsConnected()
		{
			return client != null && client.Connected;
		}

		internal ServerConnection(string host, int port, string origin)
		{
			Bootstrap.InliningGuard.Prime();
			this.host = host;
			this.port = port;
			Origin = origin;
		}

		internal void Connect()
		{
			// A call while a client exists does nothing; Disconnect clears client so that the
			// connection can be made again.
			if (client != null)
				return;
			try
			{
				this.State = ConnectionState.Connecting;
				client = new TcpClient();
				connecting = true;
				client.BeginConnect(host, port, this.OnConnectCompleted, null);
				TimeSpan waited = new TimeSpan(), step;
				// connecting is cleared only by an accepted handshake response or by Disconnect,
				// so with the default 10 seconds this waits up to about 100 steps of 100 ms even
				// after the TCP connect has finished.
				while (connecting && waited < ConnectTimeout)
				{
					step = new TimeSpan(0, 0, 0, 0, 100);
					waited = waited.Add(step);
					System.Threading.Thread.Sleep(step.Milliseconds);
				}
			}
			catch (Exception)
			{
				Disconnect();
			}
		}

		protected void OnConnectCompleted(IAsyncResult result)
		{
			try
			{
				client.EndConnect(result);
			}
			catch (Exception)
			{
				Disconnect();
			}
			if (client == null)
				return;
			using (connection = new Models.WebSocketConnection(null, client))
			{
				connection.SocketState.Frame = new WebSocketProtocol();
				connection.SocketState.SetOpenedHandler(OpenHandler);
				connection.SocketState.SetClosedHandler(CloseHandler);
				connection.SocketState.SetReceivedHandler(MessageHandler);
				connection.SocketState.RaiseConnected();
				while (connection.tcpClient.Connected)
				{
					// Waits for OnReceive to release the lock after handling the previous chunk
					// before the next receive is issued.
					connection.sendLock.WaitOne();
					try
					{
						// OnReceive marks the connection inactive when the peer has closed it or sent what
						// cannot be read; the loop then ends.
						if (connection.isActive && connection.tcpClient.Client != null)
							connection.tcpClient.Client.BeginReceive(connection.receiveBuffer, 0, connection.receiveBuffer.Length, SocketFlags.None,
								OnReceive, connection);
						else break;
					}
					catch (Exception)
					{
						break;
					}
					// Until a response is accepted, each pass sends a new handshake with a fresh
					// key and replaces handshake, so the response is checked against the most
					// recent key.
					if (!IsAuthenticated)
						SendHandshake();
				}
			}
			// State becomes Connected only after an accepted handshake, so a link that never
			// authenticated is not disconnected here.
			if (State == ConnectionState.Connected)
				Disconnect();
		}

		private void SendHandshake()
		{
			handshake = new WebSockets.HandshakeRequest();
			handshake.SetVersion(Licensing2.NativeHelper.DecryptString(0));
			handshake.Protocol = host;
			handshake.Host = host;
			handshake.Origin = CreateKey();
			handshake.Path = Origin;
			client.Client.Send(System.Text.Encoding.UTF8.GetBytes(handshake.ToString()));
		}

		private void ProcessHandshakeResponse(Models.WebSocketConnection received)
		{
			string text = received.SocketState.Frame.ToString();
			WebSocketHandshake.HttpRequest2 request = new WebSocketHandshake.HttpRequest2(text);
			HandshakeResponses.HandshakeResponse response = new HandshakeResponses.HandshakeResponse(request);
			// The accept key derived from the key sent in handshake.Origin must match the
			// server's; on a mismatch the response is ignored and the connection stays
			// unauthenticated, while clearing connecting below ends the wait in Connect.
			if (HandshakeHandling.HandshakeHandler.ComputeAcceptKey(handshake.Origin) != response.GetAcceptKey())
				return;
			State = ConnectionState.Connected;
			IsAuthenticated = true;
			connecting = false;
			received.SocketState.RaiseOpened();
		}

		private void ProcessReceived(Models.WebSocketConnection received)
		{
			// Only the bytes actually received are copied, so stale buffer contents are not
			// parsed as part of the handshake or of a frame.
			byte[] data = new byte[received.pendingCount];
			Array.Copy(received.receiveBuffer, 0, data, 0, received.pendingCount);
			if (!IsAuthenticated)
			{
				received.SocketState.Frame.ReadFrame(data, false);
				ProcessHandshakeResponse(received);
				received.SocketState.Frame.Reset();
			}
			else
			{
				received.SocketState.Frame.ReadFrame(data, true);
				if (received.SocketState.Frame.GetState() == Heartbeat.ConnectionState.Text)
				{
					received.SocketState.RaiseReceived();
					received.SocketState.Frame.Reset();
				}
			}
		}

		private void OnReceive(IAsyncResult result)
		{
			Models.WebSocketConnection state = (Models.WebSocketConnection)result.AsyncState;
			state.ResetPending();
			try
			{
				state.pendingCount = state.tcpClient.Client.EndReceive(result);
			}
			catch (Exception)
			{
				// A failed receive is treated like a closed peer: a count of zero marks the
				// connection inactive below.
				state.pendingCount = 0;
			}
			if (state.pendingCount > 0)
			{
				try
				{
					ProcessReceived(state);
				}
				catch
				{
					// A frame or response that cannot be read ends the link, which reports its close.
					state.MarkInactive();
				}
			}
			else
			{
				state.MarkInactive();
			}
			try
			{
				// Releasing the lock lets the loop in OnConnectCompleted issue the next receive;
				// an exception from Release is ignored.
				state.sendLock.Release();
			}
			catch
			{
			}
		}

		private static string CreateKey()
		{
			byte[] key = new byte[16];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
				random.GetBytes(key);
			// 16 random bytes always encode to a 24-character Base64 string ending in two padding
			// characters.
			return Convert.ToBase64String(key);
		}

		internal void Disconnect()
		{
			// Clearing connecting also ends a wait still running in Connect; repeated calls only
			// set these two flags.
			IsClosed = true;
			connecting = false;
			if (client == null)
				return;
			client.Close();
			client = null;
			State = ConnectionState.Initializing;
		}

		internal void Send(string message)
		{
			connection.SocketState.Write(message, false, false);
		}

		private static void OnOpen(CallContext context)
		{
		}

		private static void OnClose(CallContext context)
		{
		}

		private static void OnMessage(CallContext context)
		{
		}

		private static void OnPing(CallContext context)
		{
		}

		private static void OnError(CallContext context)
		{
		}
	}
}
