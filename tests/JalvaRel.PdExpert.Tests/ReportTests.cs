using System;
using System.Linq;
using JalvaRel.Data;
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

        static AsyncProcessorData Measurement(int day, double pdi, double temperature)
        {
            var data = new SetPdProcessorData { Device = new PdChannelCollection<IComplexPulse>(), Time = new DateTime(2025, 1, day), Temperature = temperature, RawData = day };
            data.Pdi.Add(0, pdi);
            return new AsyncProcessorData { Args = day, Selector = a => data, ChannelParameterSelector = raw => new ReportChannelParameters { TrendAlarm = (int)raw } };
        }

        /// <summary>The PD report's set: measurements fed newest first give the period, each channel's PDI and the
        /// temperature over time in order, and the thresholds of the newest; a measurement that does not load is
        /// skipped; the temperature correlation is told from the shared times.</summary>
        [Fact]
        public void SetProcessingGathersTheReportsTrends()
        {
            var items = new[] { Measurement(9, 6, 30), Measurement(5, 4, 20), new AsyncProcessorData { Selector = a => null }, Measurement(1, 2, 10) };
            var progress = 0.0;
            var processor = new SetPdProcessor(new PdExpertSettings());
            processor.Progress += (s, e) => progress = e.Progress;
            var result = processor.ProcessSet(items, items.Length, false);
            Assert.Equal(100, progress);
            Assert.Equal(3, result.ProcessedMeasures);
            Assert.Equal(new DateTime(2025, 1, 1), result.From);
            Assert.Equal(new DateTime(2025, 1, 9), result.To);
            Assert.Equal(9, result.LastParameters.TrendAlarm);
            Assert.Equal(new[] { 2.0, 4, 6 }, result.TotalPdi[0].Items.Select(i => i.Value));
            Assert.Equal(1, result.GetCorelationFactor(result.TotalPdi[0], result.Temperature), 6);
            Assert.Empty(result.Matches);
        }
    }
}