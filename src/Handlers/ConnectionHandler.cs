/*
 * Accepts or rejects an incoming WebSocket connection. Handle asks the subclass's ValidateRequest.
 * On success it copies the request's protocol onto the socket state, marks the connection open and
 * raises Opened; on failure the connection is marked inactive.
 */
namespace Handlers
{
	abstract class ConnectionHandler : Handlers.IMessageHandler
	{
		/// <summary>
		/// Shared by every handler instance; both start empty and are read by subclasses during
		/// validation.
		/// </summary>
		private static string expectedOrigin;
		private static string expectedKey;

		protected abstract bool ValidateRequest(Models.WebSocketConnection connection);

		internal static string GetExpectedOrigin()
		{
			return expectedOrigin;
		}

		internal static void SetExpectedOrigin(string value)
		{
			expectedOrigin = value;
		}

		internal static string GetExpectedKey()
		{
			return expectedKey;
		}

		internal static void SetExpectedKey(string value)
		{
			expectedKey = value;
		}

		public void Handle(Models.WebSocketConnection connection)
		{
			if (ValidateRequest(connection))
			{
				connection.SocketState.Protocol = connection.httpRequest.Protocol;
				connection.isOpen = true;
				connection.SocketState.RaiseOpened();
			}
			else
				connection.MarkInactive();
		}

		protected ConnectionHandler()
		{
			Bootstrap.InliningGuard.Prime();
		}

		static ConnectionHandler()
		{
			Bootstrap.InliningGuard.Prime();
			expectedOrigin = string.Empty;
			expectedKey = string.Empty;
		}
	}
}
