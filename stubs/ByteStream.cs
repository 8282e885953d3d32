// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project.
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// A message buffer: a request or reply is written through Writer and read through Reader.
    /// </summary>
    public class ByteStream
    {
        private readonly MemoryStream mBuffer;

        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }

        internal ByteStream(MemoryStream buffer)
        {
            mBuffer = buffer;
            Writer = new BinaryWriter(buffer);
            Reader = new BinaryReader(buffer);
        }

        internal byte[] ToArray()
        {
            return mBuffer.ToArray();
        }

        internal void Dispose()
        {
            mBuffer.Dispose();
        }
    }
}
