/*
 * Server-session operations: unregister, start without installing rip units, remove one unit, or
 * wipe several and report through a reply handler.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using T = Ixvera.IFace.Slami;
namespace Ixvera.IFace.Slami {
    public interface IServerSession
    {
        void UnregisterClient();
        void StartupWithoutInstallingRipUnits();
        void RemoveRipUnit(string ripUnitId);
        void SecureWipeRipUnits(List< string > ripUnitIds, ISecureWipeReplyHandler replyHandler);
    }
}
