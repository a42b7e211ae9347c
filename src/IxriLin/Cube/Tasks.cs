/*
 * Lists the task kinds and a single reason value, Task.
 */
namespace IxriLin.Cube {

	public enum Tasks { SendToAll, SendMessage, SendToGroup, Tick, Listener, SendMessageOrigin, SendToClient }

	public enum Reasons { Task }
}
