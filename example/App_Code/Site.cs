using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using IxriLin.Comet;

// The server object a connected client may call.
public class Calculator
{
    public string Echo(string text) { return text; }
    public int Add(int a, int b) { return a + b; }
}

// The site's part: hands the library its callbacks.
public class SiteApplication : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        CometWorker.OnClientConnected += Connected;
        CometWorker.OnClientDisconnected += Disconnected;
        CometWorker.OnFileUpload += Uploaded;
        CometWorker.OnFirstJoint += FirstJoint;

        // Resources the library serves at ResourceManager.GetResourceURL(name, type).
        byte[] note = System.Text.Encoding.UTF8.GetBytes("IxriLin resource text");
        ResourceManager.AddResource(ref note, "note", ResourceType.Text, "text/plain", null);
        ResourceManager.AddResource(Path.Combine(HttpRuntime.AppDomainAppPath, "logo.png"), "logo", ResourceType.Image, null);
        byte[] once = System.Text.Encoding.UTF8.GetBytes("served once");
        ResourceManager.AddResource(ref once, "once", ResourceType.Text, "text/plain", null);
        ResourceManager.ResourceOneShot("once");

        // A licence key from web.config; the library keeps it in a field nothing public sets.
        string key = System.Configuration.ConfigurationManager.AppSettings["LicenseKey"];
        if (!string.IsNullOrEmpty(key))
        {
            typeof(CometWorker).Assembly.GetType("Comet.Runtime.CometRuntime").GetField("LicenseKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, key);
        }
    }

    // The first client of a group (joint): the objects its clients share.
    static void FirstJoint(ConnectionDetails details, string jointId, ref Dictionary<string, object> classList)
    {
        classList.Add("calc", new Calculator());
    }

    static void Connected(ConnectionDetails details, ref Dictionary<string, object> classList)
    {
        classList.Add("calc", new Calculator());
        classList.Add("push", new Pusher());
    }

    static void Disconnected(string clientId)
    {
        CometWorker.AddLog("disconnected " + clientId);
    }

    static void Uploaded(ref HttpFile file)
    {
        string folder = Path.Combine(HttpRuntime.AppDomainAppPath, "uploads");
        Directory.CreateDirectory(folder);
        file.SaveAs(Path.Combine(folder, file.FileName));
    }
}
