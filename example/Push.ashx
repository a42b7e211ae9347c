<%@ WebHandler Language="C#" Class="Push" %>
using System.Web;
using IxriLin.Comet;

// The site pushes a script: ?script=s to every client (CometWorker.SendToAll), with &group=g to a
// group (CometWorker.Groups.Send, forwarded), with &client=id to one client (CometWorker.SendToClient).
public class Push : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        string script = context.Request["script"], group = context.Request["group"], client = context.Request["client"];
        if (group != null)
            CometWorker.Groups.Send(group, script, true);
        else if (client != null)
            CometWorker.SendToClient(client, script);
        else
            CometWorker.SendToAll(script);
        context.Response.Write("pushed");
    }
}
