/*
 * Each test registers the base class's mServer, connects, and checks what the server or TestClient
 * recorded on the far side of the connection. TestClient keeps the pushed lists in mUpdates and
 * the Done calls in mDone. The server keeps the client name, the client session and the session's
 * calls.
 */
using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Slami.Tests
{
    /// <summary>
    /// Each job of the library, between a test server and a test client over loopback TCP.
    /// </summary>
    public class JobTests : ConnectionTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an empty TestClient.
        /// </summary>
        private readonly TestClient mClient = new TestClient();

        /// <summary>
        /// Registers the server before connecting, since Connect needs a listening server.
        /// </summary>
        private ISlamiServer Connect()
        {
            SlamiServerConnector.RegisterServer(mServer);
            return SlamiServerConnector.Connect();
        }

        [Fact]
        public void RegisterClientHandsOverNameAndBothSessions()
        {
            IServerSession session = Connect().RegisterClient("client-1", mClient);

            Assert.NotNull(session);
            Assert.Equal("client-1", mServer.mClientName);
            // The server calls back through the client session it received, which shows that the
            // callback reaches mClient.
            mServer.mClientSession.RipUnitInfoUpdate(new List<RipUnitInfo>());
            // Assert.Single returns the only update, and that update must be the empty list that
            // was sent.
            Assert.Empty(Assert.Single(mClient.mUpdates));
        }

        [Fact]
        public void ServerPushesUnitStatusDuringAndAfterRegistration()
        {
            var units = new List<RipUnitInfo>
            {
                new RipUnitInfo { RipUnitCmdNetIp = "cmd-a", RipUnitDataNetIp = "data-a", BmmRipUnitId = "unit-ä", State = RipUnitState.Ok, IsMaster = true },
                new RipUnitInfo { RipUnitCmdNetIp = "cmd-b", RipUnitDataNetIp = "data-b", BmmRipUnitId = "unit-b", State = RipUnitState.ErrorDatapathLogical },
            };
            mServer.mPushOnRegister = units;

            Connect().RegisterClient("client-1", mClient);
            // Exactly one update, the mPushOnRegister list, has arrived by the time RegisterClient
            // returns.
            Assert.Single(mClient.mUpdates);
            mServer.mClientSession.RipUnitInfoUpdate(units);

            Assert.Equal(2, mClient.mUpdates.Count);
            // The registration push and the later push must both equal units.
            Assert.All(mClient.mUpdates, update => Assert.Equal(units, update));
        }

        [Fact]
        public void SessionCommandsReachTheServerInOrder()
        {
            IServerSession session = Connect().RegisterClient("client-1", mClient);

            session.StartupWithoutInstallingRipUnits();
            session.RemoveRipUnit("unit-b");
            session.UnregisterClient();

            // The server must record the three calls in the order the client made them, each as
            // its name plus any argument.
            Assert.Equal(new[] { "StartupWithoutInstallingRipUnits", "RemoveRipUnit unit-b", "UnregisterClient" }, mServer.mSession.mCalls);
        }

        [Fact]
        public void SecureWipeCallsDoneBackForEachUnit()
        {
            IServerSession session = Connect().RegisterClient("client-1", mClient);

            session.SecureWipeRipUnits(new List<string> { "unit-a", "unit-b", "unit-c" }, mClient);

            // Three ids give three Done calls, which must arrive in the order of the ids with
            // these results.
            var expected = new[] { ("unit-a", SecureWipeResult.Success), ("unit-b", SecureWipeResult.SecureWipeNotAvailable), ("unit-c", SecureWipeResult.Failed) };
            Assert.Equal(expected, mClient.mDone);
        }

        [Fact]
        public void ReleasedSessionNoLongerReachesTheServer()
        {
            ISlamiServer server = Connect();
            IServerSession first = server.RegisterClient("client-1", mClient);
            IServerSession second = server.RegisterClient("client-1", mClient);
            // Registering the same client twice must give the same session object.
            Assert.Same(first, second);

            ((IProxy)first).ReleaseReferences();
            // After the release the call must not reach the server, so the server's session
            // records no calls.
            first.StartupWithoutInstallingRipUnits();

            Assert.Empty(mServer.mSession.mCalls);
        }

        [Fact]
        public void CustomBrokersMakeTheProxiesAndStubs()
        {
            var serverBrokers = new RecordingBrokers();
            var clientBrokers = new RecordingBrokers();
            SlamiServerConnector.RegisterServerUsingBrokers(mServer, serverBrokers);
            ISlamiServer server = SlamiServerConnector.ConnectUsingBrokers(clientBrokers);

            Assert.Equal("unit-a", server.RipUnitCmdNetIp2BmmRipUnitId("cmd-a"));
            // The server made its stub with id 0 through the custom broker.
            Assert.Equal(new[] { "SlamiServerStub 0" }, serverBrokers.mBroker.mMade);
            // The client made its proxy for the server interface with id 0 through the custom
            // broker.
            Assert.Equal(new[] { "SlamiServerProxy 0" }, clientBrokers.mBroker.mMade);
        }

        [Fact]
        public void CallAfterDisconnectFailsWithConnectionLost()
        {
            ISlamiServer server = Connect();
            SlamiServerConnector.Disconnect(server);

            // A call after Disconnect must throw InvalidOperationException whose message names the
            // lost connection.
            var error = Assert.Throws<InvalidOperationException>(() => server.RipUnitCmdNetIp2BmmRipUnitId("cmd-a"));
            Assert.Contains("connection was lost", error.Message);
        }

        /// <summary>
        /// Each override records what it makes and then calls the base method, so the proxies and
        /// stubs behave as with the default broker.
        /// </summary>
        private class RecordingBroker : InterfaceBroker
        {
            public readonly List<string> mMade = new List<string>();

            public override IProxy MakeSlamiServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                mMade.Add("SlamiServerProxy " + id);
                return base.MakeSlamiServerProxy(id, ch, brokers);
            }

            public override IStub MakeSlamiServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ISlamiServer instance)
            {
                mMade.Add("SlamiServerStub " + id);
                return base.MakeSlamiServerStub(key, id, ch, brokers, instance);
            }
        }

        /// <summary>
        /// Supplies the recording broker as the Slami broker, so a test can read what it made
        /// afterwards.
        /// </summary>
        private class RecordingBrokers : IInterfaceBrokers
        {
            public readonly RecordingBroker mBroker = new RecordingBroker();

            public InterfaceBroker Slami
            {
                get { return mBroker; }
            }
        }
    }
}
