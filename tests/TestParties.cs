using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ixvera.IFace.Slami;
using Xunit;

// SlamiServerConnector is static and serves one port: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Slami.Tests
{
    /// <summary>
    /// The server program's part: two units, looked up both ways; "" for an unknown one.
    /// </summary>
    internal class TestServer : ISlamiServer
    {
        public readonly Dictionary<string, string> mUnits = new Dictionary<string, string> { { "cmd-a", "unit-a" }, { "cmd-b", "unit-b" } };
        public readonly TestSession mSession = new TestSession();
        public string mClientName;
        public IClientSession mClientSession;
        /// <summary>
        /// Pushed to the client from inside RegisterClient when set.
        /// </summary>
        public List<RipUnitInfo> mPushOnRegister;

        public IServerSession RegisterClient(string clientName, IClientSession clientSession)
        {
            mClientName = clientName;
            mClientSession = clientSession;
            if (mPushOnRegister != null)
            {
                clientSession.RipUnitInfoUpdate(mPushOnRegister);
            }
            return mSession;
        }

        public string RipUnitCmdNetIp2BmmRipUnitId(string ripUnitCmdNetIp)
        {
            return mUnits.TryGetValue(ripUnitCmdNetIp, out string id) ? id : "";
        }

        public string BmmRipUnitId2RipUnitCmdNetIp(string ripUnitCmdId)
        {
            return mUnits.FirstOrDefault(unit => unit.Value == ripUnitCmdId).Key ?? "";
        }
    }

    /// <summary>
    /// Records each call; SecureWipeRipUnits calls Done for each id, the results in turn.
    /// </summary>
    internal class TestSession : IServerSession
    {
        public readonly List<string> mCalls = new List<string>();

        public void UnregisterClient()
        {
            mCalls.Add("UnregisterClient");
        }

        public void StartupWithoutInstallingRipUnits()
        {
            mCalls.Add("StartupWithoutInstallingRipUnits");
        }

        public void RemoveRipUnit(string ripUnitId)
        {
            mCalls.Add("RemoveRipUnit " + ripUnitId);
        }

        public void SecureWipeRipUnits(List<string> ripUnitIds, ISecureWipeReplyHandler replyHandler)
        {
            for (int i = 0; i < ripUnitIds.Count; i++)
            {
                replyHandler.Done(ripUnitIds[i], (SecureWipeResult)(i % 3));
            }
        }
    }

    /// <summary>
    /// The client program's part: keeps what the server pushes and every Done.
    /// </summary>
    internal class TestClient : IClientSession, ISecureWipeReplyHandler
    {
        public readonly List<List<RipUnitInfo>> mUpdates = new List<List<RipUnitInfo>>();
        public readonly List<(string, SecureWipeResult)> mDone = new List<(string, SecureWipeResult)>();

        public void RipUnitInfoUpdate(List<RipUnitInfo> ripUnitInfo)
        {
            mUpdates.Add(ripUnitInfo);
        }

        public void Done(string ripUnitId, SecureWipeResult result)
        {
            mDone.Add((ripUnitId, result));
        }
    }

    /// <summary>
    /// Points the port setting at a free loopback port; stops the server afterwards.
    /// </summary>
    public abstract class ConnectionTest : IDisposable
    {
        internal readonly TestServer mServer = new TestServer();

        protected ConnectionTest()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("IPC2_PORT_SLAMI", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            listener.Stop();
        }

        public void Dispose()
        {
            SlamiServerConnector.UnregisterServer();
        }
    }
}
