/*
 * Callback passed to SecureWipeRipUnits; Done delivers a wipe result for one rip unit id.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using T = Ixvera.IFace.Slami;
namespace Ixvera.IFace.Slami {
    public interface ISecureWipeReplyHandler
    {
        void Done(string ripUnitId, T.SecureWipeResult result);
    }
}
