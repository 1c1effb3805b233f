// Stand-in for the Mina.NET socket library (not served by the package registry here): the TCP and
// UDP acceptors, on real sockets.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mina.Core.Filterchain;
using Mina.Core.Session;

namespace Mina.Transport.Socket
{
    using Socket = System.Net.Sockets.Socket;

    public class AsyncSocketAcceptor
    {
        private TcpListener listener;

        public AsyncSocketAcceptor()
        {
            FilterChain = new IoFilterChain();
        }

        public IoFilterChain FilterChain { get; private set; }
        public event EventHandler<IoSessionEventArgs> SessionOpened;
        public event EventHandler<IoSessionMessageEventArgs> MessageReceived;
        public event EventHandler<IoSessionExceptionEventArgs> ExceptionCaught;

        /// <summary>Listens on the endpoint; each accepted connection is served on a thread of its own.</summary>
        public void Bind(IPEndPoint localEP)
        {
            listener = new TcpListener(localEP);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                SocketSession session = new SocketSession(FilterChain, listener.AcceptSocket());
                // This stub gives each accepted connection a thread of its own, where Mina.NET
                // serves sessions with asynchronous socket operations. Handlers for one session
                // run on that session's thread, and handlers for different sessions can run at the
                // same time.
                new Thread(() => Serve(session)) { IsBackground = true }.Start();
            }
        }

        private void Serve(SocketSession session)
        {
            if (SessionOpened != null) SessionOpened(this, new IoSessionEventArgs(session));
            byte[] data = new byte[8192];
            while (!session.Closed)
            {
                try
                {
                    int count = session.Socket.Receive(data);
                    if (count == 0) break;
                    foreach (object message in FilterChain.Receive(session, data, count))
                    {
                        if (MessageReceived != null) MessageReceived(this, new IoSessionMessageEventArgs(session, message));
                    }
                }
                catch (Exception ex)
                {
                    if (session.Closed) break;
                    if (ExceptionCaught != null) ExceptionCaught(this, new IoSessionExceptionEventArgs(session, ex));
                    break;
                }
            }
            session.Close(true);
        }

        private class SocketSession : IoSession
        {
            public SocketSession(IoFilterChain chain, Socket socket) : base(chain, false)
            {
                Socket = socket;
            }

            public Socket Socket { get; private set; }
            public bool Closed { get; private set; }

            public override void Close(bool immediately)
            {
                Closed = true;
                Socket.Close();
            }

            protected override void Send(byte[] data)
            {
                lock (this) Socket.Send(data);
            }
        }
    }

    public class DatagramSessionConfig
    {
        public bool ReuseAddress { get; set; }
    }

    public class AsyncDatagramAcceptor
    {
        private Socket socket;
        private readonly Dictionary<string, DatagramSession> sessions = new Dictionary<string, DatagramSession>();

        public AsyncDatagramAcceptor()
        {
            FilterChain = new IoFilterChain();
            SessionConfig = new DatagramSessionConfig();
        }

        public IoFilterChain FilterChain { get; private set; }
        public DatagramSessionConfig SessionConfig { get; private set; }
        public event EventHandler<IoSessionMessageEventArgs> MessageReceived;

        public void Bind(IPEndPoint localEP)
        {
            socket = new Socket(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, SessionConfig.ReuseAddress);
            socket.Bind(localEP);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>Each datagram is one message of the session of the endpoint that sent it.</summary>
        private void Receive()
        {
            byte[] data = new byte[65536];
            while (true)
            {
                try
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int count = socket.ReceiveFrom(data, ref remote);
                    DatagramSession session;
                    lock (sessions)
                    {
                        if (!sessions.TryGetValue(remote.ToString(), out session))
                        {
                            session = new DatagramSession(FilterChain, socket, remote);
                            sessions.Add(remote.ToString(), session);
                        }
                    }
                    foreach (object message in FilterChain.Receive(session, data, count))
                    {
                        if (MessageReceived != null) MessageReceived(this, new IoSessionMessageEventArgs(session, message));
                    }
                }
                catch (Exception)
                {
                    // A datagram that fails is dropped; the next one is still received.
                }
            }
        }

        private class DatagramSession : IoSession
        {
            private readonly Socket socket;
            private readonly EndPoint remote;

            public DatagramSession(IoFilterChain chain, Socket socket, EndPoint remote) : base(chain, true)
            {
                this.socket = socket;
                this.remote = remote;
            }

            /// <summary>
            /// Closing does nothing in this stub: the shared UDP socket stays open, and the session
            /// stays in the acceptor's table, so later datagrams from the same endpoint still reach
            /// it. In Mina.NET a closed session is no longer used.
            /// </summary>
            public override void Close(bool immediately)
            {
            }

            protected override void Send(byte[] data)
            {
                socket.SendTo(data, remote);
            }
        }
    }
}
