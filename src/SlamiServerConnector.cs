using System;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Slami
{
    #region Connector

    public class SlamiServerConnector : Ixvera.Proglibs.Ipc2.Connector
    {
        private static SlamiServerConnector sInstance = new SlamiServerConnector();

        /// <summary>
        /// Defines the version supported by this connector.
        /// </summary>
        private const string CLIENT_VERSION = "2.0.0";

        /// <summary>
        /// Starts accepting connections on the SlamiServer TCP port.
        /// This should be called before any connections have been sent using this particular protocol.
        /// </summary>
        public static void RegisterServer(ISlamiServer instance)
        {
            Ixvera.IFace.Slami.SlamiServerConnector.RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }
        /// <summary>
        /// Starts accepting connections on the SlamiServer TCP port.
        /// This should be called before any connections have been sent using this particular protocol.
        /// 
        /// Registering the server with allowRemote allows connection to be made from remote computers.
        /// </summary>
        /// <param name="allowRemote">For security reasons we only listen for incoming connections from the local machine by default.
        /// If this intended to be used for internal communication with remote services as well, this has to be indicated by a call to 
        /// RegisterServer(instance, true).</param>
        public static void RegisterServer(ISlamiServer instance, bool allowRemote)
        {
            Ixvera.IFace.Slami.SlamiServerConnector.RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }
        /// <summary>
        /// Starts accepting connections on the SlamiServer TCP port.
        /// This should be called before any connections have been sent using this particular protocol.
        /// </summary>
        /// <param name="brokers">InterfaceBrokers-defined custom interface objects</param>

        public static void RegisterServerUsingBrokers(ISlamiServer instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }
        /// <summary>
        /// Starts accepting connections on the SlamiServer TCP port.
        /// This should be called before any connections have been sent using this particular protocol.
        /// 
        /// Registering the server with allowRemote allows connection to be made from remote computers.
        /// </summary>
        /// <param name="allowRemote">For security reasons we only listen for incoming connections from the local machine by default.
        /// If this intended to be used for internal communication with remote services as well, this has to be indicated by a call to 
        /// RegisterServer(instance, true).</param>
        /// <param name="brokers">InterfaceBrokers-defined custom interface objects</param>
        public static void RegisterServerUsingBrokers(ISlamiServer instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            // The checksum is set before registering so the server side advertises the protocol
            // checksum for every connection it accepts.
            sInstance.SetProtocolChksum("DB426C0E3E739DED1835A716FD5125A9");
            // Each accepted connection builds its server stub through the supplied brokers, so
            // custom brokers passed here also govern stub creation.
            sInstance.RegisterServerImpl("SLAMI", allowRemote, typeof(ISlamiServer), instance, (key, id, ch) => brokers.Slami.MakeSlamiServerStub(key, id, ch, brokers, instance), new List<String>() { "slami"});
        }
        /// <summary>
        /// Stops the server from accepting new connections.
        /// </summary>
        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }
        /// <summary>
        /// Connects to the SlamiServer at localhost.
        /// The proxy connected with this method can be called. There is no need to register any callbacks.
        /// </summary>
        /// <returns>A proxy representing the connected service.
        /// All methods in the service are callable on the returned proxy.</returns>
        public static ISlamiServer Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }
        /// <summary>
        /// Connects to the SlamiServer on the given host.
        /// The proxy connected with this method can be called. There is no need to register any callbacks.
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <returns>A proxy representing the connected service.
        /// All methods in the service are callable on the returned proxy.</returns>
        public static ISlamiServer Connect(string host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }
        /// <summary>
        /// Connects to the SlamiServer at localhost.
        /// The proxy connected with this method can be called. There is no need to register any callbacks.
        /// </summary>
        /// <param name="brokers">InterfaceBrokers-defined custom interface objects</param>
        /// <returns>A proxy representing the connected service.
        /// All methods in the service are callable on the returned proxy.</returns>
        public static ISlamiServer ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
        }
        /// <summary>
        /// Connects to the SlamiServer on the given host.
        /// The proxy connected with this method can be called. There is no need to register any callbacks.
        /// </summary>
        /// <param name="host">The host to connect to</param>
        /// <param name="brokers">InterfaceBrokers-defined custom interface objects</param>
        /// <returns>A proxy representing the connected service.
        /// All methods in the service are callable on the returned proxy.</returns>
        public static ISlamiServer ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            // The module list must contain "slami", since proxies and stubs resolve their module
            // id by that name.
            var moduleNames = new List<String>() {"slami"};
            ConnectionHandler ch = sInstance.ConnectImpl("SLAMI", host, moduleNames);


            // The 9 bytes are the 4-byte stub id, the 1-byte module id and the 4-byte function id
            // written below.
            ByteStream toSend = ch.Allocate(9);
            // Stub id 0 addresses the server interface itself, before any real stub id is known.
            IntMarshaller.Encode(toSend.Writer, 0, ch); // Server interface
            ByteMarshaller.Encode(toSend.Writer, 0, ch); // Global module
            // Function id 0 is the connect request, and the stub answers it with its own reference
            // and version string.
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.SLAMISERVER__CONNECT, ch);

            var data = ch.Send(toSend, true);
            // The server reference must be decoded before the version string, because the reply is
            // written in that order.
            var r = SlamiServerMarshaller.Decode(data.Reader, ch, brokers);
            string serverVersion = StringMarshaller.Decode(data.Reader, ch);
            // The reply buffer is freed before the version check, so it is released even if the
            // assertion fails.
            ch.Free(data);

            // Only exact version equality is accepted, and a mismatch fails the assertion after
            // the proxy has already been created.
            Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")");
            return r;
        }
        /// <summary>
        /// Disconnects the service from the client.
        /// </summary>
        /// <param name="connectorProxy">The service to disconnect.</param>
        public static void Disconnect(ISlamiServer connectorProxy)
        {
            // Only proxies from Connect work here. Any other ISlamiServer makes the "as" cast
            // yield null and throws NullReferenceException.
            sInstance.DisconnectImpl((connectorProxy as SlamiServerProxy).GetConnectionHandler());
        }
    }

    #endregion

    #region Marshaling

    /// <summary>
    /// A server reference always travels as a 4-byte id. The client sends the proxy's stub id, and
    /// the server sends the id of a stub it finds or creates for the instance.
    /// </summary>
    public static class SlamiServerMarshaller
    {
        public static int SizeOf(ISlamiServer value)
        {
            return 4;
        }
        public static void Encode(System.IO.BinaryWriter toSend, ISlamiServer slamiServer, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                // On the client every ISlamiServer is expected to be a proxy. A local
                // implementation would make the cast null and throw.
                IProxy proxy = slamiServer as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                IStub stub = ch.GetOrCreateStub(slamiServer, typeof(ISlamiServer), (key, id, handler) => brokers.Slami.MakeSlamiServerStub(key, id, handler, brokers, slamiServer));
                toSend.Write(stub.Id);
            }
        }
        public static ISlamiServer Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            ISlamiServer instance = null;
            int id = data.ReadInt32();
            if (!ch.IsServer)
            {
                // The proxy is reused per stub id, so decoding the same reference twice returns
                // the same proxy object.
                instance = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Slami.MakeSlamiServerProxy(stubId, handler, brokers)) as ISlamiServer;
            }
            else
            {
                // On the server the id must name an existing stub, since no stub is created here.
                IStub stub = ch.GetStub(id);
                instance = brokers.Slami.GetSlamiServerInstance(stub);
            }
            return instance;
        }
    }

    #endregion

    #region Proxy

    internal class SlamiServerProxy : ISlamiServer, IProxy
    {
        public int StubId { get; }

        /// <summary>
        /// The count starts at 1 for the reference that created the proxy. Its full value is sent
        /// in the release message so the server can drop that many stub references at once.
        /// </summary>
        private int mReferenceCount = 1;
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        internal SlamiServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("slami");
        }

        /// <summary>
        /// The finalizer releases server references when the proxy was never released explicitly.
        /// </summary>
        ~SlamiServerProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
                // we may finalize the object in an unfortunate phase where the allocator is already destroyed -> throws error -> bad behaviour
            }
        }

        /// <summary>
        /// This is not synchronized against IncreaseReferenceCount, so a reference counted
        /// concurrently may be missing from the amount sent.
        /// </summary>
        public void ReleaseReferences()
        {
            // The flag is set first so a later finalizer run does not send a second release.
            mDisposed = true;
            
            // notify server that we released all references, do it BEFORE removing the proxy, otherwise the connection can no longer be found
            if (mConnectionHandler.IsConnected)
            {
                // The 13 bytes are stub id, module id, function id and reference count, four bytes
                // each apart from the one-byte module id.
                ByteStream toSend = mConnectionHandler.Allocate(4 * 3 + 1);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.SLAMISERVER__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream result = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(result);
            }
            // Remove this proxy from the list of active proxies
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            // The lock guards against concurrent decoding of the same reference on different
            // threads.
            lock (this)
            {
                mReferenceCount++;
            }
        }

        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }

        public IServerSession RegisterClient(string clientName, IClientSession clientSession)
        {
            // The header is 9 bytes, made of two 4-byte ints and the module byte.
            int size = 4 * 2 + 1;
            size += StringMarshaller.SizeOf(clientName);
            size += ClientSessionMarshaller.SizeOf(clientSession);

            ByteStream toSend = mConnectionHandler.Allocate(size);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.SLAMISERVER_REGISTER_CLIENT, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, clientName, mConnectionHandler);
            ClientSessionMarshaller.Encode(toSend.Writer, clientSession, mConnectionHandler, mBrokers);
            ByteStream data = mConnectionHandler.Send(toSend, true);
            // A null reply means the connection dropped, and this call cannot return without a
            // session.
            Dus.Assert((data != null), "The connection was lost unexpectedly during method call but 'SlamiServer.RegisterClient' has a return value or out params!");
            IServerSession ret = ServerSessionMarshaller.Decode(data.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(data);
            // These keep the callback and this proxy from being finalized while the call is still
            // in flight. Otherwise the finalizer could release references mid-call.
            GC.KeepAlive(clientSession);
            GC.KeepAlive(this);
            return ret;
        }

        public String RipUnitCmdNetIp2BmmRipUnitId(string ripUnitCmdNetIp)
        {
            int size = 4 * 2 + 1;
            size += StringMarshaller.SizeOf(ripUnitCmdNetIp);

            ByteStream toSend = mConnectionHandler.Allocate(size);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.SLAMISERVER_RIP_UNIT_CMD_NET_IP_2_BMM_RIP_UNIT_ID, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, ripUnitCmdNetIp, mConnectionHandler);
            ByteStream data = mConnectionHandler.Send(toSend, true);
            Dus.Assert((data != null), "The connection was lost unexpectedly during method call but 'SlamiServer.RipUnitCmdNetIp2BmmRipUnitId' has a return value or out params!");
            String ret = StringMarshaller.Decode(data.Reader, mConnectionHandler);
            mConnectionHandler.Free(data);
            GC.KeepAlive(this);
            return ret;
        }

        public String BmmRipUnitId2RipUnitCmdNetIp(string ripUnitCmdId)
        {
            int size = 4 * 2 + 1;
            size += StringMarshaller.SizeOf(ripUnitCmdId);

            ByteStream toSend = mConnectionHandler.Allocate(size);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.SLAMISERVER_BMM_RIP_UNIT_ID_2_RIP_UNIT_CMD_NET_IP, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, ripUnitCmdId, mConnectionHandler);
            ByteStream data = mConnectionHandler.Send(toSend, true);
            Dus.Assert((data != null), "The connection was lost unexpectedly during method call but 'SlamiServer.BmmRipUnitId2RipUnitCmdNetIp' has a return value or out params!");
            String ret = StringMarshaller.Decode(data.Reader, mConnectionHandler);
            mConnectionHandler.Free(data);
            GC.KeepAlive(this);
            return ret;
        }
    }

    #endregion

    #region Stub

    /// <summary>
    /// Server-side dispatcher that decodes a request, calls Instance and encodes the reply.
    /// </summary>
    internal class SlamiServerStub : Ixvera.Proglibs.Ipc2.IStub
    {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        internal ISlamiServer Instance { get; }

        /// <summary>
        /// Defines the version supported by this connector.
        /// </summary>
        private const string SERVER_VERSION = "2.0.0";

        /// <summary>
        /// The count is adjusted through the connection handler, and negative values fail the
        /// assertion.
        /// </summary>
        private int mReferenceCount = 1;

        public int Id { get; }

        public object Key { get; }

        internal SlamiServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ISlamiServer instance)
        {
            mModuleId = ch.GetModuleId("slami");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream result = null;
            // The stub id was already consumed by the caller, so the module byte comes next.
            ByteMarshaller.Decode(data.Reader, ch); // Discard module id
            Int32 methodId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID fId = (FunctionID)methodId;
            switch (fId)
            {
                case FunctionID.SLAMISERVER__CONNECT:
                    {
                        int size = 0;
                        size += SlamiServerMarshaller.SizeOf(Instance);
                        size += StringMarshaller.SizeOf(SERVER_VERSION);
                        result = ch.Allocate(size);
                        // The request is freed once every argument has been read, and before the
                        // reply is written.
                        ch.Free(data);
                        SlamiServerMarshaller.Encode(result.Writer, Instance, ch, mBrokers);
                        StringMarshaller.Encode(result.Writer, SERVER_VERSION, ch);
                    }
                    break;
                case FunctionID.SLAMISERVER__REMOVE_REF:
                    {
                        Int32 amount = IntMarshaller.Decode(data.Reader, ch);
                        DecreaseReferenceCountLocked(amount);
                        // The empty reply still lets the client's synchronous Send return.
                        result = ch.Allocate(0);
                        ch.Free(data);
                    }
                    break;
                case FunctionID.SLAMISERVER_REGISTER_CLIENT:
                    {
                        string clientName = StringMarshaller.Decode(data.Reader, ch);
                        // The callback session is decoded into a proxy, so the server can call
                        // back to the client through it.
                        IClientSession clientSession = ClientSessionMarshaller.Decode(data.Reader, ch, mBrokers);
                        ch.Free(data);

                        // The implementation is called after the request buffer is freed, so only
                        // the decoded values remain.
                        IServerSession retVal = Instance.RegisterClient(clientName, clientSession);

                        int size = 0;
                        size += ServerSessionMarshaller.SizeOf(retVal);
                        result = ch.Allocate(size);
                        ServerSessionMarshaller.Encode(result.Writer, retVal, ch, mBrokers);
                    }
                    break;
                case FunctionID.SLAMISERVER_RIP_UNIT_CMD_NET_IP_2_BMM_RIP_UNIT_ID:
                    {
                        string ripUnitCmdNetIp = StringMarshaller.Decode(data.Reader, ch);
                        ch.Free(data);

                        string retVal = Instance.RipUnitCmdNetIp2BmmRipUnitId(ripUnitCmdNetIp);

                        int size = 0;
                        size += StringMarshaller.SizeOf(retVal);
                        result = ch.Allocate(size);
                        StringMarshaller.Encode(result.Writer, retVal, ch);
                    }
                    break;
                case FunctionID.SLAMISERVER_BMM_RIP_UNIT_ID_2_RIP_UNIT_CMD_NET_IP:
                    {
                        string ripUnitCmdId = StringMarshaller.Decode(data.Reader, ch);
                        ch.Free(data);

                        string retVal = Instance.BmmRipUnitId2RipUnitCmdNetIp(ripUnitCmdId);

                        int size = 0;
                        size += StringMarshaller.SizeOf(retVal);
                        result = ch.Allocate(size);
                        StringMarshaller.Encode(result.Writer, retVal, ch);
                    }
                    break;
                default:
                    // An unknown function id is fatal, and no reply is produced.
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
            }
            return result;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        /// <summary>
        /// The handler decides when the count reaches zero and the stub is removed. Calling
        /// DecreaseReferenceCount directly would bypass that.
        /// </summary>
        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(ISlamiServer));
        }
    }

    #endregion

    #region Marshaling

    /// <summary>
    /// The direction is reversed compared with the server marshaller. Client sessions live on the
    /// client, so the server holds proxies and the client owns stubs.
    /// </summary>
    public static class ClientSessionMarshaller
    {
        public static int SizeOf(IClientSession value)
        {
            return 4;
        }
        public static void Encode(System.IO.BinaryWriter toSend, IClientSession clientSession, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // On the server a client session is always a proxy to a stub on the client.
            if (ch.IsServer)
            {
                IProxy proxy = clientSession as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                // A client-local session gets a stub keyed by the instance, so repeated
                // registration reuses one stub id.
                IStub stub = ch.GetOrCreateStub(clientSession, typeof(IClientSession), (key, id, handler) => brokers.Slami.MakeClientSessionStub(key, id, handler, brokers, clientSession));
                toSend.Write(stub.Id);
            }
        }
        public static IClientSession Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IClientSession instance = null;
            int id = data.ReadInt32();
            if (ch.IsServer)
            {
                instance = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Slami.MakeClientSessionProxy(stubId, handler, brokers)) as IClientSession;
            }
            else
            {
                IStub stub = ch.GetStub(id);
                instance = brokers.Slami.GetClientSessionInstance(stub);
            }
            return instance;
        }
    }

    #endregion

    #region Proxy

    /// <summary>
    /// Server-side proxy for a client's callback session, used to push unit status updates.
    /// </summary>
    internal class ClientSessionProxy : IClientSession, IProxy
    {
        public int StubId { get; }

        private int mReferenceCount = 1;
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;

        internal ClientSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("slami");
        }

        ~ClientSessionProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
                // we may finalize the object in an unfortunate phase where the allocator is already destroyed -> throws error -> bad behaviour
            }
        }

        public void ReleaseReferences()
        {
            mDisposed = true;
            
            // notify server that we released all references, do it BEFORE removing the proxy, otherwise the connection can no longer be found
            if (mConnectionHandler.IsConnected)
            {
                ByteStream toSend = mConnectionHandler.Allocate(4 * 3 + 1);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.CLIENTSESSION__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream result = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(result);
            }
            // Remove this proxy from the list of active proxies
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                mReferenceCount++;
            }
        }

        /// <summary>
        /// Status updates are sent synchronously, so the caller blocks until the client has handled
        /// them.
        /// </summary>
        public void RipUnitInfoUpdate(List<RipUnitInfo> ripUnitInfo)
        {
            int size = 4 * 2 + 1;
            size += RipUnitInfoListMarshaller.SizeOf(ripUnitInfo);

            ByteStream toSend = mConnectionHandler.Allocate(size);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (Int32)FunctionID.CLIENTSESSION_RIP_UNIT_INFO_UPDATE, mConnectionHandler);
            RipUnitInfoListMarshaller.Encode(toSend.Writer, ripUnitInfo, mConnectionHandler, mBrokers);
            ByteStream data = mConnectionHandler.Send(toSend, true);
            // No null check is made here, because there is no return value to read. A lost
            // connection is ignored.
            mConnectionHandler.Free(data);
            GC.KeepAlive(this);
        }
    }

    #endregion

    #region Stub

    internal class ClientSessionStub : Ixvera.Proglibs.Ipc2.IStub
    {
        private readonly byte mModuleId;
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        internal IClientSession Instance { get; }

        private int mReferenceCount = 1;

        public int Id { get; }

        public object Key { get; }

        internal ClientSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IClientSession instance)
        {
            mModuleId = ch.GetModuleId("slami");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream result = null;
            ByteMarshaller.Decode(data.Reader, ch); // Discard module id
            Int32 methodId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID fId = (FunctionID)methodId;
            switch (fId)
            {
                case FunctionID.CLIENTSESSION__REMOVE_REF:
                    {
                        Int32 amount = IntMarshaller.Decode(data.Reader, ch);
                        DecreaseReferenceCountLocked(amount);
                        result = ch.Allocate(0);
                        ch.Free(data);
                    }
                    break;
                case FunctionID.CLIENTSESSION_RIP_UNIT_INFO_UPDATE:
                    {
                        List<RipUnitInfo> ripUnitInfo = RipUnitInfoListMarshaller.Decode(data.Reader, ch, mBrokers);
                        ch.Free(data);

                        // The client implementation runs before the empty reply is created, so
                        // exceptions there propagate out of Receive.
                        Instance.RipUnitInfoUpdate(ripUnitInfo);

                        result = ch.Allocate(0);
                    }
                    break;
                default:
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
            }
            return result;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(int amount)
        {
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IClientSession));
        }
    }

    #endregion

    #region Marshaling

    /// <summary>
    /// A server session is created on the server and referenced by the client, following the same
    /// direction as ISlamiServer.
    /// </summary>
    public static class ServerSessionMarshaller
    {
        public static int SizeOf(IServerSession value)
        {
            return 4;
        }
        public static void Encode(System.IO.BinaryWriter toSend, IServerSession serverSession, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                IProxy proxy = serverSession as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                IStub stub = ch.GetOrCreateStub(serverSession, typeof(IServerSession), (key, id, handler) => brokers.Slami.MakeServerSessionStub(key, id, handler, brokers, serverSession));
                toSend.Write(stub.Id);
            }
        }
        public static IServerSession Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IServerSession instance = null;
            int id = data.ReadInt32();
            if (!ch.IsServer)
            {
                instance = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Slami.MakeServerSessionProxy(stubId, handler, brokers)) as IServerSession;
            }
            else
            {
                IStub stub = ch.GetStub(id);
                instance = brokers.Slami.GetServerSessionInstance(stub);
            }
            return instance;
        }
    }

    #endregion
}
