// Stands in for MQTTnet 3.x's channel adapter and packet formatter: MQTT 3.1.1 packet framing over one TCP
// connection (fixed header, remaining length, body), shared by the client and the broker of this stand-in.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;

namespace MQTTnet.Implementations
{
    internal sealed class MqttChannel : IDisposable
    {
        public const int Connect = 1, ConnAck = 2, Publish = 3, PubAck = 4, PubRec = 5, PubRel = 6, PubComp = 7,
            Subscribe = 8, SubAck = 9, PingReq = 12, PingResp = 13, Disconnect = 14;

        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        public MqttChannel(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        /// <summary>
        /// Reads one whole packet; throws MqttCommunicationException when the peer closes the connection.
        /// </summary>
        public async Task<(int Type, int Flags, byte[] Body)> ReadAsync()
        {
            var header = (await ReadExactAsync(1))[0];
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 21)
                    throw new MqttCommunicationException("Malformed remaining length.");
                var b = (await ReadExactAsync(1))[0];
                length |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    break;
            }
            return (header >> 4, header & 0x0F, await ReadExactAsync(length));
        }

        private async Task<byte[]> ReadExactAsync(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                var n = await _stream.ReadAsync(buffer, read, count - read);
                if (n <= 0)
                    throw new MqttCommunicationException("The connection was closed by the peer.");
                read += n;
            }
            return buffer;
        }

        public async Task WriteAsync(int type, int flags, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte((byte)(type << 4 | flags));
            var length = body.Length;
            do
            {
                var b = (byte)(length & 0x7F);
                length >>= 7;
                packet.WriteByte(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            packet.Write(body, 0, body.Length);

            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(packet.GetBuffer(), 0, (int)packet.Length);
                await _stream.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// PUBACK, PUBREC, PUBREL (flags 2) or PUBCOMP carrying only the packet id.
        /// </summary>
        public Task WriteAckAsync(int type, int packetId)
            => WriteAsync(type, type == PubRel ? 2 : 0, new[] { (byte)(packetId >> 8), (byte)packetId });

        public Task WritePublishAsync(MqttApplicationMessage message, MqttQualityOfServiceLevel qos, int packetId)
        {
            var body = new MemoryStream();
            WriteString(body, message.Topic);
            if (qos != MqttQualityOfServiceLevel.AtMostOnce)
                WriteUInt16(body, packetId);
            var payload = message.Payload ?? new byte[0];
            body.Write(payload, 0, payload.Length);
            // Only the QoS bits go into the flags; MQTTnet's formatter also writes the message's
            // retain flag.
            return WriteAsync(Publish, (int)qos << 1, body.ToArray());
        }

        public static MqttApplicationMessage ReadPublish(int flags, byte[] body, out int packetId)
        {
            int p = 0;
            // The retain and dup bits are dropped here, since this message type has no fields for
            // them, unlike MQTTnet's message, which carries Retain.
            var qos = (MqttQualityOfServiceLevel)(flags >> 1 & 3);
            var topic = ReadString(body, ref p);
            packetId = qos == MqttQualityOfServiceLevel.AtMostOnce ? 0 : ReadUInt16(body, ref p);
            var payload = new byte[body.Length - p];
            Buffer.BlockCopy(body, p, payload, 0, payload.Length);
            return new MqttApplicationMessage { Topic = topic, Payload = payload, QualityOfServiceLevel = qos };
        }

        public static void WriteUInt16(Stream s, int value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        public static void WriteString(Stream s, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteUInt16(s, bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        public static int ReadUInt16(byte[] b, ref int p)
        {
            var value = b[p] << 8 | b[p + 1];
            p += 2;
            return value;
        }

        public static string ReadString(byte[] b, ref int p)
        {
            var length = ReadUInt16(b, ref p);
            var value = Encoding.UTF8.GetString(b, p, length);
            p += length;
            return value;
        }

        public void Dispose()
        {
            try { _tcp.Close(); } catch { }
        }
    }
}
