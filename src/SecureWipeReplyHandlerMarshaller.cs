/*
 * Sends a reply handler across the connection as a single int id instead of its data. The client
 * side registers its local handler as a stub and sends the stub id. The server side turns that id
 * into a proxy whose calls travel back to the stub. In the other direction, a server-held proxy
 * goes out as its StubId, and the client maps that id back to the original instance.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:
namespace Ixvera.IFace.Slami
{
    public static class SecureWipeReplyHandlerMarshaller
	{
        public static int SizeOf(ISecureWipeReplyHandler value)
        {
            return sizeof(int); // for now just 1 int
        }

        // Encoding methods for client (which encodes references to server data).
		public static void Encode(BinaryWriter toSend, ISecureWipeReplyHandler secureWipeReplyHandler, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// On the server, the handler must be a proxy from an earlier Decode; its StubId names
			// the client object.
			if (ch.IsServer)
			{
				IProxy proxy = (secureWipeReplyHandler as IProxy);
				toSend.Write(proxy.StubId);
				return;
			}
			IStub stub = ch.GetOrCreateStub(secureWipeReplyHandler, typeof(ISecureWipeReplyHandler),
					(key, id, handler) => brokers.Slami.MakeSecureWipeReplyHandlerStub(key, id, handler, brokers, secureWipeReplyHandler));

			toSend.Write(stub.Id);
		}

		// Decoding methods for client (which decodes references to client data).
		public static ISecureWipeReplyHandler Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			ISecureWipeReplyHandler arg = null;

			int id = data.ReadInt32();
			if (ch.IsServer)
			{
				arg = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Slami.MakeSecureWipeReplyHandlerProxy(stubId, handler, brokers)) as ISecureWipeReplyHandler;
			}
			else
			{
				IStub stub = ch.GetStub(id);
				arg = brokers.Slami.GetSecureWipeReplyHandlerInstance(stub);
			}

			return arg;
		}
	}
}
