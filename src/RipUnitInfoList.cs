using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:

namespace Ixvera.IFace.Slami {
}
