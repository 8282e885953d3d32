/*
 * Receives messages for a local IServerSession and dispatches them on the function id. Each case
 * decodes its arguments in the order the proxy wrote them, frees the request buffer, calls
 * Instance and returns an empty reply. REMOVE_REF instead lowers the reference count through the
 * connection.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:
namespace Ixvera.IFace.Slami
{

    internal class ServerSessionStub : IStub
    {
        public int Id { get; }

        public object Key { get; }
        internal IServerSession Instance { get; }

        private readonly byte mModuleId;

        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        /// <summary>
        /// Starts at 1 to match the count a new proxy holds.
        /// </summary>
        private int mReferenceCount = 1;

        internal ServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            this.mModuleId = ch.GetModuleId("slami");
            this.Key = key;
            this.Id = id;
            this.mConnection = ch;
            this.mBrokers = brokers;
            this.Instance = instance;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream retVal = null;
            // Discards the module byte; the int that follows names the operation.
            ByteMarshaller.Decode(data.Reader, ch);
            int methodId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID fId = (FunctionID)methodId;
            switch (fId)
            {
                case FunctionID.SERVERSESSION__REMOVE_REF:
                {
                    // The amount is the proxy's whole reference count, released in one step.
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    retVal = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.SERVERSESSION_UNREGISTER_CLIENT:
                {
                    // There are no arguments, so the buffer is freed before calling the instance.
                    ch.Free(data);
                    Instance.UnregisterClient();

                    retVal = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_STARTUP_WITHOUT_INSTALLING_RIP_UNITS:
                {
                    ch.Free(data);
                    Instance.StartupWithoutInstallingRipUnits();

                    retVal = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_REMOVE_RIP_UNIT:
                {
                    // Must be decoded before Free hands the buffer back.
                    string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
                    ch.Free(data);
                    Instance.RemoveRipUnit(ripUnitId);

                    retVal = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_SECURE_WIPE_RIP_UNITS:
                {
                    System.Collections.Generic.List<string> ripUnitIds = StringListMarshaller.Decode(data.Reader, ch, mBrokers);
                    // On a server connection, the decoded id becomes a proxy through which
                    // Instance can reach the client's handler.
                    ISecureWipeReplyHandler replyHandler = SecureWipeReplyHandlerMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.SecureWipeRipUnits(ripUnitIds, replyHandler);

                    // A zero-size reply acknowledges the call and carries no result data.
                    retVal = ch.Allocate(0);
                    break;
                }

                default:
                    // Unknown ids are fatal, and retVal remains null.
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
             }
             return retVal;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        public int DecreaseReferenceCount(int amount)
        {
            // Returns what remains. Releasing 2 from a count of 2 leaves 0, and going negative
            // trips the assertion.
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0,"Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(int amount)
        {
           // Goes through the connection, passing the interface type, rather than adjusting the
           // count directly.
           mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServerSession));
        }

    }
}
