// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project.
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// A 4-byte little-endian int.
    /// </summary>
    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter writer, int value, ConnectionHandler ch)
        {
            writer.Write(value);
        }

        public static int Decode(BinaryReader reader, ConnectionHandler ch)
        {
            return reader.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter writer, byte value, ConnectionHandler ch)
        {
            writer.Write(value);
        }

        public static byte Decode(BinaryReader reader, ConnectionHandler ch)
        {
            return reader.ReadByte();
        }
    }

    /// <summary>
    /// One byte, 1 for true.
    /// </summary>
    public static class BoolMarshaller
    {
        public static int SizeOf(bool value)
        {
            return 1;
        }

        public static void Encode(BinaryWriter writer, bool value, ConnectionHandler ch)
        {
            writer.Write(value);
        }

        public static bool Decode(BinaryReader reader, ConnectionHandler ch)
        {
            return reader.ReadBoolean();
        }
    }

    /// <summary>
    /// The UTF-8 byte count as 4 bytes, then the bytes; null is the count -1.
    /// </summary>
    public static class StringMarshaller
    {
        public static int SizeOf(string value)
        {
            return sizeof(int) + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
        }

        public static void Encode(BinaryWriter writer, string value, ConnectionHandler ch)
        {
            if (value == null)
            {
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public static string Decode(BinaryReader reader, ConnectionHandler ch)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }
    }
}
