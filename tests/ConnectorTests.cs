/*
 * Registers the base class's server, connects through the connector and checks the lookups in both
 * directions. It also checks that unregistering refuses new connections while an already open
 * connection keeps working.
 */
using System.Net.Sockets;
using Xunit;

namespace Ixvera.IFace.Slami.Tests
{
    public class ConnectorTests : ConnectionTest
    {
        [Fact]
        public void ConnectLooksUpBothWaysAndDisconnects()
        {
            SlamiServerConnector.RegisterServer(mServer);
            ISlamiServer server = SlamiServerConnector.Connect();

            Assert.Equal("unit-a", server.RipUnitCmdNetIp2BmmRipUnitId("cmd-a"));
            Assert.Equal("unit-b", server.RipUnitCmdNetIp2BmmRipUnitId("cmd-b"));
            Assert.Equal("cmd-a", server.BmmRipUnitId2RipUnitCmdNetIp("unit-a"));
            Assert.Equal("cmd-b", server.BmmRipUnitId2RipUnitCmdNetIp("unit-b"));
            // An unknown id comes back as an empty string, not null.
            Assert.Equal("", server.RipUnitCmdNetIp2BmmRipUnitId("cmd-unknown"));
            Assert.Equal("", server.BmmRipUnitId2RipUnitCmdNetIp("unit-unknown"));

            SlamiServerConnector.Disconnect(server);
        }

        [Fact]
        public void UnregisterServerRefusesNewConnectionsButKeepsOpenOnes()
        {
            SlamiServerConnector.RegisterServer(mServer);
            ISlamiServer server = SlamiServerConnector.Connect("localhost");
            SlamiServerConnector.UnregisterServer();

            // Nothing listens any more, so a new Connect fails with SocketException.
            Assert.Throws<SocketException>(() => SlamiServerConnector.Connect());
            // The connection made before unregistering still answers.
            Assert.Equal("unit-a", server.RipUnitCmdNetIp2BmmRipUnitId("cmd-a"));
            SlamiServerConnector.Disconnect(server);
        }
    }
}
