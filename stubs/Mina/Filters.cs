// Stand-in for the Mina.NET socket library (not served by the package registry here): the filter
// chain and the codec filter, with the codec interface that the terminal SDK stand-in implements.
using System.Collections.Generic;
using Mina.Core.Buffer;
using Mina.Core.Filterchain;
using Mina.Core.Session;

namespace Mina.Core.Filterchain
{
    /// <summary>Turns received data into messages and written messages into data.</summary>
    public interface IoFilter
    {
        void Receive(IoSession session, object data, IList<object> output);
        object Write(IoSession session, object message);
    }

    public class IoFilterChain
    {
        private readonly List<IoFilter> filters = new List<IoFilter>();

        public void AddLast(string name, IoFilter filter)
        {
            filters.Add(filter);
        }

        /// <summary>Adds the bytes to the session's buffer and returns the messages the filters make of it.</summary>
        internal IList<object> Receive(IoSession session, byte[] data, int count)
        {
            session.Received.Put(data, 0, count);
            IList<object> current = new List<object> { session.Received };
            foreach (IoFilter filter in filters)
            {
                List<object> output = new List<object>();
                foreach (object item in current) filter.Receive(session, item, output);
                current = output;
            }
            return current;
        }

        internal byte[] Encode(IoSession session, object message)
        {
            for (int i = filters.Count - 1; i >= 0; i--) message = filters[i].Write(session, message);
            IoBuffer buffer = (IoBuffer)message;
            return buffer.Take(buffer.Remaining);
        }
    }
}

namespace Mina.Filter.Codec
{
    public interface IProtocolEncoder
    {
        void Encode(IoSession session, object message, IoBuffer output);
    }

    public interface IProtocolDecoder
    {
        /// <summary>Takes every whole message out of input; what is left waits for more bytes.</summary>
        void Decode(IoSession session, IoBuffer input, IList<object> output);

        /// <summary>Called when input ends a message of its own, as a datagram does.</summary>
        void FinishDecode(IoSession session, IoBuffer input, IList<object> output);
    }

    public interface IProtocolCodecFactory
    {
        IProtocolEncoder GetEncoder();
        IProtocolDecoder GetDecoder();
    }

    public class ProtocolCodecFilter : IoFilter
    {
        private readonly IProtocolCodecFactory factory;

        public ProtocolCodecFilter(IProtocolCodecFactory factory)
        {
            this.factory = factory;
        }

        public void Receive(IoSession session, object data, IList<object> output)
        {
            IoBuffer input = (IoBuffer)data;
            IProtocolDecoder decoder = factory.GetDecoder();
            decoder.Decode(session, input, output);
            if (session.IsDatagram) decoder.FinishDecode(session, input, output);
        }

        public object Write(IoSession session, object message)
        {
            IoBuffer output = new IoBuffer();
            factory.GetEncoder().Encode(session, message, output);
            return output;
        }
    }
}
