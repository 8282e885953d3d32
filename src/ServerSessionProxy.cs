/*
 * Forwards IServerSession calls to the session object behind StubId on the peer. Each method
 * allocates a buffer and writes the stub id, the module id byte, the function id and its
 * arguments. It then sends the buffer and frees the response, since no operation returns a value.
 * SecureWipeRipUnits also turns the reply handler into a stub id so the peer can call Done back.
 * References are counted locally, returned in one REMOVE_REF message, and the proxy is then
 * removed from the connection's table.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:
namespace Ixvera.IFace.Slami
{

    internal class ServerSessionProxy : IServerSession, IProxy
    {
        public int StubId { get; }
        private bool mDisposed = false;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;

        /// <summary>
        /// One reference is held from creation; IncreaseReferenceCount adds more, and
        /// ReleaseReferences hands the total back.
        /// </summary>
        private int mReferenceCount = 1;
        private byte mModuleId;

        internal ServerSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            this.StubId = stubId;
            this.mConnectionHandler = connectionHandler;
            this.mBrokers = brokers;
            // Looked up once; the byte is written into every message right after the stub id.
            this.mModuleId = this.mConnectionHandler.GetModuleId("slami");
        }

        ~ServerSessionProxy()
        {
            // A release that throws during finalization is ignored, since an escaping exception
            // would end the process.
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
            // Marked first so the finalizer, which still runs later, skips a second release.
            mDisposed = true;

            // With no connection nothing is sent, but the proxy is still removed locally below.
            if (mConnectionHandler.IsConnected)
            {
               // Stub id, module byte, function id and count: 4 + 1 + 4 + 4 = 13 bytes.
               const int argumentSize = 4 + 1 // stub id and module id
               + 4 + 4; //removed reference count
               ByteStream toSend = mConnectionHandler.Allocate(argumentSize);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION__REMOVE_REF, mConnectionHandler);

                // Sends the total in one go; after two IncreaseReferenceCount calls this is 3.
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                var result = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(result);
            }

            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            // Guards the counter against concurrent increments.
            lock (this)
            {
                mReferenceCount++;
            }
        }

         public void UnregisterClient()
         {
             // Size of the argument(s).
             int argumentSize = 4 + 1 //  the id and module size...
               ;

             var toSend = mConnectionHandler.Allocate(argumentSize);

             IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
             ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);

             // Target method and log encoding of arguments.
             IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_UNREGISTER_CLIENT, mConnectionHandler);

             // Transmit no data.
             var response = mConnectionHandler.Send(toSend, true);
             mConnectionHandler.Free(response);

             // Keeps the proxy alive past Send, so its finalizer cannot release the server
             // reference while the call is still in flight.
             System.GC.KeepAlive(this);
         }

         public void StartupWithoutInstallingRipUnits()
         {
             // Size of the argument(s).
             int argumentSize = 4 + 1 //  the id and module size...
               ;

             var toSend = mConnectionHandler.Allocate(argumentSize);

             IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
             ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);

             // Target method and log encoding of arguments.
             IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_STARTUP_WITHOUT_INSTALLING_RIP_UNITS, mConnectionHandler);

             // Transmit no data.
             var response = mConnectionHandler.Send(toSend, true);
             mConnectionHandler.Free(response);

             System.GC.KeepAlive(this);
         }

         /// <summary>
         /// The id is written as a marshalled string after the function id, and the stub decodes it
         /// in that position.
         /// </summary>
         public void RemoveRipUnit(string ripUnitId)
         {
             // Size of the argument(s).
             int argumentSize = 4 + 1 //  the id and module size...
               + StringMarshaller.SizeOf(ripUnitId);

             var toSend = mConnectionHandler.Allocate(argumentSize);

             IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
             ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);

             // Target method and log encoding of arguments.
             IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_REMOVE_RIP_UNIT, mConnectionHandler);

             StringMarshaller.Encode(toSend.Writer, ripUnitId, mConnectionHandler);

             // Transmit no data.
             var response = mConnectionHandler.Send(toSend, true);
             mConnectionHandler.Free(response);

             System.GC.KeepAlive(this);
         }

         /// <summary>
         /// Arguments are written in order, the id list first and then the handler reference; the
         /// stub reads them in the same order.
         /// </summary>
         public void SecureWipeRipUnits(System.Collections.Generic.List<string> ripUnitIds, ISecureWipeReplyHandler replyHandler)
         {
             // Size of the argument(s).
             int argumentSize = 4 + 1 // the id and module size...
                        + StringListMarshaller.SizeOf(ripUnitIds) + SecureWipeReplyHandlerMarshaller.SizeOf(replyHandler);

             var toSend = mConnectionHandler.Allocate(argumentSize);

             IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
             ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);

             // Target method and log encoding of arguments.
             IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVERSESSION_SECURE_WIPE_RIP_UNITS, mConnectionHandler);

             // Encode the arguments with IPC 2.
             StringListMarshaller.Encode(toSend.Writer, ripUnitIds, mConnectionHandler, mBrokers);
             // On a client connection, this gets or creates a stub for replyHandler and writes the
             // stub's id.
             SecureWipeReplyHandlerMarshaller.Encode(toSend.Writer, replyHandler, mConnectionHandler, mBrokers);

             // Transmit no data.
             var response = mConnectionHandler.Send(toSend, true);
             mConnectionHandler.Free(response);

             // Both objects stay reachable until after Send, so neither can be collected while its
             // id is on the wire.
             System.GC.KeepAlive(replyHandler);
             System.GC.KeepAlive(this);
         }

    }
}
