using System.Text;
using JalvaRel.Server.Tunnel;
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
            Assert.True(TunnelSettings.Default().TunnelNeeded("db.example"));
            Assert.Null(TunnelSettings.LoadBinary(Encoding.UTF8.GetBytes("not xml"), true));
        }
    }
}
