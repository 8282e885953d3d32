// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project.
namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Receives the requests sent to its id and calls the local object it was made for (Key).
    /// </summary>
    public interface IStub
    {
        int Id { get; }
        object Key { get; }
        bool LogCall(int methodId);
        /// <summary>
        /// Gets a request with its stub id already read; returns the reply.
        /// </summary>
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        /// <summary>
        /// Returns the count left.
        /// </summary>
        int DecreaseReferenceCount(int amount);
    }
}
