using Xunit;

namespace JalvaRel.PdExpert.Tests
{
    public class ReportTests
    {
        /// <summary>The PD report tells an alarm or a warning of a channel's PDI or Q02 when its trend or jump reaches
        /// the device's threshold; a value or threshold of 0 (the alarm off) never does.</summary>
        [Fact]
        public void ChannelAlarmsFollowTheDeviceThresholds()
        {
            var parameters = new ReportChannelParameters { TrendWarning = 1.5f, TrendAlarm = 3f, JumpWarning = 20, JumpAlarm = 0 };
            parameters.Add(0, new ReportChannelData(2f, 0, 3.5f, 0));
            parameters.Add(1, new ReportChannelData(0, 50, 0, 0));
            ReportChannelData data;
            Assert.True(parameters.HasAlarm(0, ReportChannelParameters.Parameter.PdiWarning, out data));
            Assert.False(parameters.HasAlarm(0, ReportChannelParameters.Parameter.PdiAlarm, out data));
            Assert.True(parameters.HasAlarm(0, ReportChannelParameters.Parameter.Q02Alarm, out data));
            Assert.True(parameters.HasAlarm(1, ReportChannelParameters.Parameter.PdiWarning, out data));
            Assert.False(parameters.HasAlarm(1, ReportChannelParameters.Parameter.PdiAlarm, out data));
            Assert.False(parameters.HasAlarm(2, ReportChannelParameters.Parameter.PdiWarning, out data));
            Assert.Null(data);
        }
    }
}
