using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using ModbusDevice;
using Privilix.Portable.Battery;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The device error texts of a status register (DeviceErrorManager over deviceerrormessages.xml
    /// beside the program) as the single-measurement and calibration code and the online windows read them, and the
    /// battery/GPS values of a device (DeviceInfoManager) as the main window's 30-second poll reads them.
    /// </summary>
    public class DeviceErrorAndBatteryTests
    {
        [Fact]
        public void ErrorTextsComeFromTheStatusRegisterInTheUiLanguage()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            // GIS-DM family: status register 10 (offset 9); bits 0 and 2 set.
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM"))
            using (var master = SettingsManager.CreateMorbusMaster(new DeviceModbusTests.Device("GIS-DM", stand.Port)))
            {
                stand.DataStore.HoldingRegisters[10] = 0b101;
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    Assert.Equal(new[] { "ADC fault", "No synchronisation signal" }, DeviceErrorManager.GetErrorMessage(master, 1, "GIS-DM"));
                    // Calibration leaves out bit 2; a type without a status register has no texts.
                    Assert.Equal(new[] { "ADC fault" }, DeviceErrorManager.GetErrorMessage(master, 1, "GIS-DM", 2));
                    Assert.Empty(DeviceErrorManager.GetErrorMessage(master, 1, "3I"));
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                    Assert.Equal("Неисправность АЦП", DeviceErrorManager.GetErrorMessage(master, 1, "GIS-DM").First());
                }
                finally
                {
                    Thread.CurrentThread.CurrentUICulture = culture;
                }
            }
        }

        [Fact]
        public void OnlineReaderTellsTheSameStatusRegister()
        {
            // The online windows give their live reader DeviceErrorManager's register and turn what it tells into texts.
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                stand.DataStore.HoldingRegisters[10] = 0b101;
                var settings = new DeviceModbusTests.Device("GIS-DM", stand.Port).ValdConnection;
                var reader = MonitoringDataReaderPlugins.GetMonitorDataReader("GIS-DM");
                var told = new List<ushort>();
                reader.DeviceError += (sender, e) => { if (e.Errors.HasValue) told.Add(e.Errors.Value); };
                reader.Callback = settings.CreateModbusMaster;
                reader.ErrorRegister = DeviceErrorManager.GetAddress("GIS-DM");
                using (reader)
                {
                    Assert.True(reader.Start());
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (told.Count == 0 && watch.Elapsed.TotalSeconds < 10)
                        Thread.Sleep(50);
                }
                using (var master = settings.CreateModbusMaster())
                {
                    Assert.Equal(DeviceErrorManager.GetErrorMessage(master, 1, "GIS-DM"), DeviceErrorManager.GetMessage("GIS-DM", told.Single()));
                }
            }
        }

        [Fact]
        public void BatteryAndGpsValuesAreReadFromTheDevice()
        {
            // PD analyzer: status word at 11 (bit 0 GPS on, 1 GPS board, 2 charging, 5 GLONASS board), charge at 12.
            using (var stand = new StandInDevice(0, false, 1, "PDAnalyzer"))
            {
                stand.DataStore.HoldingRegisters[12] = 0b100111;
                stand.DataStore.HoldingRegisters[13] = 83;
                var info = DeviceInfoManager.GetBatteryInfo(new DeviceModbusTests.Device("PDAnalyzer", stand.Port));
                Assert.True(info.IsSupportingBaterry);
                Assert.Equal(83, info.Value);
                Assert.True(info.IsCharging);
                Assert.False(info.IsCharged);
                Assert.True(info.IsGPSEnabled && info.IsGPSSupported);

                // Another type answering: no battery shown.
                Assert.False(DeviceInfoManager.GetBatteryInfo(new DeviceModbusTests.Device("FILTERPD", stand.Port)).IsSupportingBaterry);
            }

            // AR700: charge state at 0 (1 = normal charging), battery value at 1.
            using (var stand = new StandInDevice(0, false, 1, "AR700"))
            {
                stand.DataStore.HoldingRegisters[1] = 1;
                stand.DataStore.HoldingRegisters[2] = 3900;
                var info = DeviceInfoManager.GetBatteryInfo(new DeviceModbusTests.Device("AR700", stand.Port));
                Assert.Equal(3900, info.Value);
                Assert.True(info.IsCharging);
            }

            // GIS-DM: GPS flags and the satellites (slot: id, elevation, azimuth, signal with the active flag in the high byte).
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM"))
            {
                stand.DataStore.HoldingRegisters[12] = 0b000001;
                ushort[] gps = new ushort[73];
                gps[0] = 2;
                new ushort[] { 7, 45, 120, 0x0128, 0, 0, 0, 0, 7, 10, 10, 10, 9, 30, 200, 0x0014 }.CopyTo(gps, 9);
                for (var i = 0; i < gps.Length; i++)
                    stand.DataStore.HoldingRegisters[51010 + 1 + i] = gps[i];
                var device = new DeviceModbusTests.Device("GIS-DM", stand.Port);
                var info = DeviceInfoManager.GetBatteryInfo(device);
                Assert.True(info.IsGPSEnabled);
                Assert.False(info.IsGPSSupported);
                Assert.False(info.IsSupportingBaterry);

                var group = DeviceInfoManager.GetHandler(device).GetSateliteInfo(device).Groups.Single(g => g.Group == SateliteGroupType.GPS);
                Assert.Equal(2, group.UsedSatelites);
                Assert.Equal(new[] { 7, 9 }, group.Items.Select(s => s.Id));
                Assert.Equal(new[] { true, false }, group.Items.Select(s => s.IsActive));
                Assert.Equal(new[] { 0x28, 0x14 }, group.Items.Select(s => s.Signal));
            }

            // A device that does not answer: the poll gets "no battery" instead of an error.
            var silent = DeviceModbusTests.Silent();
            try
            {
                Assert.False(DeviceInfoManager.GetBatteryInfo(new DeviceModbusTests.Device("PDAnalyzer", ((IPEndPoint)silent.LocalEndpoint).Port)).IsSupportingBaterry);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
