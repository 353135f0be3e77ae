using System.Globalization;
using System.Threading;
using JalvaRel.Data.CDM45;
using JalvaRel.Data.Common.Tools;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class DeviceHeaderTests
    {
        /// <summary>The CDM-15/30/45 browsers list a channel as enabled by its Channels bit and call a header with a
        /// reflectogram record TDR.</summary>
        [Fact]
        public void Cdm45HeaderBytesGiveEnabledChannelsAndTdr()
        {
            var header = new stParameters
            {
                PDParameters = new stPDParameters { Channels = (1UL << 0) | (1UL << 44), PSpeed = new ushort[2], PJump = new ushort[2], Param = new stChPDParameters[stPDParameters.ChannelCount] },
                RFM = new stRFMParameters[stParameters.RfmCount]
            };
            header.RFM[3] = new stRFMParameters { NumChan = 44, SizeRFM = 512 };
            var read = header.Serialize().Deserialize<stParameters>();
            Assert.True(read.PDParameters[0] && read.PDParameters[44]);
            Assert.False(read.PDParameters[1]);
            Assert.True(read.HasRfm());
            read.RFM[3].SizeRFM = 0;
            Assert.False(read.HasRfm());
        }

        /// <summary>A device error bit's text is in the UI language when there is one, else the first language.</summary>
        [Fact]
        public void DeviceErrorTextFollowsTheUiLanguage()
        {
            var message = new DeviceConditionMessage();
            message.Messages.Add(new DeviceConditionText { Culture = "ru", Text = "Батарея" });
            message.Messages.Add(new DeviceConditionText { Culture = "en", Text = "Battery" });
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Battery", message.GetText());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("Батарея", message.GetText());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
