using System.Net.Sockets;
using System.Text;
using JalvaRel.Server.Tunnel;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>The tunnel settings the diagnostic tools' live-data window reads from data_store (TULNNELSETTINGS).</summary>
    public class TunnelTests
    {
        [Fact]
        public void StoredSettingsDecideWhenTheDatabaseServerIsReachedThroughTheTunnel()
        {
            var xml = "<TunnelSettings><Host>tunnel.local</Host><Port>8600</Port><Encryption>AES</Encryption><AddressAdditional>7</AddressAdditional>"
                + "<Conditions><TunnelSettingsCondition><Condition>NotEquals</Condition><Host>127.0.0.1</Host></TunnelSettingsCondition></Conditions></TunnelSettings>";
            var settings = TunnelSettings.LoadBinary(Encoding.UTF8.GetBytes(xml), true);

            Assert.Equal(TunnelEncryption.AES, settings.Encryption);
            Assert.Equal(7u, settings.AddressAdditional);
            // No routing rule: the stored host.
            Assert.Equal("tunnel.local", settings.ActualHost);
            Assert.False(settings.TunnelNeededOnMySqlConnection("Server=127.0.0.1;Database=privilix"));
            Assert.True(settings.TunnelNeededOnMySqlConnection("Server=10.1.2.3;Database=privilix"));
            // Input that is not XML yields null instead of throwing, so a caller must cope with a
            // missing settings object.
            Assert.Null(TunnelSettings.LoadBinary(Encoding.UTF8.GetBytes("not xml"), true));
        }

        [Fact]
        public void WithoutStoredSettingsTheLiveConnectionReachesTheDeviceDirectly()
        {
            // OnlineDataWindow.GetTunnelSettings gives the defaults when data_store holds no TULNNELSETTINGS;
            // GetMaster then connects to the device's IP and port unless the database connection needs the tunnel.
            var settings = TunnelSettings.Default();
            // With the defaults, neither a host name nor a unix socket connection asks for the
            // tunnel.
            Assert.False(settings.TunnelNeededOnMySqlConnection("Server=localhost;Database=privilix"));
            Assert.False(settings.TunnelNeededOnMySqlConnection("Server=/run/mysqld/mysqld.sock;Protocol=unix;User Id=root;Database=privilix"));
            using (var device = new StandInDevice(0, false))
            using (var client = new TcpClient("127.0.0.1", device.Port))
            using (var master = ModbusIpMaster.CreateIp(client))
            {
                device.DataStore.HoldingRegisters[1] = 42;
                // Data store index 1 answers Modbus address 0, so reading one register from
                // address 0 of unit 1 returns the 42 set above.
                Assert.Equal(42, master.ReadHoldingRegisters(1, 0, 1)[0]);
            }
        }
    }
}
