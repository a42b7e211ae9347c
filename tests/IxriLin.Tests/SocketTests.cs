/*
 * Talks raw TCP to the example site's socket listener with hand-built handshakes and frames. A
 * client first connects over HTTP, then subscribes by opening a socket on /id/instance/address.
 * The socket's reply text is followed by a flush frame carrying any script buffered for that
 * client. Calls are sent as text frames and answers are parsed back by Frames. Both the RFC 6455
 * handshake and the older two-key draft handshake with zero/0xFF framing are driven, and
 * SocketUnitTests exercises the frame codec, the handshake request and the listener base without
 * the site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static IxriLin.Tests.HostFixture;

namespace IxriLin.Tests
{
    // Raw TCP clients of the example site's socket listener (127.0.0.1, HTTP port + 10). Under the
    // string stand-in the RFC 6455 reply is the text of id 16034, so a client reads what comes.
    [Collection("host")]
    public class SocketTests
    {
        /// <summary>
        /// ISO-8859-1 maps each byte to one char and back, so 0xFF framing bytes and binary MD5
        /// digests survive a round trip through strings.
        /// </summary>
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);
        private readonly HostFixture host;

        public SocketTests(HostFixture host)
        {
            this.host = host;
        }

        // Connects a client over HTTP; gives its id, its instance id and the encoded server address.
        private string[] ConnectClient()
        {
            string reply = host.Get(ConnectPath);
            Assert.StartsWith(Name(6624) + "(", reply);
            // Collects every quoted argument of the connect reply; [0], [3] and [4] are the client
            // id, instance id and encoded address.
            string[] args = Regex.Matches(reply, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            return new[] { args[0], args[3], args[4] };
        }

        // start.sh returns once the listener accepts connections.
        private static Socket Open()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect("127.0.0.1", Port + 10);
            return socket;
        }

        // Reads until done says so, the peer closes (closed) or ms pass.
        private static byte[] Read(Socket socket, Func<byte[], bool> done, out bool closed, int ms = 5000)
        {
            var data = new List<byte>();
            var buffer = new byte[65536];
            closed = false;
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done(data.ToArray()) && DateTime.Now < end)
            {
                // Waits at most 50 ms (50000 µs) per poll, so the deadline and done are re-checked
                // often.
                if (!socket.Poll(50000, SelectMode.SelectRead))
                    continue;
                int n = socket.Receive(buffer);
                // A zero-byte receive means the peer closed the connection in an orderly way.
                if (n == 0)
                {
                    closed = true;
                    break;
                }
                data.AddRange(buffer.Take(n));
            }
            return data.ToArray();
        }

        private static string Text(byte[] data) => Latin1.GetString(data);

        private static byte[] Frame(int opcode, string payload)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(payload);
            // 0x80 sets FIN, so every frame built here is final.
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            // Lengths under 126 fit the second byte; longer ones use 126 plus a 16-bit big-endian
            // length, enough up to 65535 bytes. 0x80 marks the frame as masked, as client frames
            // must be.
            if (body.Length < 126)
                frame.Add((byte)(0x80 | body.Length));
            else
                frame.AddRange(new byte[] { 0x80 | 126, (byte)(body.Length >> 8), (byte)body.Length });
            byte[] mask = { 1, 2, 3, 4 };
            frame.AddRange(mask);
            // Each byte is XORed with mask[i % 4]; the first payload byte 'H' (0x48) becomes 0x49.
            frame.AddRange(body.Select((b, i) => (byte)(b ^ mask[i % 4])));
            return frame.ToArray();
        }

        // The server's unmasked frames: (opcode, payload text).
        private static (int, string)[] Frames(byte[] data)
        {
            var frames = new List<(int, string)>();
            int at = 0;
            // Server frames are unmasked. Only 7-bit and 16-bit lengths are read, the opcode is
            // the low nibble, and FIN is ignored.
            while (at + 2 <= data.Length)
            {
                int length = data[at + 1] & 0x7F, head = 2;
                if (length == 126)
                {
                    length = data[at + 2] << 8 | data[at + 3];
                    head = 4;
                }
                // An incomplete trailing frame is left out, so a partial read gives only the
                // complete frames before it.
                if (at + head + length > data.Length)
                    break;
                frames.Add((data[at] & 0x0F, System.Text.Encoding.UTF8.GetString(data, at + head, length)));
                at += head + length;
            }
            return frames.ToArray();
        }

        private static Socket Handshake(string path, string version = "13")
        {
            Socket socket = Open();
            socket.Send(Latin1.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nOrigin: http://127.0.0.1\r\nSec-WebSocket-Version: " + version + "\r\n\r\n"));
            return socket;
        }

        // Subscribes /clientId/instance/address and reads the reply and the flush frame after it.
        private static (Socket, (int, string)[]) Subscribe(string[] client, string instance = null)
        {
            Socket socket = Handshake("/" + client[0] + "/" + (instance ?? client[1]) + "/" + client[2]);
            // Reads past the reply text until at least the two header bytes of a frame arrive and
            // one complete frame parses after the text.
            byte[] reply = Read(socket, d => d.Length > Name(16034).Length + 1 && Frames(d.Skip(Name(16034).Length).ToArray()).Length > 0, out _);
            Assert.StartsWith(Name(16034), Text(reply));
            return (socket, Frames(reply.Skip(Name(16034).Length).ToArray()));
        }

        /// <summary>
        /// A call frame carries H, the client id, a bar and the bar-separated call.
        /// </summary>
        private static void Call(Socket socket, string clientId, string call) => socket.Send(Frame(1, "H" + clientId + "|" + call));

        [Fact]
        public void Rfc6455HandshakeAcceptedAndVersionBelow8Refused()
        {
            using (Socket socket = Handshake("/"))
            {
                Assert.Equal(Name(16034), Text(Read(socket, d => d.Length >= Name(16034).Length, out _)));
            }
            using (Socket socket = Handshake("/", "7"))
            {
                // Version 7 gets no bytes at all, only a close.
                Assert.Empty(Read(socket, d => false, out bool closed));
                Assert.True(closed);
            }
        }

        private static byte[] DraftKey(string key)
        {
            // Concatenates the key's digits and divides by its space count; a key without spaces
            // divides by zero. Key1 here gives 4146546015 / 5 = 829309203.
            long digits = long.Parse(new string(key.Where(char.IsDigit).ToArray()));
            // BitConverter is little-endian on common hosts, so reversing gives the 4 big-endian
            // bytes.
            return BitConverter.GetBytes((int)(digits / key.Count(c => c == ' '))).Reverse().ToArray();
        }

        private static Socket DraftHandshake(string path, string key1, string key2, byte[] challenge)
        {
            Socket socket = Open();
            socket.Send(Latin1.GetBytes("GET " + path + " HTTP/1.1\r\n" + Name(6510) + ": 127.0.0.1\r\n" + Name(6494) + ": http://127.0.0.1\r\n" +
                Name(6366) + ": " + key1 + "\r\n" + Name(6406) + ": " + key2 + "\r\n\r\n").Concat(challenge).ToArray());
            return socket;
        }

        [Fact]
        public void DraftHandshakeDigestThenZeroFramedCallBothWays()
        {
            string[] client = ConnectClient();
            string key1 = "4 @1  46546xW%0l 1 5", key2 = "12998 5 Y3 1  .P00";
            byte[] challenge = System.Text.Encoding.ASCII.GetBytes("^n:ds[4U");
            // MD5 over 16 bytes: both 4-byte key numbers followed by the 8-byte challenge.
            byte[] digest = MD5.Create().ComputeHash(DraftKey(key1).Concat(DraftKey(key2)).Concat(challenge).ToArray());
            using (Socket socket = DraftHandshake("/" + client[0] + "/" + client[1] + "/" + client[2], key1, key2, challenge))
            {
                // The reply ends with the digest, then the flush of the new subscription: an empty 0x00/0xFF frame.
                string expected = Text(digest) + "\0\xFF";
                string reply = Text(Read(socket, d => Text(d).EndsWith(expected), out _));
                Assert.StartsWith("HTTP/1.1 101 ", reply);
                Assert.EndsWith("\r\n\r\n" + expected, reply);

                // Draft frames are text between a 0x00 and a 0xFF byte, with no length.
                socket.Send(Latin1.GetBytes("\0H" + client[0] + "|calc|Add|2|3\xFF"));
                Assert.Equal("\0" + Name(16312) + "(\"5\")\xFF", Text(Read(socket, d => d.Length > 0 && d[d.Length - 1] == 0xFF, out _)));
            }
        }

        [Fact]
        public void DraftKeyWithoutSpaces_NoReplyUntilIdleMessageAndClose()
        {
            using (Socket socket = DraftHandshake("/", "123", "1 2", new byte[8]))
            {
                // "123" has no spaces. The socket must close within 8 s without any HTTP reply, at
                // most after one framed Name(5386) message.
                string seen = Text(Read(socket, d => false, out bool closed, 8000));
                Assert.True(closed);
                Assert.DoesNotContain("HTTP/1.1", seen);
                Assert.True(seen == "" || seen == "\0" + Name(5386) + "\xFF", seen);
            }
        }

        [Fact]
        public void SubscriptionGetsBufferedScriptThenPushedScript()
        {
            string[] a = ConnectClient(), b = ConnectClient();
            var (sb, flushB) = Subscribe(b);
            using (sb)
            {
                // With nothing buffered, a new subscription's flush is one empty text frame.
                Assert.Equal(new[] { (1, "") }, flushB);
                // b pushes to a before a subscribes, so the script is buffered and arrives as a's
                // flush.
                Call(sb, b[0], "calc|Push|" + a[0] + "|first()");
                Thread.Sleep(500);
                var (sa, flushA) = Subscribe(a);
                using (sa)
                {
                    Assert.Equal(new[] { (1, "first()") }, flushA);
                    Call(sb, b[0], "calc|Push|" + a[0] + "|second()");
                    Assert.Equal(new[] { (1, "second()") }, Frames(Read(sa, d => Frames(d).Length > 0, out _)));
                }
            }
        }

        [Fact]
        public void CallSentAsFrameReachesServerObject()
        {
            string[] client = ConnectClient();
            var (socket, _) = Subscribe(client);
            using (socket)
            {
                Call(socket, client[0], "calc|Add|2|3");
                Assert.Equal(new[] { (1, Name(16312) + "(\"5\")") }, Frames(Read(socket, d => Frames(d).Length > 0, out _)));
            }
        }

        [Fact]
        public void PingGetsPongWithSamePayload()
        {
            var (socket, _) = Subscribe(ConnectClient());
            using (socket)
            {
                socket.Send(Frame(9, "are you there"));
                Assert.Equal(new[] { (10, "are you there") }, Frames(Read(socket, d => Frames(d).Length > 0, out _)));
            }
        }

        // After the socket goes, a push to the client is buffered again and a new subscription
        // gets it. Idle: the listener's check keeps the sockets of a known client instance, so the
        // socket subscribes under another instance name. Dropped: the first sends into the dead
        // socket fail, which ends it.
        [Theory]
        [InlineData("close")]
        [InlineData("drop")]
        [InlineData("idle")]
        public void SubscriptionRemovedWhenSocketEnds(string how)
        {
            string[] a = ConnectClient(), b = ConnectClient();
            var (sb, _) = Subscribe(b);
            using (sb)
            {
                // The idle case subscribes under instance "other", so the listener's check does
                // not keep the socket.
                var (sa, _) = Subscribe(a, how == "idle" ? "other" : null);
                if (how == "close")
                    sa.Send(Frame(8, ""));
                if (how == "drop")
                {
                    sa.Close();
                    // Two pushes, 300 ms apart, give the sends into the dropped socket time to
                    // fail.
                    for (int i = 0; i < 2; i++)
                    {
                        Call(sb, b[0], "calc|Push|" + a[0] + "|lost()");
                        Thread.Sleep(300);
                    }
                }
                else
                {
                    // Waits up to 8 s for the server to close the socket after the close frame or
                    // the idle period.
                    Read(sa, d => false, out bool closed, 8000);
                    Assert.True(closed);
                    sa.Close();
                }
                Thread.Sleep(300);
                Call(sb, b[0], "calc|Push|" + a[0] + "|later()");
                Thread.Sleep(500);
                var (again, flush) = Subscribe(a);
                again.Close();
                // later() must have been buffered again, so it arrives as the new subscription's
                // flush.
                Assert.Equal(new[] { (1, "later()") }, flush);
            }
        }

        // The older socket's close leaves the newer subscription of the same client instance.
        [Fact]
        public void NewerSubscriptionKeptWhenOlderSocketCloses()
        {
            string[] a = ConnectClient();
            var (old, _) = Subscribe(a);
            // Two subscriptions under the same client instance; the older one is then closed with
            // a close frame.
            var (sa, _) = Subscribe(a);
            using (sa)
            {
                old.Send(Frame(8, ""));
                Read(old, d => false, out bool closed);
                Assert.True(closed);
                old.Close();
                Thread.Sleep(300);
                Call(sa, a[0], "calc|Push|" + a[0] + "|kept()");
                Assert.Contains((1, "kept()"), Frames(Read(sa, d => Frames(d).Contains((1, "kept()")), out _)));
            }
        }

        [Fact]
        public void PolicyRequestGetsPolicyAndClose()
        {
            using (Socket socket = Open())
            {
                // Name(16454) is sent as the whole request, and the reply is a cross-domain policy
                // naming the listener port.
                socket.Send(System.Text.Encoding.UTF8.GetBytes(Name(16454)));
                string reply = Text(Read(socket, d => false, out bool closed));
                Assert.True(closed);
                Assert.Contains("<cross-domain-policy>", reply);
                Assert.Contains("to-ports=\"" + (Port + 10) + "\"", reply);
            }
        }
    }

    // Pure faults of the listener's parts, without the site.
    public class SocketUnitTests
    {
        [Fact]
        public void FragmentHeaderIsNotFinal()
        {
            var codec = new WebSocketFrames.FrameCodec();
            // 0x01 is opcode 1 with FIN clear, and 0x03 is an unmasked length of 3, so the header
            // is not final.
            byte[] fragment = { 0x01, 0x03 };
            codec.ParseHeader(ref fragment);
            Assert.False(codec.IsFinal);
        }

        [Fact]
        public void DraftHandshakeRequestWritesCookieValues()
        {
            var request = new WebSocketHandshake.HttpRequest2("GET /p HTTP/1.1\r\nCookie: a=1; b=2\r\n\r\n");
            // An empty 8-byte challenge is enough to build the draft handshake request from the
            // parsed request.
            string text = new WebSocketHandshake.HandshakeRequest(new ArraySegment<byte>(new byte[8]), request).ToString();
            Assert.Contains("\r\nCookie: a=1; b=2\r\n", text);
        }

        private class Listener : Networking.SocketListenerBase
        {
            internal Listener() : base(HostFixture.Port + 20, System.Net.IPAddress.Loopback) { }
            /// <summary>
            /// Any accepted client is closed at once; only binding and stopping matter here.
            /// </summary>
            internal override void AddContext(TcpClient client) => client.Close();
        }

        // Stopped while its bind retries on a held port (for about 4.5 s): the retries end quietly
        // instead of suspending scripting.
        [Fact]
        public void ListenerStoppedBeforeBindEndsQuietly()
        {
            var holder = new TcpListener(System.Net.IPAddress.Loopback, HostFixture.Port + 20);
            // Holding the port first makes the listener's bind fail and start retrying.
            holder.Start();
            var listener = new Listener();
            listener.Start();
            Thread.Sleep(200);
            listener.Stop();
            // 5.5 s outlasts the about 4.5 s of bind retries, so they have all ended before the
            // check.
            Thread.Sleep(5500);
            holder.Stop();
            Assert.False(Scripting.ClientScriptSender.IsSuspended);
        }
    }
}
