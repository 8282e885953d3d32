/*
 * Creates the proxies and stubs for the four remote interfaces in this program. A proxy stands for
 * an object on the peer, and a stub wraps a local object. The marshallers use the Make*Proxy
 * methods on the side that receives a stub id, and the Make*Stub methods on the side that owns the
 * object. The Get*Instance methods turn a received stub id back into that local object. Every
 * member is virtual, so a subclass can substitute its own proxy or stub types.
 */
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Slami
{
    public class InterfaceBroker
    {
        /// <summary>
        /// id is the peer's stub id read off the wire; the proxy writes it first in every call so
        /// the peer can route the call to that stub.
        /// </summary>
        public virtual IProxy MakeSlamiServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new SlamiServerProxy(id, ch, brokers);
        }
        /// <summary>
        /// key is the local object handed to GetOrCreateStub, and id is the number sent to the peer
        /// in its place.
        /// </summary>
        public virtual IStub MakeSlamiServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ISlamiServer instance)
        {
            return new SlamiServerStub(key, id, ch, brokers, instance);
        }
        /// <summary>
        /// The stub must be a SlamiServerStub, since any other type makes the as-cast null and the
        /// property access throw.
        /// </summary>
        public virtual ISlamiServer GetSlamiServerInstance(IStub stub)
        {
            return (stub as SlamiServerStub).Instance;
        }
        /// <summary>
        /// Client sessions go the other way: the server side builds their proxies and the client
        /// side their stubs.
        /// </summary>
        public virtual IProxy MakeClientSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new ClientSessionProxy(id, ch, brokers);
        }
        public virtual IStub MakeClientSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IClientSession instance)
        {
            return new ClientSessionStub(key, id, ch, brokers, instance);
        }
        public virtual IClientSession GetClientSessionInstance(IStub stub)
        {
            return (stub as ClientSessionStub).Instance;
        }
        public virtual IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new ServerSessionProxy(id, ch, brokers);
        }
        public virtual IStub MakeServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            return new ServerSessionStub(key, id, ch, brokers, instance);
        }
        public virtual IServerSession GetServerSessionInstance(IStub stub)
        {
            return (stub as ServerSessionStub).Instance;
        }
        public virtual IProxy MakeSecureWipeReplyHandlerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new SecureWipeReplyHandlerProxy(id, ch, brokers);
        }
        public virtual IStub MakeSecureWipeReplyHandlerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ISecureWipeReplyHandler instance)
        {
            return new SecureWipeReplyHandlerStub(key, id, ch, brokers, instance);
        }
        public virtual ISecureWipeReplyHandler GetSecureWipeReplyHandlerInstance(IStub stub)
        {
            return (stub as SecureWipeReplyHandlerStub).Instance;
        }
    }
}
