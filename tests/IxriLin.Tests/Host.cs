using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace IxriLin.Tests
{
    // Serves example/ through example/start.sh (fastcgi-mono-server4 behind nginx) on its own port
    // for the tests of the HTTP jobs, and stops it afterwards. Its client keeps no session cookie, so
    // each connect is a new client.
    public sealed class HostFixture : IDisposable
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("IXRILIN_TEST_PORT") ?? "8090");
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:" + Port + "/"), Timeout = TimeSpan.FromSeconds(60) };
        public static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));

        public HostFixture()
        {
            Run("stop.sh");
            if (Run("start.sh") != 0)
            {
                throw new Exception("example/start.sh failed");
            }
        }

        // The library's name for a hidden-string id, built with the library's own call.
        public static string Name(int id) => Licensing2.NativeHelper.DecryptString(id);

        // The request that connects a new client.
        public static readonly string ConnectPath = "comet.axd?" + Name(20018) + "=" + Name(20102);

        // What a connected client's later requests carry: its id, the server's encoded address and
        // its unique id, as the connect script Name(6624)("id",...,"unique","address") names them.
        public static string ClientQuery(string id, string unique, string address) =>
            Name(20026) + "=" + id + "&" + Name(20052) + "=" + address + "&" + IxriLin.Comet.Strings.Say + "=" + unique;

        public string Get(string pathAndQuery) => Client.GetStringAsync(pathAndQuery).Result;

        public void Dispose() => Run("stop.sh");

        private static int Run(string script) => Run(script, Port);

        // Runs example/<script> for the site on port, with the extra environment variables given.
        public static int Run(string script, int port, params (string name, string value)[] environment)
        {
            var info = new ProcessStartInfo("bash", Path.Combine(Example, script)) { UseShellExecute = false };
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.EnvironmentVariables["NO_BUILD"] = "1";
            foreach (var (name, value) in environment)
            {
                info.EnvironmentVariables[name] = value;
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
