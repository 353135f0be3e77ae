// Stand-in for Modbus.Device.ModbusSlave of the NModbus4 fork: a slave on a TCP listener, speaking Modbus TCP or RTU
// over TCP. It serves functions 1-6, 15 and 16 from its DataStore (NModbus4 indexing: address a at index a + 1; past
// the end of a table: exception 2) and hands the maker's user functions 71, 72 and 73 to the handlers set on it
// (none set: exception 1). A handler may throw SlaveException to answer with that exception code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Modbus.Custom;
using Modbus.Data;
using Modbus.IO;

namespace Modbus.Device
{
    public class ModbusSlave : IDisposable
    {
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public ModbusSlave(byte unitId, DataStore dataStore)
        {
            UnitId = unitId;
            DataStore = dataStore;
        }

        public byte UnitId { get; }

        public DataStore DataStore { get; set; }

        /// <summary>Function 71: text command in, text reply out.</summary>
        public Func<byte[], byte[]> UserStrFunction { get; set; }

        /// <summary>Function 72: command, parameter 1, parameter 2, data in; payload out (the slave puts the echo header before it).</summary>
        public Func<ushort, ushort, ushort, byte[], byte[]> UserBinFunction { get; set; }

        /// <summary>Function 73: request in, reply out.</summary>
        public Func<F73Data, F73Data> F73Function { get; set; }

        /// <summary>Starts the listener and serves every client on its own thread until Dispose.</summary>
        public void Listen(TcpListener listener, bool rtu)
        {
            _listener = listener;
            listener.Start();
            new Thread(() => Accept(rtu)) { IsBackground = true, Name = "ModbusSlave" }.Start();
        }

        private void Accept(bool rtu)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client, rtu)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, bool rtu)
        {
            var stream = new TcpClientAdapter(client);
            ModbusTransport transport = rtu ? new ModbusRtuTransport(stream) : new ModbusIpTransport(stream);
            try
            {
                while (true)
                {
                    var request = transport.ReadFrame(out byte unit, true);
                    if (rtu && unit != UnitId)
                    {
                        continue;
                    }
                    transport.WriteFrame(unit, ApplyRequest(request));
                }
            }
            catch (Exception)
            {
                // The master closed the connection or sent a broken frame: the connection ends.
            }
            finally
            {
                transport.Dispose();
                lock (_clients)
                {
                    _clients.Remove(client);
                }
            }
        }

        internal byte[] ApplyRequest(byte[] pdu)
        {
            byte function = pdu[0];
            try
            {
                switch (function)
                {
                    case 1:
                        return ReadBits(pdu, DataStore.CoilDiscretes);
                    case 2:
                        return ReadBits(pdu, DataStore.InputDiscretes);
                    case 3:
                        return ReadWords(pdu, DataStore.HoldingRegisters);
                    case 4:
                        return ReadWords(pdu, DataStore.InputRegisters);
                    case 5:
                        lock (DataStore.SyncRoot)
                        {
                            Check(function, DataStore.CoilDiscretes, Word(pdu, 1), 1);
                            DataStore.CoilDiscretes[Word(pdu, 1) + 1] = Word(pdu, 3) == 0xFF00;
                            DataStore.OnWrittenTo(Word(pdu, 1), ModbusDataType.Coil);
                        }
                        return pdu;
                    case 6:
                        lock (DataStore.SyncRoot)
                        {
                            Check(function, DataStore.HoldingRegisters, Word(pdu, 1), 1);
                            DataStore.HoldingRegisters[Word(pdu, 1) + 1] = Word(pdu, 3);
                            DataStore.OnWrittenTo(Word(pdu, 1), ModbusDataType.HoldingRegister);
                        }
                        return pdu;
                    case 15:
                        lock (DataStore.SyncRoot)
                        {
                            Check(function, DataStore.CoilDiscretes, Word(pdu, 1), Word(pdu, 3));
                            for (int i = 0; i < Word(pdu, 3); i++)
                            {
                                DataStore.CoilDiscretes[Word(pdu, 1) + 1 + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
                            }
                            DataStore.OnWrittenTo(Word(pdu, 1), ModbusDataType.Coil);
                        }
                        return pdu.Take(5).ToArray();
                    case 16:
                        lock (DataStore.SyncRoot)
                        {
                            Check(function, DataStore.HoldingRegisters, Word(pdu, 1), Word(pdu, 3));
                            for (int i = 0; i < Word(pdu, 3); i++)
                            {
                                DataStore.HoldingRegisters[Word(pdu, 1) + 1 + i] = Word(pdu, 6 + 2 * i);
                            }
                            DataStore.OnWrittenTo(Word(pdu, 1), ModbusDataType.HoldingRegister);
                        }
                        return pdu.Take(5).ToArray();
                    case 71 when UserStrFunction != null:
                        return Counted(function, UserStrFunction(pdu.Skip(2).ToArray()));
                    case 72 when UserBinFunction != null:
                        var payload = UserBinFunction(Word(pdu, 2), Word(pdu, 4), Word(pdu, 6), pdu.Skip(8).ToArray());
                        return Counted(function, pdu.Skip(2).Take(6).Concat(new[] { (byte)(payload.Length >> 8), (byte)payload.Length }).Concat(payload).ToArray());
                    case 73 when F73Function != null:
                        return F73Function(F73Data.FromPdu(pdu)).ToPdu();
                    default:
                        throw new SlaveException(function, 1);
                }
            }
            catch (SlaveException ex)
            {
                return new[] { (byte)(function | 0x80), ex.SlaveExceptionCode };
            }
            catch (Exception)
            {
                return new[] { (byte)(function | 0x80), (byte)4 };
            }
        }

        private byte[] ReadBits(byte[] pdu, ModbusDataCollection<bool> table)
        {
            ushort start = Word(pdu, 1), count = Word(pdu, 3);
            var bytes = new byte[(count + 7) / 8];
            lock (DataStore.SyncRoot)
            {
                Check(pdu[0], table, start, count);
                for (int i = 0; i < count; i++)
                {
                    if (table[start + 1 + i])
                    {
                        bytes[i / 8] |= (byte)(1 << (i % 8));
                    }
                }
            }
            return Counted(pdu[0], bytes);
        }

        private byte[] ReadWords(byte[] pdu, ModbusDataCollection<ushort> table)
        {
            ushort start = Word(pdu, 1), count = Word(pdu, 3);
            var bytes = new byte[count * 2];
            lock (DataStore.SyncRoot)
            {
                Check(pdu[0], table, start, count);
                for (int i = 0; i < count; i++)
                {
                    bytes[2 * i] = (byte)(table[start + 1 + i] >> 8);
                    bytes[2 * i + 1] = (byte)table[start + 1 + i];
                }
            }
            return Counted(pdu[0], bytes);
        }

        private static void Check<T>(byte function, ModbusDataCollection<T> table, int start, int count)
        {
            if (count == 0 || start + count > table.Count - 1)
            {
                throw new SlaveException(function, 2);
            }
        }

        private static ushort Word(byte[] pdu, int offset)
        {
            return (ushort)((pdu[offset] << 8) | pdu[offset + 1]);
        }

        private static byte[] Counted(byte function, byte[] data)
        {
            if (data.Length > 251)
            {
                throw new SlaveException(function, 3);
            }
            return new[] { function, (byte)data.Length }.Concat(data).ToArray();
        }

        public void Dispose()
        {
            _listener?.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
            }
        }
    }
}
