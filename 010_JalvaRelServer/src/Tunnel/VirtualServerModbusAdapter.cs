/*
 * Lets a Modbus master talk through the tunnel as through any IStreamResource. The constructor
 * connects and sends the header at once, so the object is usable only after a successful connect.
 * Without AES, Read and Write pass straight to the network stream. With AES, each Write sends one
 * frame, and Read decrypts a whole frame into _received and hands it out over as many calls as
 * needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Modbus.IO;

namespace JalvaRel.Server.Tunnel
{
    /// <summary>
    /// The byte stream to a device behind the server's tunnel, for a Modbus master. No file of the
    /// checkout gives the tunnel's wire format; this adapter opens a TCP connection to the tunnel and
    /// sends the 64-bit tunnel address (little endian) and the encryption byte, then the Modbus bytes.
    /// With AES each write is one frame: length (int32, little endian), a 16-byte IV and the
    /// AES-256-CBC cipher text under the SHA-256 of the password; the replies come in the same frames.
    /// </summary>
    public class VirtualServerModbusAdapter : IStreamResource
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly TunnelEncryption _encryption;
        /// <summary>
        /// The 32-byte SHA-256 digest of the password, which gives an AES-256 key; it stays null
        /// without AES.
        /// </summary>
        private readonly byte[] _key;
        /// <summary>
        /// Decrypted bytes of the last frame that Read has not yet returned; used only with AES.
        /// </summary>
        private readonly Queue<byte> _received = new Queue<byte>();

        public VirtualServerModbusAdapter(string host, int port, ulong address, TunnelEncryption encryption, string password)
        {
            _encryption = encryption;
            if (encryption == TunnelEncryption.AES)
            {
                // A null password is hashed as the empty string.
                using (var sha = SHA256.Create())
                    _key = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty));
            }
            _client = new TcpClient();
            _client.Connect(host, port);
            _stream = _client.GetStream();
            // Example: address 0x0102 gives header bytes 02 01 00 00 00 00 00 00, followed by the
            // encryption byte.
            var header = new byte[9];
            BitConverter.GetBytes(address).CopyTo(header, 0);
            header[8] = (byte)encryption;
            _stream.Write(header, 0, header.Length);
        }

        public int ReadTimeout
        {
            get => _client.ReceiveTimeout;
            set => _client.ReceiveTimeout = value;
        }

        public int WriteTimeout
        {
            get => _client.SendTimeout;
            set => _client.SendTimeout = value;
        }

        public void DiscardInBuffer()
        {
            // Drops any leftover decrypted bytes, then discards what the socket already holds,
            // without waiting for more.
            _received.Clear();
            var buffer = new byte[256];
            while (_stream.DataAvailable)
                _stream.Read(buffer, 0, buffer.Length);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                if (_encryption != TunnelEncryption.AES)
                    return _stream.Read(buffer, offset, count);
                // A new frame is read only when the queue is empty, so this blocks until a whole
                // frame arrives. Example: a 12-byte reply read with count 8 returns 8 bytes now
                // and the last 4 on the next call.
                if (_received.Count == 0)
                    foreach (var b in Decrypt(ReadFrame()))
                        _received.Enqueue(b);
                int n = 0;
                while (n < count && _received.Count > 0)
                    buffer[offset + n++] = _received.Dequeue();
                return n;
            }
            catch (IOException ex) when (ex.InnerException is SocketException)
            {
                // A socket timeout surfaces as an IOException wrapping a SocketException; it is
                // rethrown so callers see a timeout.
                throw new TimeoutException($"No reply within {ReadTimeout} ms.", ex);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (_encryption != TunnelEncryption.AES)
            {
                _stream.Write(buffer, offset, count);
                return;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                // A fresh random IV is made for each frame and travels in clear ahead of the
                // cipher text.
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(buffer, offset, count);
                var frame = new byte[4 + aes.IV.Length + cipher.Length];
                BitConverter.GetBytes(aes.IV.Length + cipher.Length).CopyTo(frame, 0);
                aes.IV.CopyTo(frame, 4);
                cipher.CopyTo(frame, 4 + aes.IV.Length);
                _stream.Write(frame, 0, frame.Length);
            }
        }

        private byte[] ReadFrame()
        {
            // The length counts the IV plus the cipher text, matching the first four bytes that
            // Write sends.
            var length = BitConverter.ToInt32(ReadExactly(4), 0);
            return ReadExactly(length);
        }

        private byte[] ReadExactly(int count)
        {
            var result = new byte[count];
            for (int read = 0; read < count;)
            {
                // A NetworkStream read may return fewer bytes than asked, so the loop repeats; a
                // return of 0 means the peer closed.
                var n = _stream.Read(result, read, count - read);
                if (n == 0)
                    throw new IOException("The tunnel closed the connection.");
                read += n;
            }
            return result;
        }

        private byte[] Decrypt(byte[] frame)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                var iv = new byte[16];
                // The first 16 bytes are the IV, and only the rest is decrypted.
                Array.Copy(frame, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(frame, 16, frame.Length - 16);
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
