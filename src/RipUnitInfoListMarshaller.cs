/*
 * Writes a RipUnitInfo list as an Int32 count followed by each element in list order, and reads it
 * back the same way. An empty list becomes only the 4-byte count of zero.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;

// :flavor=cs:
namespace Ixvera.IFace.Slami {
	public static class RipUnitInfoListMarshaller
	{
		public static int SizeOf(List< RipUnitInfo > value)
		{
			int retVal = 0;
			//Size of size.
			retVal += sizeof(int);

			//Size of object(s).
			foreach (var i in value)
			{
				retVal += RipUnitInfoMarshaller.SizeOf(i);
			}
			return retVal;
		}

		public static void Encode(BinaryWriter toSend, List< RipUnitInfo > ripUnitInfoList, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// The count and the elements come from one copy, so the prefix matches the number of
			// items written.
			var ripUnitInfoListCopy = new List< RipUnitInfo >(ripUnitInfoList);

			//Encode size.
			int size = ripUnitInfoListCopy.Count;
			toSend.Write(size);

			//Encode object(s).
			foreach (var i in ripUnitInfoListCopy)
			{
				RipUnitInfoMarshaller.Encode(toSend, i, ch, brokers);
			}
		}

		public static List< RipUnitInfo > Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{


			//Decode size.
			int size = data.ReadInt32();
			// The decoded count sets the initial capacity. Zero gives an empty list, and a
			// negative value makes the List constructor throw ArgumentOutOfRangeException.
			var ripUnitInfoList = new List< RipUnitInfo >(size);

			//Decode object(s).
			for (int i = 0; i < size; i++)
			{
				ripUnitInfoList.Add(RipUnitInfoMarshaller.Decode(data,ch,brokers));
			}
			return ripUnitInfoList;
		}
	}
}
