/*
 * Marshals a string list as an Int32 count followed by each string in order, and decodes it the
 * same way. SizeOf must stay equal to what Encode writes.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;

// :flavor=cs:
namespace Ixvera.IFace.Slami {
	public static class StringListMarshaller
	{
		/// <summary>
		/// An empty list needs 4 bytes, only the zero count. A null list throws in the foreach.
		/// </summary>
		public static int SizeOf(List< string > value)
		{
			int retVal = 0;
			//Size of size.
			retVal += sizeof(int);

			//Size of object(s).
			foreach (var i in value)
			{
				retVal += StringMarshaller.SizeOf(i);
			}
			return retVal;
		}

		public static void Encode(BinaryWriter toSend, List< string > stringList, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			var stringListCopy = new List< string >(stringList);

			//Encode size.
			int size = stringListCopy.Count;
			toSend.Write(size);

			//Encode object(s).
			foreach (var i in stringListCopy)
			{
				StringMarshaller.Encode(toSend, i, ch);
			}
		}

		public static List< string > Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{


			//Decode size.
			int size = data.ReadInt32();
			// The count is read from the stream. Zero gives an empty list, and a negative value
			// throws ArgumentOutOfRangeException.
			var stringList = new List< string >(size);

			//Decode object(s).
			for (int i = 0; i < size; i++)
			{
				stringList.Add(StringMarshaller.Decode(data,ch));
			}
			return stringList;
		}
	}
}
