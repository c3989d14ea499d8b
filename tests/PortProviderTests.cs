/*
 * Checks PortProvider when the default port it is given is already in use. It should pick another
 * non-zero port, save it to an XML file named after the key under the data folder's
 * FabricHostService folder, and return that same port when asked again.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Lannetra.Service.Intranet.SecureHttp.Tests
{
    [Collection("Server")]
    public class PortProviderTests
    {
        private readonly ServerFixture _fixture;

        public PortProviderTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void TakenDefaultGivesAnotherFreePortThatIsSavedAndKept()
        {
            string file = Path.Combine(_fixture.DataFolder, "FabricHostService", "PortProviderTests.xml");
            // Deleting the file first stops the call from simply reading back a port saved by an
            // earlier run.
            File.Delete(file);
            int port;
            int defaultPort;
            using (Socket held = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Binding to port 0 lets the system choose a free port. Listening on it makes that
                // port a taken default.
                held.Bind(new IPEndPoint(IPAddress.Any, 0));
                held.Listen(1);
                defaultPort = ((IPEndPoint)held.LocalEndPoint).Port;
                // The call is made while the socket still holds the port, so the default cannot be
                // used.
                port = PortProvider.GetPort(defaultPort, "PortProviderTests");
            }
            Assert.NotEqual(defaultPort, port);
            Assert.NotEqual(0, port);
            Assert.True(File.Exists(file));
            // The socket is closed by now and the default is free again, yet the saved port is
            // still expected, so the stored choice wins over the default.
            Assert.Equal(port, PortProvider.GetPort(defaultPort, "PortProviderTests"));
        }
    }
}
