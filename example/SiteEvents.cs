using System.Collections.Generic;
using IxriLin.Comet;

// The handler that web.config's IxriLinTargets binds to ClientConnected and ClientCreated of the
// unique name "configured" (example/start.sh compiles it into bin/SiteEvents.dll): it hands the
// client itself as the server object "events", and logs each client it creates.
public class SiteEvents
{
    public void Connected(ConnectionDetails details, Dictionary<string, object> classList)
    {
        classList.Add("events", this);
    }

    public void Created(string clientId)
    {
        CometWorker.AddLog("configured created " + clientId);
    }

    public string Echo(string text) { return text; }
}
