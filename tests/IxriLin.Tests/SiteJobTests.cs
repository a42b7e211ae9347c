/*
 * Checks site features of the example host and of a second instance, SecondSite, started on Port +
 * 20 with an invalid license key and events enabled. Most cases first connect a client, then split
 * the quoted arguments of the connect reply into the query that identifies the client on later
 * comet.axd requests. Connects can be marked as coming from a remote client through
 * X-Forwarded-For. Results are checked in replies, uploaded files, log files and resource status
 * codes; expected texts come from HostFixture.Name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using IxriLin.Comet;
using Xunit;
using static IxriLin.Tests.HostFixture;

namespace IxriLin.Tests
{
    // A second instance of example/ on Port + 20 with LICENSE_KEY (a key that does not validate)
    // and EVENTS=1 (web.config's IxriLinTargets binds SiteEvents.Connected and SiteEvents.Created).
    public sealed class SecondSite : IDisposable
    {
        /// <summary>
        /// Twenty above the shared host's port, so both sites run side by side.
        /// </summary>
        public static readonly int SecondPort = Port + 20;
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + SecondPort + "/"), Timeout = TimeSpan.FromSeconds(60) };

        public SecondSite()
        {
            Run("stop.sh");
            // Any earlier instance is stopped first, and the start script must exit with 0.
            Assert.Equal(0, Run("start.sh"));
        }

        public void Dispose() => Run("stop.sh");

        private static int Run(string script) => HostFixture.Run(script, SecondPort, ("LICENSE_KEY", "not-a-key"), ("EVENTS", "1"));
    }

    [Collection("host")]
    public class SiteJobTests : IClassFixture<SecondSite>
    {
        // TEST-NET-1 (RFC 5737): a client that is not this host; nginx hands it on as REMOTE_ADDR.
        private const string RemoteClient = "192.0.2.7";
        private readonly HostFixture host;
        private readonly SecondSite second;

        public SiteJobTests(HostFixture host, SecondSite second)
        {
            this.host = host;
            this.second = second;
        }

        private static string Connect(HttpClient client, string query = "", bool remote = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ConnectPath + query);
            if (remote)
            {
                // Only this header marks the client as remote; the TCP connection itself still
                // comes from loopback.
                request.Headers.Add("X-Forwarded-For", RemoteClient);
            }
            return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        // The client's own parameters from the connect script: id, unique id and server address.
        private string ClientQuery()
        {
            // Splitting on quotes puts the first, fourth and fifth quoted arguments at indices 1,
            // 7 and 9.
            string[] parts = Connect(host.Client).Split('"');
            Assert.StartsWith(Name(6624) + "(", parts[0]);
            return HostFixture.ClientQuery(parts[1], parts[7], parts[9]);
        }

        [Fact]
        public void UploadSavesTheFileAndAnswersWithTheForm()
        {
            string client = ClientQuery();
            string upload = "upload.aspx?" + client + "&" + Name(20018) + "=1&" + Name(20254) + "=1";
            // The form asked for with a progress control's id carries it in its hidden field.
            Assert.Contains("id=\"" + Name(23540) + "\" type=\"hidden\" value=\"c1\"", host.Get(upload + "&" + Name(23068) + "=c1&" + Name(23080) + "=300.40|red"));
            // One listen is completed first. The next is left pending so it can carry the progress
            // script sent when the upload finishes.
            host.Get("comet.axd?" + client);
            Task<string> listen = host.Client.GetStringAsync("comet.axd?" + client);
            string fileName = "up" + Guid.NewGuid().ToString("N") + ".txt";
            // The file's bytes 104 and 105 are "hi", which is what the saved file must contain.
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 104, 105 }), Name(23570), fileName }, { new StringContent("c1"), Name(23540) } };
            string page = host.Client.PostAsync(upload, form).Result.Content.ReadAsStringAsync().Result;
            string saved = Path.Combine(Example, "uploads", fileName);
            Assert.Equal("hi", File.ReadAllText(saved));
            File.Delete(saved);
            Assert.Contains("id=\"" + Name(23456) + "\"", page);
            Assert.Contains("id=\"" + Name(23570) + "\" type=\"file\"", page);
            Assert.StartsWith("window.ixrilin.progresses['c1'].setProgressValueBySaveAs();", listen.Result);
        }

        [Fact]
        public void ResourceUrlServesTextImageBytesOneShotOnceAndMissingIs404()
        {
            // ResourceTarget is static; it makes GetResourceURL build its URLs on comet.axd of the
            // host.
            CometSettings.ResourceTarget = "/comet.axd";
            Assert.Equal("IxriLin resource text", host.Get(ResourceManager.GetResourceURL("note", ResourceType.Text)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Example, "logo.png")), host.Client.GetByteArrayAsync(ResourceManager.GetResourceURL("logo", ResourceType.Image)).Result);
            string once = ResourceManager.GetResourceURL("once", ResourceType.Text);
            Assert.Equal(200, (int)host.Client.GetAsync(once).Result.StatusCode);
            // A one-shot resource is served once, and the same URL then gives 404.
            Assert.Equal(404, (int)host.Client.GetAsync(once).Result.StatusCode);
            Assert.Equal(404, (int)host.Client.GetAsync(ResourceManager.GetResourceURL("missing", ResourceType.Text)).Result.StatusCode);
        }

        // Served gzip: a text resource's later append reaches the compressed copy, and a one-shot
        // text is gone after its first compressed serving.
        [Fact]
        public void CompressedTextResourceTakesAppendsAndIsServedOnce()
        {
            byte[] a = { 97 }, b = { 98 }, bytes;
            string mime;
            ResourceManager.AddResource(ref a, "grows", ResourceType.Text, "text/plain", null);
            // The first call builds a gzip copy of "a". After the append, the second call must
            // return "ab", so appending has to reach the compressed copy.
            ResourceManager.TryGetCompressed("grows", out bytes, out mime, ResourceManager.Compress.Gzip);
            ResourceManager.AppendResource(ref b, "grows", ResourceType.Text, null);
            ResourceManager.TryGetCompressed("grows", out bytes, out mime, ResourceManager.Compress.Gzip);
            Assert.Equal("ab", new StreamReader(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)).ReadToEnd());
            ResourceManager.AddResource(ref a, "zipOnce", ResourceType.Text, "text/plain", null);
            ResourceManager.ResourceOneShot("zipOnce");
            // Fetching the compressed form counts as the one serving, so the resource no longer
            // exists afterwards.
            Assert.True(ResourceManager.TryGetCompressed("zipOnce", out bytes, out mime, ResourceManager.Compress.Gzip));
            Assert.False(ResourceManager.IsResourceExist("zipOnce"));
        }

        [Fact]
        public void ClientScriptLogIsWrittenUnderTheLogFolderWhenTheClientLeaves()
        {
            string client = ClientQuery();
            host.Get("comet.axd?" + client);
            // The extra parameter ends the client's session, and the reply must be exactly
            // Name(21800).
            Assert.Equal(Name(21800), host.Get("comet.axd?" + client + "&" + Name(21786) + "=" + Name(21794)));
            string log = File.ReadAllText("/tmp/ixrilin-" + Port + "/logs/ClientScripts.log");
            // The client id is the value of the first query parameter, as ClientQuery builds it.
            Assert.Contains(client.Split('&')[0].Split('=')[1], log);
            Assert.Contains(Name(17470), log);
        }

        [Fact]
        public void RemoteConnectIsServedWithoutKeyAndRefusedWithKeyThatDoesNotValidate()
        {
            Assert.StartsWith(Name(6624) + "(", Connect(host.Client, remote: true));
            // Only the second remote connect to the second site is checked, and it must be refused
            // with Name(18224).
            Connect(second.Client, remote: true);
            Assert.Equal(Name(18224), Connect(second.Client, remote: true));
        }

        [Fact]
        public void ConfiguredEventsRunForTheirNameAndRefuseAConnectWithoutOne()
        {
            // Routing is on (the handler type loaded), so a connect that names no configured
            // name is refused.
            Assert.Equal(Name(18628), Connect(second.Client));
            string[] parts = Connect(second.Client, "&" + Name(17618) + "=configured").Split('"');
            Assert.StartsWith(Name(6624) + "(", parts[0]);
            string query = "comet.axd?" + HostFixture.ClientQuery(parts[1], parts[7], parts[9]);
            Assert.Equal(Name(21670) + parts[7] + Name(21746), Get(second.Client, query));
            // The call id|events|Echo|hi is URL-escaped into the query, and the reply to sending
            // it is just ";".
            Assert.Equal(";", Get(second.Client, query + "&" + Name(20286) + "=1&" + Name(20018) + "=" + Uri.EscapeDataString(parts[1] + "|events|Echo|hi")));
            Assert.Contains(Name(16312) + "(\"hi\")", Get(second.Client, query));
            // The Created event writes its line into the second site's FatalErrors.log, with the
            // client id.
            Assert.Contains("configured created " + parts[1], File.ReadAllText("/tmp/ixrilin-" + SecondSite.SecondPort + "/logs/FatalErrors.log"));
        }

        // "configured" binds no FirstJoint event, so a joint's first client is refused; it leaves
        // the joint, and the next connect to the joint is refused at once too.
        [Fact]
        public async Task RefusedFirstClientOfAJointDoesNotHoldUpTheNextConnect()
        {
            string joint = "&" + Name(17618) + "=configured&" + Name(20120) + "=cj";
            Assert.Equal(Name(19124), await Task.Run(() => Connect(second.Client, joint)));
            Task<string> again = Task.Run(() => Connect(second.Client, joint));
            // WhenAny against a 5 s delay: the second connect must finish first rather than wait
            // on the refused first client.
            Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
            Assert.Equal(Name(19124), await again);
        }

        private static string Get(HttpClient client, string pathAndQuery) => client.GetStringAsync(pathAndQuery).Result;
    }
}
