using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:


namespace Ixvera.IFace.Slami {
	/// <summary>
	/// Sent as its int value, so members must not be reordered or inserted in the middle.
	/// </summary>
	public enum RipUnitState
	{
		Ok,
		NotConnected,
		ErrorSoftwareVersionMismatch,
		InstallingSoftware,
		InstallingSoftwareVeryLong,
		ErrorDatapathPhysical,
		ErrorDatapathLogical,
		ErrorInternalNetworkPhysical
	}

	public static class RipUnitStateMarshaller
	{
		public static int SizeOf(RipUnitState value)
		{
			return sizeof(int); // IPC does not support enum marshalling
		}

		public static void Encode(BinaryWriter toSend, RipUnitState value, ConnectionHandler ch)
		{
			toSend.Write((int)value); // IPC does not support enum marshalling !!!
		}

		public static RipUnitState Decode(BinaryReader data, ConnectionHandler ch)
		{
			// Out-of-range ints are cast without check and give an undefined member.
			return (RipUnitState)(data.ReadInt32()); // IPC does not support enum marshalling !!!
		}
	}
}
