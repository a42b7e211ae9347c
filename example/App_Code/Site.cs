using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using IxriLin.Comet;
using IxriLin.Internal;

// The server object a connected client may call.
public class Calculator
{
    public string Echo(string text) { return text; }
    public int Add(int a, int b) { return a + b; }

    // Server pushes, asked for by a client: to one client, to a joint's clients, to every client.
    public void Push(string clientId, string script) { CometWorker.SendToClient(clientId, script); }
    public void PushJoint(string jointId, string script) { CometWorker.Groups.Send(jointId, script, false); }
    public void PushAll(string script) { CometWorker.SendToAll(script); }
}

// The site's part: hands the library its callbacks.
public class SiteApplication : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        CometWorker.OnClientConnected += Connected;
        CometWorker.OnFirstJoint += FirstJoint;
        CometWorker.OnClientJoined += Joined;
        CometWorker.OnClientCreated += Created;
        CometWorker.OnClientDisconnected += Disconnected;
        CometWorker.OnFileUpload += Uploaded;
        CometWorker.OnReconnectDecision += Reconnect;

        // Resources the library serves at ResourceManager.GetResourceURL(name, type).
        byte[] note = System.Text.Encoding.UTF8.GetBytes("IxriLin resource text");
        ResourceManager.AddResource(ref note, "note", ResourceType.Text, "text/plain", null);
        ResourceManager.AddResource(Path.Combine(HttpRuntime.AppDomainAppPath, "logo.png"), "logo", ResourceType.Image, null);
        byte[] once = System.Text.Encoding.UTF8.GetBytes("served once");
        ResourceManager.AddResource(ref once, "once", ResourceType.Text, "text/plain", null);
        ResourceManager.ResourceOneShot("once");

        // A licence key from web.config, handed to the library.
        string key = System.Configuration.ConfigurationManager.AppSettings["LicenseKey"];
        if (!string.IsNullOrEmpty(key))
        {
            CometSettings.LicenseKey = key;
        }
    }

    static void Connected(ConnectionDetails details, ref Dictionary<string, object> classList)
    {
        classList.Add("calc", new Calculator());
        // The site's own parameter "module": the client also gets the module "mod", a Calculator,
        // and the module's code follows its connect script.
        if (details.RequestParams.ContainsKey("module"))
        {
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            var module = new ModuleDefiner(typeof(Calculator)) { ModuleName = "mod" };
            module.Code.Append("modReady()");
            classList.Add(settings["ModuleKeyStart"] + module.ModuleName + settings["ModuleKeyEnd"], new Calculator());
            classList.Add(settings["ModuleDefinerKey"], module);
        }
    }

    static void FirstJoint(ConnectionDetails details, string jointId, ref Dictionary<string, object> classList)
    {
        classList.Add("calc", new Calculator());
    }

    static void Joined(ConnectionDetails details, string jointId, ref Dictionary<string, object> classList)
    {
        CometWorker.AddLog("joined " + jointId + " " + details.ClientId);
    }

    static void Created(string clientId)
    {
        CometWorker.AddLog("created " + clientId);
    }

    static void Disconnected(string clientId)
    {
        CometWorker.AddLog("disconnected " + clientId);
    }

    // A returning session gets its earlier client back, unless its connect asks for a new one.
    static void Reconnect(ConnectionDetails details, ref bool accepted)
    {
        accepted = !details.RequestParams.ContainsKey("fresh");
    }

    static void Uploaded(ref HttpFile file)
    {
        string folder = Path.Combine(HttpRuntime.AppDomainAppPath, "uploads");
        Directory.CreateDirectory(folder);
        file.SaveAs(Path.Combine(folder, file.FileName));
    }
}
