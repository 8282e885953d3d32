/*
 * Stands in for a reply handler that lives on the peer and turns Done calls into messages on the
 * connection. Each message starts with the stub id, the module id byte and a function id, followed
 * by the arguments. References are counted locally and handed back in one REMOVE_REF message when
 * ReleaseReferences runs, either explicitly or from the finalizer. After that, the proxy leaves
 * the connection's proxy table.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:
namespace Ixvera.IFace.Slami
{

    internal class SecureWipeReplyHandlerProxy : ISecureWipeReplyHandler, IProxy
    {
        public int StubId { get; }
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;

        /// <summary>
        /// Starts at 1 for the reference that created the proxy; each later acquisition adds one.
        /// </summary>
        private int mReferenceCount = 1;
        private byte mModuleId;

        internal SecureWipeReplyHandlerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            this.StubId = stubId;
            this.mConnectionHandler = connectionHandler;
            this.mBrokers = brokers;
            // Resolved once here and written into every outgoing message after the stub id.
            this.mModuleId = this.mConnectionHandler.GetModuleId("slami");
        }

        ~SecureWipeReplyHandlerProxy()
        {
            // Exceptions are swallowed because one escaping a finalizer would terminate the
            // process.
            try
            {
                if (!mDisposed)
                {
                    this.ReleaseReferences();
                }
            }
            catch (System.Exception)
            {
                // Nothing to do when exception is raised in finalize.
                return;
            }
        }

        public void ReleaseReferences()
        {
            // Set first so that a later finalizer run sees the proxy as released and sends nothing
            // again.
            mDisposed = true;

            if (mConnectionHandler.IsConnected)
            {
               // Four ints and one byte: 4 + 1 + 4 + 4 = 13 bytes.
               const int argumentSize = 4 + 1 // stub id and module id
               + 4 + 4; //removed reference count
               ByteStream toSend = mConnectionHandler.Allocate(argumentSize);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SECUREWIPEREPLYHANDLER__REMOVE_REF, mConnectionHandler);

                // The whole count goes in one message; a proxy acquired three times sends 3.
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                var result = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(result);
            }

            // Runs whether or not the connection is up.
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                mReferenceCount++;
            }
        }

         public void Done(string ripUnitId, SecureWipeResult result)
         {
             // Size of the argument(s).
             int argumentSize = 4 + 1 // the id and module size...
               + StringMarshaller.SizeOf(ripUnitId) + SecureWipeResultMarshaller.SizeOf(result);

             var toSend = mConnectionHandler.Allocate(argumentSize);

             IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
             ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);

             // Target method and log encoding of arguments.
             IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SECUREWIPEREPLYHANDLER_DONE, mConnectionHandler);

             StringMarshaller.Encode(toSend.Writer, ripUnitId, mConnectionHandler);

             SecureWipeResultMarshaller.Encode(toSend.Writer, result, mConnectionHandler);

             // Transmit no data.
             var response = mConnectionHandler.Send(toSend, true);
             mConnectionHandler.Free(response);

             // Keeps the proxy reachable until the send completes, so the finalizer cannot release
             // the remote reference in the middle of the call.
             System.GC.KeepAlive(this);
         }

    }
}
