using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Web;
using IxriLin.Comet;
using Xunit;
using static IxriLin.Tests.HostFixture;

namespace IxriLin.Tests
{
    [Collection("host")]
    public class HttpJobTests
    {
        private readonly HostFixture host;

        public HttpJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void ClientPageCarriesHandlerPathAndQuery()
        {
            string page = host.Get("comet.axd?" + Name(16976) + "=" + Name(16996) + "&room=blue");
            Assert.Contains("/comet.axd", page);
            Assert.Contains("room", page);
            Assert.Contains("blue", page);
            Assert.DoesNotContain(Name(17002), page);
            Assert.DoesNotContain(Name(17092), page);
        }

        // A connected client: its id, the query every later request of its page carries, and the
        // browser (HTTP client) its page runs in.
        private sealed class Client
        {
            public string Id, Script, Query;
            public HttpClient Http;
        }

        private Task<string> ConnectAsync(string unique, string joint = null, HttpClient http = null) =>
            (http ?? host.Client).GetStringAsync(ConnectPath + "&" + IxriLin.Comet.Strings.Say + "=" + unique + (joint == null ? "" : "&" + Name(20120) + "=" + joint));

        // Connects and takes the first listen, which only answers that the page is connected.
        private async Task<Client> Connect(string unique, string joint = null, HttpClient http = null) => Listening(await ConnectAsync(unique, joint, http), unique, http);

        private Client Listening(string script, string unique, HttpClient http = null)
        {
            // The connect script is Name(6624)("id","path","target",true,false,"unique","address").
            string[] parts = script.Split('"');
            var client = new Client { Id = parts[1], Script = script, Query = "comet.axd?" + ClientQuery(parts[1], unique, parts[9]), Http = http ?? host.Client };
            Assert.Equal(Name(21670) + unique + Name(21746), client.Http.GetStringAsync(client.Query).Result);
            return client;
        }

        private Task<string> Listen(Client client) => client.Http.GetStringAsync(client.Query);

        // A call "clientId|object|method|arguments..." (ScriptCache.Invoke); the answer comes through a listen.
        private void Call(Client client, params string[] call) => Assert.Equal(";", Send(client, client.Id + "|" + string.Join("|", call)));

        private string Send(Client client, string message) =>
            client.Http.GetStringAsync(client.Query + "&" + Name(20286) + "=1&" + Name(20018) + "=" + Uri.EscapeDataString(message)).Result;

        // The page leaves: the message id + Name(16396), answered Name(20852).
        private void Leave(Client client) => Assert.Equal(Name(20852) + ";", Send(client, client.Id + Name(16396)));

        // A browser whose session cookie comes from the site's page upload.aspx.
        private async Task<HttpClient> Browser()
        {
            var browser = new HttpClient { BaseAddress = host.Client.BaseAddress };
            await browser.GetStringAsync("upload.aspx");
            return browser;
        }

        private static string Log()
        {
            string file = "/tmp/ixrilin-" + Port + "/logs/FatalErrors.log";
            try
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        private static async Task<bool> WaitFor(Func<Task<bool>> done, int seconds)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; await Task.Delay(200))
            {
                if (await done())
                    return true;
            }
            return false;
        }

        private static Task<bool> InLog(string text) => Task.FromResult(Log().Contains(text));

        private static async Task<bool> Within(Task task, int milliseconds) => await Task.WhenAny(task, Task.Delay(milliseconds)) == task;

        [Fact]
        public async Task ConnectHandsOutIdAndScriptAndRunsCreated()
        {
            Client client = await Connect("cn");
            Assert.StartsWith(Name(6624) + "(\"" + client.Id + "\",\"/comet.axd\",\"/comet.axd\",true,false,\"cn\",\"", client.Script);
            Assert.True(await WaitFor(() => InLog("created " + client.Id), 5));
        }

        // A connect without a unique id gets one from the handler's counter; no two are the same.
        [Fact]
        public async Task ConnectsWithoutUniqueIdGetDistinctOnes()
        {
            var uniques = new HashSet<string>();
            for (int i = 0; i < 101; i++)
                Assert.True(uniques.Add((await host.Client.GetStringAsync(ConnectPath)).Split('"')[7]));
        }

