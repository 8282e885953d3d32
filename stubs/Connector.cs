// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2), written for this project: a
// service talks over TCP on the port set by the environment variable IPC2_PORT_<name>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// Base of a service's connector: the server side listens on the service's port, the client
    /// side connects to it, and each connection gets a ConnectionHandler.
    /// </summary>
    public class Connector
    {
        /// <summary>
        /// The port when IPC2_PORT_&lt;name&gt; is not set.
        /// </summary>
        private const int DefaultPort = 47400;

        private string mProtocolChksum;
        private volatile TcpListener mListener;

        /// <summary>
        /// The server sends the checksum first on every connection it accepts.
        /// </summary>
        public void SetProtocolChksum(string chksum)
        {
            mProtocolChksum = chksum;
        }

        /// <summary>
        /// Listens on the service's port, on loopback only unless allowRemote is true. Each accepted
        /// connection gets the interface's stub with id 0, held under (instance, interfaceType).
        /// </summary>
        public void RegisterServerImpl(string name, bool allowRemote, Type interfaceType, object instance, Func<object, int, ConnectionHandler, IStub> makeStub, List<string> moduleNames)
        {
            UnregisterServerImpl();
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, GetPort(name));
            listener.Start();
            mListener = listener;
            string greeting = mProtocolChksum;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        var handler = new ConnectionHandler(client, true, moduleNames);
                        handler.AddStub(instance, interfaceType, makeStub, 0);
                        try
                        {
                            StringMarshaller.Encode(new BinaryWriter(client.GetStream()), greeting, handler);
                            handler.Start();
                        }
                        catch (IOException)
                        {
                            handler.Close();
                        }
                    }
                }
                catch (Exception) when (mListener != listener)
                {
                    // UnregisterServerImpl stopped the listener.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops accepting connections; those already open stay.
        /// </summary>
        public void UnregisterServerImpl()
        {
            TcpListener listener = mListener;
            mListener = null;
            listener?.Stop();
        }

        /// <summary>
        /// Connects to the service's port on host (null: localhost) and reads the server's greeting.
        /// </summary>
        public ConnectionHandler ConnectImpl(string name, string host, List<string> moduleNames)
        {
            var client = new TcpClient(host ?? "localhost", GetPort(name));
            var handler = new ConnectionHandler(client, false, moduleNames);
            StringMarshaller.Decode(new BinaryReader(client.GetStream()), handler);
            handler.Start();
            return handler;
        }

        public void DisconnectImpl(ConnectionHandler handler)
        {
            handler.Close();
        }

        private static int GetPort(string name)
        {
            return int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT_" + name), out int port) ? port : DefaultPort;
        }
    }
}
