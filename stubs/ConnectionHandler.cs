// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// One TCP connection with its stubs and proxies. A frame is the payload's length (4 bytes), a
    /// sequence number (4 bytes) and its kind (1 byte), then the payload. One reader thread takes
    /// the frames; each request runs on a thread of its own, so a stub may call the other side
    /// while that side waits for its own reply.
    /// </summary>
    public class ConnectionHandler
    {
        private const byte Request = 0;
        private const byte Reply = 1;
        /// <summary>
        /// Answers a request that found no stub or whose stub threw.
        /// </summary>
        private const byte Failure = 2;

        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly List<string> mModuleNames;
        private readonly Dictionary<int, TaskCompletionSource<byte[]>> mPending = new Dictionary<int, TaskCompletionSource<byte[]>>();
        private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
        private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
        /// <summary>
        /// Held weakly, so that a proxy nobody uses any more is finalized and releases its stub.
        /// </summary>
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private int mLastSequence;
        private int mNextStubId = 1;
        private volatile bool mConnected = true;

        internal ConnectionHandler(TcpClient client, bool isServer, List<string> moduleNames)
        {
            mClient = client;
            mClient.NoDelay = true;
            mStream = client.GetStream();
            IsServer = isServer;
            mModuleNames = moduleNames;
        }

        public bool IsServer { get; }

        public bool IsConnected
        {
            get { return mConnected; }
        }

        /// <summary>
        /// 0 is the global module; the names in this side's module list follow from 1.
        /// </summary>
        public byte GetModuleId(string name)
        {
            return (byte)(mModuleNames.IndexOf(name) + 1);
        }

        /// <summary>
        /// A stream to write a message into; size is its initial capacity, and it grows.
        /// </summary>
        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream stream)
        {
            stream?.Dispose();
        }

        /// <summary>
        /// Sends data as a request. With waitForReply it blocks until the reply comes and returns
        /// it, or null when the connection is lost or the other side could not dispatch the request.
        /// </summary>
        public ByteStream Send(ByteStream data, bool waitForReply)
        {
            var reply = new TaskCompletionSource<byte[]>();
            int sequence;
            lock (mPending)
            {
                if (!mConnected)
                {
                    return null;
                }
                sequence = ++mLastSequence;
                if (waitForReply)
                {
                    mPending.Add(sequence, reply);
                }
            }
            WriteFrame(sequence, Request, data.ToArray());
            byte[] bytes = waitForReply ? reply.Task.Result : null;
            return bytes == null ? null : new ByteStream(new MemoryStream(bytes));
        }

        /// <summary>
        /// The stub held for (key, type) with its count increased, or a new one from factory.
        /// </summary>
        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            lock (mStubs)
            {
                if (mStubsByKey.TryGetValue((key, type), out IStub stub))
                {
                    stub.IncreaseReferenceCount();
                    return stub;
                }
                return AddStub(key, type, factory, mNextStubId++);
            }
        }

        /// <summary>
        /// Makes the stub with the given id and holds it under its id and under (key, type).
        /// </summary>
        internal IStub AddStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory, int id)
        {
            lock (mStubs)
            {
                IStub stub = factory(key, id, this);
                mStubs[id] = stub;
                mStubsByKey[(key, type)] = stub;
                return stub;
            }
        }

        /// <summary>
        /// The stub with that id, or null.
        /// </summary>
        public IStub GetStub(int id)
        {
            lock (mStubs)
            {
                mStubs.TryGetValue(id, out IStub stub);
                return stub;
            }
        }

        /// <summary>
        /// Drops the stub when its count reaches 0.
        /// </summary>
        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mStubs)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                {
                    mStubs.Remove(stub.Id);
                    mStubsByKey.Remove((stub.Key, type));
                }
            }
        }

        /// <summary>
        /// The proxy held for that stub id with its count increased, or a new one from factory.
        /// </summary>
        public IProxy GetOrCreateProxy(int id, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(id, out WeakReference<IProxy> held) && held.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(id, this);
                mProxies[id] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int id)
        {
            lock (mProxies)
            {
                mProxies.Remove(id);
            }
        }

        internal void Start()
        {
            new Thread(ReadFrames) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the connection; the Sends that wait for a reply return null.
        /// </summary>
        internal void Close()
        {
            List<TaskCompletionSource<byte[]>> waiting;
            lock (mPending)
            {
                mConnected = false;
                waiting = new List<TaskCompletionSource<byte[]>>(mPending.Values);
                mPending.Clear();
            }
            mClient.Close();
            foreach (var reply in waiting)
            {
                reply.SetResult(null);
            }
        }

        private void ReadFrames()
        {
            var reader = new BinaryReader(mStream);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    int sequence = reader.ReadInt32();
                    byte kind = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(length);
                    if (payload.Length < length)
                    {
                        break;
                    }
                    if (kind == Request)
                    {
                        new Thread(() => Dispatch(sequence, payload)) { IsBackground = true }.Start();
                        continue;
                    }
                    TaskCompletionSource<byte[]> reply;
                    lock (mPending)
                    {
                        mPending.Remove(sequence, out reply);
                    }
                    reply?.SetResult(kind == Reply ? payload : null);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The connection was closed on this side or lost.
            }
            Close();
        }

        /// <summary>
        /// Hands the request to the stub named by its first 4 bytes and sends back what it returns.
        /// </summary>
        private void Dispatch(int sequence, byte[] payload)
        {
            byte[] reply = null;
            try
            {
                var data = new ByteStream(new MemoryStream(payload));
                IStub stub = GetStub(IntMarshaller.Decode(data.Reader, this));
                reply = stub?.Receive(data, this)?.ToArray();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            WriteFrame(sequence, reply == null ? Failure : Reply, reply ?? Array.Empty<byte>());
        }

        private void WriteFrame(int sequence, byte kind, byte[] payload)
        {
            var frame = new MemoryStream(9 + payload.Length);
            var writer = new BinaryWriter(frame);
            writer.Write(payload.Length);
            writer.Write(sequence);
            writer.Write(kind);
            writer.Write(payload);
            try
            {
                lock (mStream)
                {
                    mStream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }
    }
}
