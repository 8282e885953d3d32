// IInterfaceBrokers.cs
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Slami
{
	public interface IInterfaceBrokers
	{
		/// <summary>
		/// Broker that the marshallers call to make and resolve reply-handler stubs and proxies.
		/// </summary>
		InterfaceBroker Slami { get; }
	}
}
