using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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

        // A connected client: its id and the query every later request of its page carries.
        private sealed class Client
        {
            public string Id, Script, Query;
        }

        private Task<string> ConnectAsync(string unique, string joint = null) =>
            host.Client.GetStringAsync(ConnectPath + "&" + IxriLin.Comet.Strings.Say + "=" + unique + (joint == null ? "" : "&" + Name(20120) + "=" + joint));

        // Connects and takes the first listen, which only answers that the page is connected.
        private async Task<Client> Connect(string unique, string joint = null) => Listening(await ConnectAsync(unique, joint), unique);

        private Client Listening(string script, string unique)
        {
            // The connect script is Name(6624)("id","path","target",true,false,"unique","address").
            string[] parts = script.Split('"');
            var client = new Client { Id = parts[1], Script = script, Query = "comet.axd?" + ClientQuery(parts[1], unique, parts[9]) };
            Assert.Equal(Name(21670) + unique + Name(21746), host.Get(client.Query));
            return client;
        }

        private Task<string> Listen(Client client) => host.Client.GetStringAsync(client.Query);

        // A call "clientId|object|method|arguments..." (ScriptCache.acm); the answer comes through a listen.
        private void Call(Client client, params string[] call) =>
            Assert.Equal(";", host.Get(client.Query + "&" + Name(20286) + "=1&" + Name(20018) + "=" + Uri.EscapeDataString(client.Id + "|" + string.Join("|", call))));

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

        [Fact]
        public async Task ClientThatStopsListeningIsRemovedAndDisconnectRuns()
        {
            Client client = await Connect("dc");
            Assert.True(await WaitFor(() => InLog("disconnected " + client.Id), 20));
            Assert.Equal(Name(20132) + client.Id + Name(20216) + "dc" + Name(20222), host.Get(client.Query));
        }
    }
}
