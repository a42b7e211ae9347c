// CubeRelay: a STAND-IN for the "Cube" relay, the separate server that IxriLin nodes link through
// (ClientConnection.ConnectionManager, CometSettings.CubeHost). The real relay is not in this
// repository; this small replacement does what the nodes need and relays only what it receives:
// - accepts the nodes' WebSocket connections (GET /Middleware/Cube.aspx?id=<encoded address>) and
//   answers each handshake with the accept key that Networking.ServerConnection checks, under the
//   header name the library reads (both built with the library's own calls);
// - forwards every "CubePack" a node sends to the other connected nodes as the call
//   MessageHandler.HandleMessages(sender id, messages);
// - answers a node's ping, and sends every node MessageHandler.HandleMessage(Tasks.Tick message)
//   with a rising counter every tick interval.
// A call travels as DesktopClient sends it: the [Serializable] IxriLin.XMLTransfer in BinaryFormatter
// bytes, base64, in a text frame.
// Usage: mono CubeRelay.exe <address> <port> [tick ms, default 2000]
// Commands on standard input: "quiet" stops Ticks and ping answers, "tick" resumes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using IxriLin;
using IxriLin.Cube;

static class CubeRelay
{
    class Node { public string Id; public NetworkStream Stream; }

    static readonly List<Node> nodes = new List<Node>();
    static long counter;
    static volatile bool quiet;
    static readonly Assembly library = typeof(Message).Assembly;

    static object Library(string type, string method, object argument) =>
        library.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new[] { argument });

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
        int tick = args.Length > 2 ? int.Parse(args[2]) : 2000;
        listener.Start();
        Console.WriteLine("CubeRelay listening on " + listener.LocalEndpoint);
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) { quiet = line.Trim() == "quiet"; Console.WriteLine(quiet ? "quiet" : "ticking"); } }) { IsBackground = true }.Start();
        new Thread(() => { while (true) { Thread.Sleep(tick); if (!quiet) foreach (var node in Snapshot()) SendTick(node); } }) { IsBackground = true }.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static List<Node> Snapshot() { lock (nodes) return new List<Node>(nodes); }

    static void Serve(TcpClient client)
    {
        var node = new Node { Stream = client.GetStream() };
        try
        {
            string request = ReadHandshake(node.Stream);
            string path = request.Split(' ')[1];
            node.Id = path.Contains("id=") ? path.Substring(path.IndexOf("id=") + 3) : "";
            string key = null;
            foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            string header = (string)Library("Licensing2.NativeHelper", "DecryptString", 15874);
            string accept = (string)Library("HandshakeHandling.HandshakeHandler", "ComputeAcceptKey", key);
            byte[] response = System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" + header + ": " + accept + "\r\n\r\n");
            lock (node) node.Stream.Write(response, 0, response.Length);
            lock (nodes) nodes.Add(node);
            Console.WriteLine("node " + node.Id + " connected");
            for (string text; (text = ReadText(node.Stream)) != null;)
            {
                XMLTransfer call = Decode(text);
                if (call.method_name == "CubePack")
                {
                    Message[] messages = ((List<Message>)call.parameters[0]).ToArray();
                    var tasks = new List<string>();
                    foreach (var m in messages) tasks.Add(((Tasks)m.task).ToString());
                    foreach (var other in Snapshot())
                    {
                        if (other == node) continue;
                        Send(other, new XMLTransfer { method_name = "HandleMessages", parameters = new object[] { node.Id, messages } });
                        Console.WriteLine(node.Id + " -> " + other.Id + ": HandleMessages " + string.Join(",", tasks));
                    }
                }
                else if (!quiet)
                {
                    Console.WriteLine("ping from " + node.Id + ": " + call.method_name);
                    SendTick(node);
                }
            }
        }
        catch (Exception e) { Console.WriteLine("node " + node.Id + ": " + e.Message); }
        lock (nodes) nodes.Remove(node);
        client.Close();
        Console.WriteLine("node " + node.Id + " closed");
    }

    static void SendTick(Node node)
    {
        var m = new Message { task = (int)Tasks.Tick };
        m.parameters.Add(Interlocked.Increment(ref counter));
        Send(node, new XMLTransfer { method_name = "HandleMessage", parameters = new object[] { m } });
    }

    // The library's own wire format for a call (DesktopClient.Encode/Decode).
    static XMLTransfer Decode(string text) => (XMLTransfer)Library("IxriLin.Comet.DesktopClient", "Decode", text);

    // One unmasked text frame; frames to one node go out one at a time with a short gap, since the
    // node reads one frame per receive.
    static void Send(Node node, XMLTransfer call)
    {
        byte[] payload = System.Text.Encoding.UTF8.GetBytes((string)Library("IxriLin.Comet.DesktopClient", "Encode", call));
        var frame = new MemoryStream();
        frame.WriteByte(0x81);
        if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
        else if (payload.Length < 65536) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
        else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
        frame.Write(payload, 0, payload.Length);
        try { lock (node) { node.Stream.Write(frame.ToArray(), 0, (int)frame.Length); Thread.Sleep(50); } }
        catch (Exception e) { Console.WriteLine("send to " + node.Id + ": " + e.Message); }
    }

    static string ReadHandshake(Stream stream)
    {
        var text = new StringBuilder();
        while (!text.ToString().EndsWith("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("closed during handshake");
            text.Append((char)b);
        }
        return text.ToString();
    }

    static byte[] Read(Stream stream, long count)
    {
        var data = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(data, read, (int)(count - read))) <= 0) throw new IOException("closed");
        return data;
    }

    // The next text message (frames joined), or null on a close frame.
    static string ReadText(Stream stream)
    {
        var message = new MemoryStream();
        while (true)
        {
            byte[] head = Read(stream, 2);
            long length = head[1] & 0x7f;
            if (length == 126) { byte[] l = Read(stream, 2); length = (l[0] << 8) | l[1]; }
            else if (length == 127) { byte[] l = Read(stream, 8); length = 0; foreach (byte b in l) length = (length << 8) | b; }
            byte[] mask = (head[1] & 0x80) != 0 ? Read(stream, 4) : null;
            byte[] payload = Read(stream, length);
            if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            if ((head[0] & 0x0f) == 8) return null;
            message.Write(payload, 0, payload.Length);
            if ((head[0] & 0x80) != 0) return System.Text.Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
