using System.Linq;
using System.Net.Sockets;
using System.Text;
using JalvaRel.Server.Folders;
using Modbus;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>Folders on a portable device as the app's folder sync adds and removes them.</summary>
    public class FolderTests
    {
        [Fact]
        public void FoldersAreAddedAndRemovedOnTheDevice()
        {
            using (var device = new StandInDevice(0, false))
            using (var master = ModbusIpMaster.CreateIp(new TcpClient("127.0.0.1", device.Port)))
            {
                // The folder list read the way the app reads it: function 72 command 28768 for each of 32 slots.
                string[] Folders() => Enumerable.Range(0, 32).Select(i =>
                {
                    try
                    {
                        return Encoding.GetEncoding(1251).GetString(master.UserBinFunctionCode(1, 28768, (ushort)i, 0, new byte[0]).Skip(8).ToArray());
                    }
                    catch (SlaveException)
                    {
                        return null;
                    }
                }).Where(f => f != null).ToArray();

                Assert.True(FolderFactory.Add(master, 1, "##TMPDIR##"));
                Assert.True(FolderFactory.Add(master, 1, "Подстанция 7"));
                Assert.Equal(new[] { "##TMPDIR##", "Подстанция 7" }, Folders());

                Assert.True(FolderFactory.Remove(master, 1, "##TMPDIR##"));
                Assert.Equal(new[] { "Подстанция 7" }, Folders());
                // The device answers ERROR for a folder it does not have.
                Assert.False(FolderFactory.Remove(master, 1, "##TMPDIR##"));
            }
        }
    }
}
