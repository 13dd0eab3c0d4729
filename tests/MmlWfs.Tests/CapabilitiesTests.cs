using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Cyvovo.Beldalio.KuntaGml.MmlWfs;
using WfsServer;
using Xunit;

namespace MmlWfs.Tests
{
    public class CapabilitiesTests
    {
        [Fact]
        public void RequestCapabilitiesFillsEpsgsOnlyWithTheRightPassword()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (new WfsStandIn(port, Path.Combine(System.AppContext.BaseDirectory, "data.xml"), "user", "secret"))
            {
                MmlWfsClient client = new MmlWfsClient { ServiceUrl = "http://127.0.0.1:" + port + "/wfs", User = "user", Pwd = "secret" };

                Assert.True(client.RequestCapabilities());
                Assert.True(client.GetCapabilitiesOk);
                Assert.Equal(new[]
                {
                    "EPSG:3067 - ETRS89 / ETRS-TM35(E,N)",
                    "EPSG:3047 - ETRS89 / ETRS-TM35(N,E)",
                    "EPSG:3879 - ETRS89 / ETRS-GK25"
                }, client.Epsgs.Select(e => e.ToString()));
                // EPSG:3067 is east-first, so its axes are not swapped.
                Assert.False(client.Epsgs[0].SwitchXy);

                // Reusing the client shows that a failed request also clears the list the earlier
                // success filled.
                client.Pwd = "wrong";
                Assert.False(client.RequestCapabilities());
                Assert.False(client.GetCapabilitiesOk);
                Assert.Empty(client.Epsgs);
            }
        }
    }
}
