using System.Collections.Generic;
using IxriLin.Comet;

// The handler that web.config's IxriLinTargets binds to ClientConnected of the unique name
// "configured" (example/start.sh compiles it into bin/SiteEvents.dll): it hands the client
// itself as the server object "events".
public class SiteEvents
{
    public void Connected(ConnectionDetails details, Dictionary<string, object> classList)
    {
        classList.Add("events", this);
    }

    public string Echo(string text) { return text; }
}
