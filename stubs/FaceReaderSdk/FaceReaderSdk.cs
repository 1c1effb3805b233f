// Stand-in for the terminal maker's SDK (Com.FirstSolver.Splash, MinaFaceReaderCodec), which can't
// be had here: only the members that DorbeBex calls. Plain text framing, no encryption: the
// terminal's own encryption is not rebuilt.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Mina.Core.Buffer;
using Mina.Core.Session;
using Mina.Filter.Codec;
using MinaFaceReaderCodec;

namespace Com.FirstSolver.Splash
{
    /// <summary>A user's SM2 identity and keys, held as given.</summary>
    public class SM2UserInformation
    {
        public SM2UserInformation(string id, string privateKey, string publicKeyX, string publicKeyY)
        {
            ID = id;
            PrivateKey = privateKey;
            PublicKeyX = publicKeyX;
            PublicKeyY = publicKeyY;
        }

        public string ID { get; private set; }
        public string PrivateKey { get; private set; }
        public string PublicKeyX { get; private set; }
        public string PublicKeyY { get; private set; }
    }

    /// <summary>The codec of the terminal protocol: one UTF-8 JSON text a message.</summary>
    public class FaceReaderProtocolCodecFactory : IProtocolCodecFactory
    {
        private readonly LineEncoder encoder = new LineEncoder();
        private readonly LineDecoder decoder = new LineDecoder();

        public FaceReaderProtocolCodecFactory(bool encrypt, SM2UserInformation userInformation)
        {
        }

        public IProtocolEncoder GetEncoder()
        {
            return encoder;
        }

        public IProtocolDecoder GetDecoder()
        {
            return decoder;
        }

        /// <summary>Leaves the session unencrypted.</summary>
        public static void EnablePassiveEncryption(IoSession session, bool enable, SM2UserInformation userInformation)
        {
        }
    }

    public static class JsonHelper
    {
        /// <summary>The JSON of a [DataContract] object.</summary>
        public static string ToJsonString(object obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}

namespace MinaFaceReaderCodec
{
    /// <summary>Writes a string as UTF-8 and "\n".</summary>
    public class LineEncoder : IProtocolEncoder
    {
        public void Encode(IoSession session, object message, IoBuffer output)
        {
            byte[] data = Encoding.UTF8.GetBytes(message + "\n");
            output.Put(data, 0, data.Length);
        }
    }

    /// <summary>Yields each line ending with "\n" as a string; a datagram's last text is a message too.</summary>
    public class LineDecoder : IProtocolDecoder
    {
        public void Decode(IoSession session, IoBuffer input, IList<object> output)
        {
            int end;
            while ((end = input.IndexOf((byte)'\n')) >= 0)
            {
                byte[] line = input.Take(end + 1);
                output.Add(Encoding.UTF8.GetString(line, 0, end).TrimEnd('\r'));
            }
        }

        public void FinishDecode(IoSession session, IoBuffer input, IList<object> output)
        {
            if (input.Remaining > 0) output.Add(Encoding.UTF8.GetString(input.Take(input.Remaining)));
        }
    }
}
