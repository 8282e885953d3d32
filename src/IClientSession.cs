/*
 * Declares the client callback that receives a list of RipUnitInfo records.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using T = Ixvera.IFace.Slami;
namespace Ixvera.IFace.Slami {
    public interface IClientSession
    {
        void RipUnitInfoUpdate(List< RipUnitInfo > ripUnitInfo);
    }
}
