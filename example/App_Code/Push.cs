using IxriLin.Comet;

// A server object a connected client may call to have the site push a script to a client.
public class Pusher
{
    public void ToClient(string clientId, string script) { CometWorker.SendToClient(clientId, script); }
}