        // The connect job hands the site a ConnectionDetails; its context is left out when it is serialized.
        [Fact]
        public void ConnectionDetailsWithContextSerializes()
        {
            var details = new ConnectionDetails { clientId = "c1", context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null)) };
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, details);
            stream.Position = 0;
            Assert.Equal("c1", ((ConnectionDetails)new BinaryFormatter().Deserialize(stream)).ClientId);
        }

        [Fact]
        public async Task SecondClientOfALiveJointIsAnsweredAtOnceAndSharesItsObjectsAndPushes()
        {
            Client first = await Connect("j1", "room");
            Assert.EndsWith(Name(17498) + "room" + Name(17538), first.Script);
            Task<string> join = ConnectAsync("j2", "room");
            Assert.True(await Within(join, 2000));
            Assert.EndsWith(Name(17498) + "room" + Name(17538), await join);
            Client second = Listening(await join, "j2");
            Assert.True(await WaitFor(() => InLog("joined room " + second.Id), 5));
            Call(second, "calc", "Add", "2", "3");
            Assert.Contains(Name(16312) + "(\"5\")", await Listen(second));
            Task<string> l1 = Listen(first), l2 = Listen(second);
            Call(second, "calc", "PushJoint", "room", "toRoom()");
            Assert.StartsWith("toRoom()", await l1);
            Assert.StartsWith("toRoom()", await l2);
        }

        [Fact]
        public async Task ListenerWaitsAndGetsItsPushesItsJointsAndBroadcasts()
        {
            Client a = await Connect("pa", "pushers"), c = await Connect("pc");
            Task<string> la = Listen(a), lc = Listen(c);
            Assert.False(await Within(lc, 500));
            Call(a, "calc", "Push", c.Id, "toC()");
            Assert.StartsWith("toC()", await lc);
            Call(a, "calc", "PushJoint", "pushers", "toJoint()");
            Assert.DoesNotContain("toC()", await la);
            Assert.Contains("toJoint()", await la);
            la = Listen(a);
            lc = Listen(c);
            Call(a, "calc", "PushAll", "toAll()");
            Assert.Contains("toAll()", await la);
            Assert.Contains("toAll()", await lc);
        }

        private sealed class Broken : StringWriter
        {
            public override void Write(string value) => throw new IOException();
        }

        // A script that cannot be written (no context, or a response that throws) is kept for the
        // request's next answer, and the send reports false.
        [Fact]
        public void ScriptThatCannotBeWrittenIsKeptAndReportedUnsent()
        {
            var idle = new Requests.AsyncPokeRequest();
            var broken = new Requests.AsyncPokeRequest(new System.Web.HttpContext(new System.Web.HttpRequest("", "http://127.0.0.1/", ""), new System.Web.HttpResponse(new Broken())), null, null);
            Assert.False(Scripting.ClientScriptSender.TrySendScript("a()", null, ref idle));
            Assert.False(Scripting.ClientScriptSender.TrySendScript("b()", null, ref broken));
            Assert.Equal("a()", idle.PendingScripts.ToString());
            Assert.Equal("b()", broken.PendingScripts.ToString());
        }

        [Fact]
        public async Task CallsAnswerAsJsonMethodTextAndAMissingMethodWithItsMessage()
        {
            Client client = await Connect("ca");
            Call(client, "calc", "Echo", "hi");
            Call(client, "calc", "Nope", "x");
            Call(client, "calc", "Add", "2", "3");
            string text = string.Empty;
            Assert.True(await WaitFor(async () => (text += await Listen(client)).Contains(Name(16312) + "(\"5\")"), 10));
            Assert.Contains(Name(16312) + "(\"hi\")", text);
            Assert.Contains(Name(16312) + "(\"Method 'Calculator.Nope' not found.\")", text);
        }

        // A browser session (its cookie from the site's page upload.aspx) whose page leaves (the
        // message id + Name(16396)) keeps its client for ReConnectToSameInstanceTimeout: a connect
        // within it gets the earlier client back unless the site's decision says no ("fresh");
        // once the timeout has passed, the client is removed and the session gets a new one.
        [Fact]
        public async Task SessionConnectingAgainWithinTheTimeoutGetsItsEarlierClient()
        {
            HttpClient browser = await Browser();
            Client first = await Connect("r1", http: browser);
            Leave(first);
            string again = await ConnectAsync("r2", http: browser);
            Assert.Equal(first.Script.Replace("r1", "r2") + Name(17716), again);
            var second = new Client { Id = first.Id, Query = first.Query.Replace("r1", "r2"), Http = browser };
            Call(second, "calc", "Add", "2", "3");
            Assert.Contains(Name(16312) + "(\"5\")", await Listen(second));
            Assert.DoesNotContain(first.Id, await ConnectAsync("r3&fresh=1", http: browser));
            Leave(second);
            Assert.True(await WaitFor(() => InLog("disconnected " + first.Id), 20));
            Assert.DoesNotContain(first.Id, await ConnectAsync("r4", http: browser));
        }

        // A connect flagged Name(17686)=Name(17710) skips the reconnect decision: in a session that
        // keeps a client it gets a new one. Another value is an ordinary connect and gets the kept one.
        [Fact]
        public async Task FlaggedConnectGetsANewClientWhereAnOrdinaryOneReconnects()
        {
            HttpClient browser = await Browser();
            Client first = await Connect("v1", http: browser);
            Leave(first);
            string flagged = await ConnectAsync("v2&" + Name(17686) + "=" + Name(17710), http: browser);
            Assert.StartsWith(Name(6624) + "(\"", flagged);
            Assert.DoesNotContain(first.Id, flagged);
            Assert.StartsWith(Name(6624) + "(\"" + first.Id + "\"", await ConnectAsync("v3&" + Name(17686) + "=other", http: browser));
        }

        // The site hands the module "mod" on its parameter "module": the connect script ends with the
        // module's code and "mod" answers calls. Its page's leave removes it at once, so the session's
        // next connect gets a new client, with the module's code again.
        [Fact]
        public async Task ModuleClientRunsItsModuleAndIsRemovedAtOnceWhenItsPageLeaves()
        {
            HttpClient browser = await Browser();
            Client client = Listening(await ConnectAsync("m1&module=1", http: browser), "m1", browser);
            Assert.EndsWith("modReady()", client.Script);
            Call(client, "mod", "Add", "2", "3");
            Assert.Contains(Name(16312) + "(\"5\")", await Listen(client));
            Leave(client);
            Assert.True(await WaitFor(() => InLog("disconnected " + client.Id), 2));
            string again = await ConnectAsync("m2&module=1", http: browser);
            Assert.DoesNotContain(client.Id, again);
            Assert.EndsWith("modReady()", again);
        }

        // A request for a client of another node (an address that is not this server's; one not in
        // the encoded form is used as it is) is handed on to that node's handler with its CSRF token.
        [Fact]
        public async Task RequestForAnotherNodeIsHandedOnWithItsCsrfToken()
        {
            var node = new HttpListener();
            node.Prefixes.Add("http://127.0.0.1:" + (Port + 5) + "/");
            node.Start();
            try
            {
                Task<string> answer = host.Client.GetStringAsync("comet.axd?" + Name(20018) + "=hi&" + Name(20026) + "=n1&" + Name(20052) + "=127.0.0.1:" + (Port + 5) + "&csrfmiddlewaretoken=tok");
                HttpListenerContext handed = await node.GetContextAsync();
                handed.Response.Close();
                Assert.Equal("tok", handed.Request.QueryString["csrfmiddlewaretoken"]);
                Assert.Equal("<!--finished-->", await answer);
            }
            finally
            {
                node.Close();
            }
        }

        [Fact]
        public async Task ClientThatStopsListeningIsRemovedAndDisconnectRuns()
        {
            Client client = await Connect("dc");
            Assert.True(await WaitFor(() => InLog("disconnected " + client.Id), 20));
            Assert.Equal(Name(20132) + client.Id + Name(20216) + "dc" + Name(20222), host.Get(client.Query));
        }
    }
}
