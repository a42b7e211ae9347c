/*
 * Runs a CubeRelay process and two example nodes so that pushes made on one node can be checked on
 * clients of the other. RelayFixture starts the relay under mono and collects each line it prints
 * into Log. It then stops, restarts and connects both nodes, and waits until the relay reports
 * both as connected. The tests match Log lines by substring, often only lines after a saved Lines
 * count, and use ListenFor to keep a long-poll open on one node while a push is made on the other.
 * ServerConnectionRelayTests instead plays the relay itself on a loopback TcpListener to drive the
 * node's link end directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxriLin;
using IxriLin.Comet;
using IxriLin.Cube;
using Xunit;

namespace IxriLin.Tests
{
    // The Cube relay stand-in (CubeRelay.exe) and two example nodes pointed at it: A (address
    // 127.0.0.1) and B (127.0.0.2), each started by example/start.sh.
    public sealed class RelayFixture : IDisposable
    {
        /// <summary>
        /// Fixed offsets 21 to 23 above HostFixture.Port, so the relay and both nodes sit beside
        /// the ports other fixtures derive from the same base.
        /// </summary>
        public static readonly int RelayPort = HostFixture.Port + 21, PortA = HostFixture.Port + 22, PortB = HostFixture.Port + 23;
        /// <summary>
        /// Appended from the process's output-reading thread while tests read it, so every access
        /// goes through lock(Log).
        /// </summary>
        public readonly List<string> Log = new List<string>();
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Replaced on each StartRelay, so after a restart it refers to the new process and its
        /// stdin.
        /// </summary>
        public Process Relay;

        public RelayFixture()
        {
            // The relay must be listening before the nodes start, because their scripts are given
            // RelayPort. The nodes are stopped first so that a run left from an earlier session
            // releases their ports.
            StartRelay();
            Node("stop.sh", PortA, "127.0.0.1");
            Node("stop.sh", PortB, "127.0.0.2");
            Node("start.sh", PortA, "127.0.0.1");
            Node("start.sh", PortB, "127.0.0.2");
            Connect(PortA);
            Connect(PortB);
            // Up to 60 s for the relay to log both node addresses as connected, after each node
            // has served one client connect.
            Assert.True(Wait(() => Has("QsRzazazQ connected") && Has("QsRzazazs connected"), 60));
        }

        public void StartRelay()
        {
            // Passes the bind address, RelayPort and 1000 on the command line. Stdin is redirected
            // so tests can write relay commands such as "quiet" and "tick".
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CubeRelay.exe") + " 127.0.0.1 " + RelayPort + " 1000")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            Relay = Process.Start(info);
            // A null Data marks the end of the output stream and is skipped. The handler is
            // attached before BeginOutputReadLine so no line is missed.
            Relay.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
            Relay.BeginOutputReadLine();
            // Returns only after a "listening" line appears, within 20 s, so nodes are never
            // pointed at a closed port.
            Assert.True(Wait(() => Has("listening"), 20));
        }

        public void StopRelay()
        {
            Relay.Kill();
            // Waiting for exit ensures the old process is gone before StartRelay binds the same
            // port again.
            Relay.WaitForExit();
        }

        public bool Has(string text, int from = 0)
        {
            // Searches from index from onward, so a caller that saved Lines earlier ignores
            // matches written before that point.
            lock (Log)
                return Log.FindIndex(from, l => l.Contains(text)) >= 0;
        }

        public int Lines { get { lock (Log) return Log.Count; } }

        public static bool Wait(Func<bool> done, int seconds)
        {
            // Polls every 200 ms until the deadline, then checks once more so a condition that
            // turned true during the last sleep still counts; seconds 5 gives about 25 checks plus
            // the final one.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (done())
                    return true;
            return done();
        }

        // Connects a client: its id, unique id and node address, as the reply names them.
        public string[] Connect(int port, string query = "")
        {
            // Splitting on quotes puts quoted arguments at odd indices. For f("a","b","c","d","e")
            // the parts are f(, a, ",", b and so on, so [1], [7] and [9] are the first, fourth and
            // fifth quoted strings.
            string[] reply = Http.GetStringAsync("http://127.0.0.1:" + port + "/" + HostFixture.ConnectPath + query).Result.Split('"');
            return new[] { reply[1], reply[7], reply[9] };
        }

        public string Listen(int port, string[] client) =>
            Http.GetStringAsync("http://127.0.0.1:" + port + "/comet.axd?" + HostFixture.ClientQuery(client[0], client[1], client[2])).Result;

        // Listens until the text arrives or the time is up; all that came back.
        // (A listen is answered at once, so the client keeps listening while the push is made.)
        public string ListenFor(int port, string[] client, string text, Action push = null, int seconds = 10)
        {
            var got = new StringBuilder();
            // The thread keeps issuing listens and appending each answer until the text so far
            // contains text or seconds pass. got is touched only by that thread until Join, so no
            // lock is needed.
            var listening = new Thread(() => Wait(() => got.Append(Listen(port, client)).ToString().Contains(text), seconds));
            listening.Start();
            // Half a second lets the first listen reach the node before the push is made; push may
            // be null when the caller only collects.
            Thread.Sleep(500);
            push?.Invoke();
            listening.Join();
            return got.ToString();
        }

        public string Push(int port, string query) => Http.GetStringAsync("http://127.0.0.1:" + port + "/Push.ashx?" + query).Result;

        /// <summary>
        /// Runs the example script for the node's port, with CUBE_PORT pointing the node at this
        /// relay and NODE_IP as its own address.
        /// </summary>
        private static void Node(string script, int port, string address) => HostFixture.Run(script, port, ("CUBE_PORT", RelayPort.ToString()), ("NODE_IP", address));

        public void Dispose()
        {
            Node("stop.sh", PortA, "127.0.0.1");
            Node("stop.sh", PortB, "127.0.0.2");
            // The relay may already be dead, so it is killed only while still running.
            if (!Relay.HasExited)
                StopRelay();
        }
    }

    /// <summary>
    /// Tests in the "host" collection run one at a time, and the class fixture is shared, so the
    /// relay and nodes live across every test here.
    /// </summary>
    [Collection("host")]
    public class RelayTests : IClassFixture<RelayFixture>
    {
        private readonly RelayFixture f;

        public RelayTests(RelayFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void BroadcastAndGroupSendOnAReachClientsOfB()
        {
            // member passes room1 in the extra connect parameter so that it belongs to the group;
            // b does not.
            string[] b = f.Connect(RelayFixture.PortB), member = f.Connect(RelayFixture.PortB, "&" + HostFixture.Name(20120) + "=room1");
            Assert.Contains("hello_all", f.ListenFor(RelayFixture.PortB, b, "hello_all", () => f.Push(RelayFixture.PortA, "script=hello_all")));
            Assert.Contains("hello_room", f.ListenFor(RelayFixture.PortB, member, "hello_room", () => f.Push(RelayFixture.PortA, "group=room1&script=hello_room")));
            // QsRzazazQ and QsRzazazs are the node addresses as the relay logs them, the latter
            // being the one B's connect reply carries. The line proves the group send crossed the
            // relay from A to B.
            Assert.True(RelayFixture.Wait(() => f.Has("QsRzazazQ -> QsRzazazs: HandleMessages SendToGroup"), 5));
        }

        [Fact]
        public void SendToClientOfBIssuedOnAArrives()
        {
            string[] b = f.Connect(RelayFixture.PortB);
            Assert.Contains("hello_one", f.ListenFor(RelayFixture.PortB, b, "hello_one", () => f.Push(RelayFixture.PortA, "client=" + b[0] + "&script=hello_one")));
            Assert.True(RelayFixture.Wait(() => f.Has("QsRzazazQ -> QsRzazazs: HandleMessages SendToClient"), 5));
        }

        [Fact]
        public void ListenOnANamingBIsForwardedAndBAnswersTheStatusBack()
        {
            string[] b = f.Connect(RelayFixture.PortB);
            Assert.Equal("QsRzazazs", b[2]);
            // Only relay lines written after this count, so matches left by earlier tests do not
            // satisfy the waits.
            int from = f.Lines;
            // B's client listens on A, which answers with an empty body and forwards the listen to
            // B.
            Assert.Equal("", f.Listen(RelayFixture.PortA, b));
            Assert.True(RelayFixture.Wait(() => f.Has("QsRzazazQ -> QsRzazazs: HandleMessages Listener", from), 10));
            Assert.True(RelayFixture.Wait(() => f.Has("QsRzazazs -> QsRzazazQ: HandleMessages SendMessageOrigin", from), 10));
            // A's listen has already been answered, so A hands the status back to B for the client.
            Assert.True(RelayFixture.Wait(() => f.Has("QsRzazazQ -> QsRzazazs: HandleMessages SendToClient", from), 10));
        }

        [Fact]
        public void NodeSkipsAPackCarryingItsOwnAddress()
        {
            // a[2] is A's node address. Opening a relay link with it as the id makes the pack sent
            // over this link carry A's address.
            string[] a = f.Connect(RelayFixture.PortA), b = f.Connect(RelayFixture.PortB);
            var m = new Message { task = (int)Tasks.SendToAll };
            m.parameters.Add("from_a_link");
            using (var link = new TcpClient("127.0.0.1", RelayFixture.RelayPort))
            {
                var stream = link.GetStream();
                byte[] handshake = System.Text.Encoding.UTF8.GetBytes("GET /Middleware/Cube.aspx?id=" + a[2] + " HTTP/1.1\r\nSec-WebSocket-Key: dGVzdGtleXRlc3RrZXkxMg==\r\n\r\n");
                // The relay's handshake reply is never read; the frame is written straight after.
                stream.Write(handshake, 0, handshake.Length);
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(DesktopClient.Encode(new XMLTransfer { method_name = "CubePack", parameters = new object[] { new List<Message> { m } } }));
                // 0x81 is a final unmasked text frame. Length 126 means a 16-bit big-endian length
                // follows, so a 300-byte payload gives bytes 0x01, 0x2C; this only holds below
                // 65536 bytes.
                var frame = new List<byte> { 0x81, 126, (byte)(payload.Length >> 8), (byte)payload.Length };
                frame.AddRange(payload);
                string onA = null;
                // A is polled in parallel for 4 s; the pack must reach B's client but not A's,
                // whose address it carries.
                var listenA = new Thread(() => onA = f.ListenFor(RelayFixture.PortA, a, "from_a_link", null, 4));
                listenA.Start();
                Assert.Contains("from_a_link", f.ListenFor(RelayFixture.PortB, b, "from_a_link", () => stream.Write(frame.ToArray(), 0, frame.Count)));
                listenA.Join();
                Assert.DoesNotContain("from_a_link", onA);
            }
        }

        [Fact]
        public void NodeReconnectsWhenTicksStopAndWhenTheRelayRestarts()
        {
            int from = f.Lines;
            // The relay is told "quiet" over stdin. A must log a close and then a new connect
            // within 45 s, and "tick" is written afterwards.
            f.Relay.StandardInput.WriteLine("quiet");
            Assert.True(RelayFixture.Wait(() => f.Has("node QsRzazazQ closed", from) && f.Has("node QsRzazazQ connected", from), 45));
            f.Relay.StandardInput.WriteLine("tick");
            // The relay is then killed and restarted on the same port, and both nodes must connect
            // to the new process within 60 s.
            f.StopRelay();
            from = f.Lines;
            f.StartRelay();
            Assert.True(RelayFixture.Wait(() => f.Has("node QsRzazazQ connected", from) && f.Has("node QsRzazazs connected", from), 60));
        }
    }

    // The node's end of the relay link (Networking.ServerConnection, WebSockets.HandshakeRequest)
    // against a relay played here.
    public class ServerConnectionRelayTests
    {
        private static void Write(Stream stream, byte[] data) => stream.Write(data, 0, data.Length);

        [Fact]
        public void LinkJoinsAFrameSplitOverTwoReceivesAndClosesWhenTheRelayDoes()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for
            // the link.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var link = new Networking.ServerConnection("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "/x");
            string got = null;
            var closed = new ManualResetEventSlim();
            link.MessageHandler = c => got = c.Frame.ToString();
            link.CloseHandler = c => closed.Set();
            // Connect runs on another thread so this thread can accept the link and answer its
            // handshake.
            new Thread(link.Connect).Start();
            using (var relay = listener.AcceptTcpClient())
            {
                relay.NoDelay = true;
                var stream = relay.GetStream();
                var reader = new StreamReader(stream);
                string key = null;
                // Reads request headers up to the blank line and keeps the value after the
                // 18-character "Sec-WebSocket-Key:" prefix.
                for (string line; (line = reader.ReadLine()) != "";)
                    if (line.StartsWith("Sec-WebSocket-Key:")) key = line.Substring(18).Trim();
                // Builds the 101 reply from the header name Name(15874) and the accept key
                // computed from the received key.
                Write(stream, System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n" + HostFixture.Name(15874) + ": " + HandshakeHandling.HandshakeHandler.ComputeAcceptKey(key) + "\r\n\r\n"));
                RelayFixture.Wait(() => link.IsAuthenticated, 10);
                // The header announces 11 unmasked payload bytes but only "hello" (5) is sent now.
                // " world" (6) follows after 500 ms, so the link must join two receives into one
                // frame.
                Write(stream, new byte[] { 0x81, 11, (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o' });
                Thread.Sleep(500);
                Write(stream, System.Text.Encoding.UTF8.GetBytes(" world"));
                RelayFixture.Wait(() => got != null, 10);
            }
            // Leaving the using block closed the relay socket, and CloseHandler must fire within
            // 10 s.
            bool closedInTime = closed.Wait(10000);
            link.Disconnect();
            listener.Stop();
            Assert.Equal("hello world", got);
            Assert.True(closedInTime);
        }

        [Fact]
        public void HandshakeRequestWritesItsCookiesInACookieHeader()
        {
            var request = new WebSockets.HandshakeRequest();
            request.SetCookies(new System.Web.HttpCookieCollection { new System.Web.HttpCookie("a", "1"), new System.Web.HttpCookie("b", "2") });
            // Cookies appear in insertion order, joined by "; " in one header.
            Assert.Contains("\r\nCookie: a=1; b=2\r\n", request.ToString());
        }
    }
}
