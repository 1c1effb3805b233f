// Stand-in for the Mina.NET socket library (not served by the package registry here): only the
// members that DorbeBex calls, written from those callers. Sessions, their events and the
// buffer of received bytes.
using System;
using System.Collections.Generic;
using System.Threading;
using Mina.Core.Filterchain;

namespace Mina.Core.Buffer
{
    /// <summary>Bytes received on a session that no decoder has used yet.</summary>
    public class IoBuffer
    {
        private readonly List<byte> bytes = new List<byte>();

        public int Remaining { get { return bytes.Count; } }

        public void Put(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++) bytes.Add(data[offset + i]);
        }

        public int IndexOf(byte value)
        {
            return bytes.IndexOf(value);
        }

        /// <summary>Removes the first count bytes and returns them.</summary>
        public byte[] Take(int count)
        {
            byte[] taken = bytes.GetRange(0, count).ToArray();
            bytes.RemoveRange(0, count);
            return taken;
        }
    }
}

namespace Mina.Core.Session
{
    using Mina.Core.Buffer;

    /// <summary>One connection (TCP) or one remote endpoint (UDP).</summary>
    public abstract class IoSession
    {
        private static long lastId;

        protected IoSession(IoFilterChain filterChain, bool datagram)
        {
            Id = Interlocked.Increment(ref lastId);
            FilterChain = filterChain;
            IsDatagram = datagram;
        }

        public long Id { get; private set; }

        internal IoFilterChain FilterChain { get; private set; }
        internal bool IsDatagram { get; private set; }
        internal readonly IoBuffer Received = new IoBuffer();

        /// <summary>Encodes the message through the filter chain and sends it.</summary>
        public void Write(object message)
        {
            Send(FilterChain.Encode(this, message));
        }

        public abstract void Close(bool immediately);

        protected abstract void Send(byte[] data);
    }

    public class IoSessionEventArgs : EventArgs
    {
        public IoSessionEventArgs(IoSession session)
        {
            Session = session;
        }

        public IoSession Session { get; private set; }
    }

    public class IoSessionMessageEventArgs : IoSessionEventArgs
    {
        public IoSessionMessageEventArgs(IoSession session, object message) : base(session)
        {
            Message = message;
        }

        public object Message { get; private set; }
    }

    public class IoSessionExceptionEventArgs : IoSessionEventArgs
    {
        public IoSessionExceptionEventArgs(IoSession session, Exception exception) : base(session)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
