using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:


namespace Ixvera.IFace.Slami {
	/// <summary>
	/// Wire values are 0, 1 and 2 in member order; reordering breaks the other side.
	/// </summary>
	public enum SecureWipeResult
	{
		Success,
		SecureWipeNotAvailable,
		Failed
	}

	public static class SecureWipeResultMarshaller
	{
		public static int SizeOf(SecureWipeResult value)
		{
			return sizeof(int); // IPC does not support enum marshalling
		}

		public static void Encode(BinaryWriter toSend, SecureWipeResult value, ConnectionHandler ch)
		{
			toSend.Write((int)value); // IPC does not support enum marshalling !!!
		}

		public static SecureWipeResult Decode(BinaryReader data, ConnectionHandler ch)
		{
			// No range check; an unknown int yields an unnamed enum value.
			return (SecureWipeResult)(data.ReadInt32()); // IPC does not support enum marshalling !!!
		}
	}
}
