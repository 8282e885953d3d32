/*
 * Declares the three calls a Slami server offers: registering a client session and two
 * string-to-string lookups between rip-unit identifiers.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using T = Ixvera.IFace.Slami;
namespace Ixvera.IFace.Slami {
    public interface ISlamiServer
    {
        IServerSession RegisterClient(string clientName, IClientSession clientSession);
        string RipUnitCmdNetIp2BmmRipUnitId(string ripUnitCmdNetIp);
        string BmmRipUnitId2RipUnitCmdNetIp(string ripUnitCmdId);
    }
}
