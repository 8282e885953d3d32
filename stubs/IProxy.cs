// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project.
namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Local object that forwards calls to the stub with id StubId on the other side.
    /// </summary>
    public interface IProxy
    {
        int StubId { get; }
        void IncreaseReferenceCount();
        /// <summary>
        /// Tells the stub that all references held by this proxy are gone.
        /// </summary>
        void ReleaseReferences();
    }
}
