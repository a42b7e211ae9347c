/*
 * Declares a delegate type for callbacks that receive a call context.
 */
namespace Callbacks {

	internal delegate void ContextAction(Sockets.CallContext context);
}
