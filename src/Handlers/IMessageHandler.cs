/*
 * Declares the contract for handlers that act on one WebSocket connection.
 */
namespace Handlers {

	internal interface IMessageHandler {
		void Handle(Models.WebSocketConnection connection);
	}
}
