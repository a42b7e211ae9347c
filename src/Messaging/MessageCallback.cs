/*
 * Declares a delegate type for callbacks that take one string message.
 */
namespace Messaging {

	internal delegate void MessageCallback(string message);
}
