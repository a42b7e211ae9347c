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
    }
}
