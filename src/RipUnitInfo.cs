/*
 * Describes one rip unit by its command and data network addresses, identifier, state and master
 * flag, with value equality and a readable dump. Equality, hashing and ToString each handle a null
 * string separately, so all three must be updated together when a field is added.
 * RipUnitInfoMarshaller fixes the wire layout: three strings, then the state as an int, then the
 * bool. SizeOf, Encode and Decode must list the fields in the same order, or the peer reads
 * shifted data.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

// :flavor=cs:


namespace Ixvera.IFace.Slami {

	public class RipUnitInfo
	{
		public string RipUnitCmdNetIp { get; set; } = "";
		public string RipUnitDataNetIp { get; set; } = "";
		public string BmmRipUnitId { get; set; } = "";
		public  RipUnitState State { get; set; }
		public  bool IsMaster { get; set; }
		public RipUnitInfo()
		{
		}

		/// <summary>
		/// Copy constructor. Copying field by field is enough because strings are immutable and the
		/// other fields are value types. A null orig throws NullReferenceException.
		/// </summary>
		public RipUnitInfo(RipUnitInfo orig)
		{
			RipUnitCmdNetIp = orig.RipUnitCmdNetIp;
			RipUnitDataNetIp = orig.RipUnitDataNetIp;
			BmmRipUnitId = orig.BmmRipUnitId;
			State = orig.State;
			IsMaster = orig.IsMaster;
		}

        /// <summary>
        /// XORs the field hashes and skips null strings, so objects that are equal under == always
        /// hash alike. XOR also cancels duplicates: identical command and data addresses together
        /// contribute nothing.
        /// </summary>
        public override int GetHashCode()
        {
            int retVal = 0;
            if (RipUnitCmdNetIp != null)
            {
                retVal ^= RipUnitCmdNetIp.GetHashCode();
            }

            if (RipUnitDataNetIp != null)
            {
                retVal ^= RipUnitDataNetIp.GetHashCode();
            }

            if (BmmRipUnitId != null)
            {
                retVal ^= BmmRipUnitId.GetHashCode();
            }
            retVal ^= State.GetHashCode();
            retVal ^= IsMaster.GetHashCode();

            return retVal;
        }

        public override bool Equals(object obj)
        {
            // The type test guarantees the cast succeeds and returns false for null or other
            // types. Field comparison is left to ==.
            return (obj is RipUnitInfo) && (this == (RipUnitInfo)obj);
        }

        public static bool operator == (RipUnitInfo lhs, RipUnitInfo rhs)
        {
            bool retVal = true;
            // The same reference, including both sides null, is equal without comparing fields.
            if (Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // Here exactly one side is null, so the objects differ.
            if (Object.ReferenceEquals(lhs, null) || Object.ReferenceEquals(rhs, null))
            {
                return false;
            }

            // String == compares contents, and two null strings count as equal.
            retVal &= (lhs.RipUnitCmdNetIp == rhs.RipUnitCmdNetIp);
            retVal &= (lhs.RipUnitDataNetIp == rhs.RipUnitDataNetIp);
            retVal &= (lhs.BmmRipUnitId == rhs.BmmRipUnitId);
            retVal &= (lhs.State == rhs.State);
            retVal &= (lhs.IsMaster == rhs.IsMaster);

            return retVal;
        }

        public static bool operator != (RipUnitInfo lhs, RipUnitInfo rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Builds a semicolon-separated dump with snake_case keys. A null string is shown as 'none'
        /// rather than left blank.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("RipUnitInfo");
            if (RipUnitCmdNetIp != null)
            {
                builder.Append("; rip_unit_cmd_net_ip=");
                builder.Append(RipUnitCmdNetIp);
            }
            else
            {
                builder.Append("; rip_unit_cmd_net_ip='none'");
            }
            if (RipUnitDataNetIp != null)
            {
                builder.Append("; rip_unit_data_net_ip=");
                builder.Append(RipUnitDataNetIp);
            }
            else
            {
                builder.Append("; rip_unit_data_net_ip='none'");
            }
            if (BmmRipUnitId != null)
            {
                builder.Append("; bmm_rip_unit_id=");
                builder.Append(BmmRipUnitId);
            }
            else
            {
                builder.Append("; bmm_rip_unit_id='none'");
            }
            builder.Append("; state=");
            builder.Append(State.ToString());
            builder.Append("; is_master=");
            builder.Append(IsMaster.ToString());
            return builder.ToString();
        }


	}

	public static class RipUnitInfoMarshaller
	{
		/// <summary>
		/// Must add up exactly what Encode writes, because the list marshaller sums it to size the
		/// outgoing buffer.
		/// </summary>
		public static int SizeOf(RipUnitInfo value)
		{
			int retVal = 0;
			retVal += StringMarshaller.SizeOf(value.RipUnitCmdNetIp);
			retVal += StringMarshaller.SizeOf(value.RipUnitDataNetIp);
			retVal += StringMarshaller.SizeOf(value.BmmRipUnitId);
			retVal += RipUnitStateMarshaller.SizeOf(value.State);
			retVal += BoolMarshaller.SizeOf(value.IsMaster);
			return retVal;
		}

		public static void Encode(BinaryWriter toSend, RipUnitInfo item, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			StringMarshaller.Encode(toSend, item.RipUnitCmdNetIp, ch);
			StringMarshaller.Encode(toSend, item.RipUnitDataNetIp, ch);
			StringMarshaller.Encode(toSend, item.BmmRipUnitId, ch);
			RipUnitStateMarshaller.Encode(toSend, item.State, ch);
			BoolMarshaller.Encode(toSend, item.IsMaster, ch);
		}

        public static RipUnitInfo Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
			// Object initializers run in written order, so the fields are read in the same
			// sequence Encode wrote them.
			return new RipUnitInfo
                    {
					RipUnitCmdNetIp = StringMarshaller.Decode(data, ch),
					RipUnitDataNetIp = StringMarshaller.Decode(data, ch),
					BmmRipUnitId = StringMarshaller.Decode(data, ch),
					State = RipUnitStateMarshaller.Decode(data, ch),
					IsMaster = BoolMarshaller.Decode(data, ch),
			};
		}
	}
}
