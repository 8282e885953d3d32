/*
 * Receives messages aimed at a local reply handler and turns them into calls on Instance. Receive
 * reads the module byte and the function id. It then either lowers the reference count by the
 * amount a proxy returned, or decodes Done's arguments and invokes the handler. In both cases it
 * answers with an empty buffer.
 */
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:
namespace Ixvera.IFace.Slami
{

    internal class SecureWipeReplyHandlerStub : IStub
    {
        public int Id { get; }

        public object Key { get; }
        internal ISecureWipeReplyHandler Instance { get; }

        private readonly byte mModuleId;

        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;

        /// <summary>
        /// Starts at 1, matching the proxy's initial count of 1.
        /// </summary>
        private int mReferenceCount = 1;

        internal SecureWipeReplyHandlerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ISecureWipeReplyHandler instance)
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
            // The module byte is consumed and ignored; the int after it selects the method.
            ByteMarshaller.Decode(data.Reader, ch);
            int methodId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID fId = (FunctionID)methodId;
            switch (fId)
            {
                case FunctionID.SECUREWIPEREPLYHANDLER__REMOVE_REF:
                {
                    int amount = IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(amount);
                    retVal = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.SECUREWIPEREPLYHANDLER_DONE:
                {
                    string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
                    SecureWipeResult result = SecureWipeResultMarshaller.Decode(data.Reader, ch);
                    // All arguments are decoded before the buffer is freed, and the handler runs
                    // only after that.
                    ch.Free(data);
                    Instance.Done(ripUnitId, result);

                    retVal = ch.Allocate(0);
                    break;
                }

                default:
                    // Unknown function ids are fatal, and retVal stays null.
                    Dus.Fatal("Unsupported method: " + methodId);
                    break;
             }
             return retVal;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Returns the remaining count. For example, 3 minus an amount of 3 leaves 0, and anything
        /// below 0 trips the assertion.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0,"Negative reference count");
            return mReferenceCount;
        }

        private void DecreaseReferenceCountLocked(int amount)
        {
           // Routed through the connection together with the interface type, rather than changing
           // the count directly.
           mConnection.DecreaseStubReferenceCount(this, amount, typeof(ISecureWipeReplyHandler));
        }

    }
}
