/*
 * Tests device configuration plug-ins and setup editors. DeviceConfigurationPluginManager.Factory
 * finds a plug-in by its software type, including TestDevicePlugin declared here. The TDMM4 view
 * model reads and writes an stSetup block with its Modbus CRC. The BDM setup round-trips its
 * struct and rejects a shared slave address. SerupIhm sends a setup call to a native library
 * chosen by culture. Setup blocks are built by sizing a zeroed byte array with Marshal.SizeOf,
 * deserializing it to the struct, editing fields, and serializing it back.
 */
using System;
using System.Globalization;
using System.Reflection;
using JalvaRel.Configuration;
using JalvaRel.Configuration.Plugins;
using JalvaRel.Data;
using JalvaRel.Data.TDMM4PDv3;
using JalvaRel.Devices.BdmMain.Models;
using JalvaRel.Devices.TDMM4V3;
using JalvaRel.Setup.Standard;
using Modbus.Utility;
using System.Runtime.InteropServices;
using Xunit;

namespace JalvaRel.Configuration.Tests
{
    /// <summary>A configuration plug-in as the device plug-ins (005) are written.</summary>
    public class TestDevicePlugin : IDeviceConfigurationPlugin
    {
        /// <summary>
        /// The hardware type below differs from this value, so lookups by each show which one
        /// ByType matches.
        /// </summary>
        public string TypeSoftware => "TESTDEVICE";
        public string TypeHardware => "TESTDEVICE-HW";
        public string PreShowCommand => null;
        public PluginType Type => PluginType.Configuration;
        public bool NeedWindowSetup => false;

        public ConfigurationResult Show(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback)
        {
            // Writing 42 into the first byte lets a test see that the call reached this plug-in
            // and that edits land in the caller's array. config must have at least one byte.
            config[0] = 42;
            return new ConfigurationResult { DialogResult = 1 };
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void ByTypeFindsTheLoadedPluginOfADeviceType()
        {
            var plugin = DeviceConfigurationPluginManager.Factory.ByType("TESTDEVICE");
            Assert.IsType<TestDevicePlugin>(plugin);
            var config = new byte[4];
            Assert.Equal(1, plugin.Show(config, CultureInfo.InvariantCulture, AccessLevel.Owner, null, null).DialogResult);
            Assert.Equal(42, config[0]);

            // Matched by the software type, exactly.
            Assert.Null(DeviceConfigurationPluginManager.Factory.ByType("TESTDEVICE-HW"));
            // A lowercase name is not found, so the match is case-sensitive.
            Assert.Null(DeviceConfigurationPluginManager.Factory.ByType("testdevice"));
        }

        [Fact]
        public void ByTypeFindsTheDeviceEditorPluginInTheProgramFolder()
        {
            var plugin = DeviceConfigurationPluginManager.Factory.ByType("TDMM4PDv3");
            Assert.Equal("JalvaRel.Devices.TDMM4V3.Plugin", plugin.GetType().FullName);
            // The plug-in comes from the JalvaRel.Devices assembly, not from the test assembly.
            Assert.Equal("JalvaRel.Devices", plugin.GetType().Assembly.GetName().Name);
            Assert.Equal(PluginType.Configuration, plugin.Type);
        }

        [Fact]
        public void Tdmm4EditorWritesItsEditsBackWithTheBlocksCrc()
        {
            // A zeroed block the size of the marshalled stSetup is the starting setup.
            var block = new byte[Marshal.SizeOf(typeof(stSetup))];
            var setup = block.Deserialize<stSetup>();
            setup.Channels[1].On = 1;
            setup.Channels[1].P[4] = 7;
            setup.Channels[1].FreqLimts = new ushort[] { 500, 10000 };
            setup.SetupInfo.SyncType = 0xF2;
            block = setup.Serialize();

            var vm = new TDMM4V3ViewModel(block);
            // IsEnabled follows the channel's On field, and channel 0 keeps On = 0.
            Assert.True(vm.PD[1].IsEnabled);
            Assert.False(vm.PD[0].IsEnabled);
            // TAW shows P[4], set to 7 above.
            Assert.Equal(7u, vm.PD[1].TAW);
            // F1 shows FreqLimts[0] = 500 as 0.5, one thousandth of the stored value.
            Assert.Equal(0.5f, vm.PD[1].F1);
            // Power is read from SyncType 0xF2.
            Assert.True(vm.Sync.Power);
            vm.PD[1].TAW = 9;
            vm.PD[1].F2 = 30;        // out of range: kept
            vm.Sync.Manual = true;

            var written = vm.GetSetup();
            var back = written.Deserialize<stSetup>();
            Assert.Equal(9u, back.Channels[1].P[4]);
            // F2 = 30 never reached the block: the upper limit is still 10000.
            Assert.Equal(10000, back.Channels[1].FreqLimts[1]);
            Assert.Equal(0xF0, back.SetupInfo.SyncType);   // the source bits cleared, bits 4..7 kept
            // The last two bytes are the CRC. Zeroing them and running CalculateCrc over the whole
            // block, including those zeros, must give the same two bytes. So GetSetup computes the
            // CRC with its slot zeroed.
            var crc = new[] { written[written.Length - 2], written[written.Length - 1] };
            written[written.Length - 2] = written[written.Length - 1] = 0;
            Assert.Equal(ModbusUtility.CalculateCrc(written), crc);
        }

        [Fact]
        public void BdmEditorKeepsTheBlocksItemsAndRefusesASharedSlaveAddress()
        {
            var st = new byte[Marshal.SizeOf(typeof(SetBdmMainStruct))].Deserialize<SetBdmMainStruct>();
            // Every slave slot gets type 0xFF before slot 0 is filled. Assert.Single below shows
            // that slots of that type are not read as slaves, so only the one TDMM4PDv3 slave
            // appears.
            for (int i = 0; i < st.SlaveDevices.Length; i++) st.SlaveDevices[i].Type = (SlaveTypeBdmMainStruct)0xFF;
            st.SlaveDevices[0] = new SlaveDeviceBdmMainStruct { Type = SlaveTypeBdmMainStruct.TDMM4PDv3, IsActive = 1, ModbusAddress = 5 };
            st.Elements[0] = new ElementBdmMainStruct { Type = ElementTypeBdmMainStruct.PumpAlt, Coordinates = new CoordinatesBdmMainStruct { X = 2, Y = 3 } };
            st.Texts[0].TextUp[0] = (byte)'T';

            var setup = new BdmMainSetup(st);
            Assert.Single(setup.SlaveDevices);
            // Texts come back NUL-padded, and TrimEnd removes the padding.
            Assert.Equal("T", setup.Texts[0].TextUp.TrimEnd('\0'));
            setup.Check();
            var back = setup.GetBdmSetupStruct();
            // Equal serialized bytes show the round trip keeps every field, including the 0xFF
            // slots, the element's coordinates and the text.
            Assert.Equal(st.Serialize(), back.Serialize());

            setup.SlaveDevices.Add(new SlaveDevice { IsActive = true, ModbusAddress = 5 });
            // A second active slave at Modbus address 5 makes Check throw; Assert.Throws requires
            // exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => setup.Check());
        }

        /// <summary>
        /// de-DE has no case of its own and is expected to reach SetupEn, while ru-RU and zh-CN
        /// each reach their own library.
        /// </summary>
        [Theory]
        [InlineData("ru-RU", "SetupRu")]
        [InlineData("zh-CN", "SetupZh")]
        [InlineData("de-DE", "SetupEn")]
        public void SerupIhmCallsTheSetupDialogOfTheCulturesLibrary(string culture, string library)
        {
            // The native library is not here: the call reaches it and fails to load it.
            var e = Assert.Throws<TargetInvocationException>(() => SerupIhm.Invoke("ShowM0", new CultureInfo(culture), new byte[16]));
            // Invoke calls through reflection, so the load failure arrives as a
            // TargetInvocationException wrapping a DllNotFoundException whose message names the
            // library.
            Assert.IsType<DllNotFoundException>(e.InnerException);
            Assert.Contains(library, e.InnerException.Message);
        }

        [Fact]
        public void SerupIhmUnknownEntryGivesNullAndCallbackRegistrationSwallowsAMissingLibrary()
        {
            // An entry name Invoke does not know gives null without loading any library.
            Assert.Null(SerupIhm.Invoke("ShowNothing", new CultureInfo("ru-RU"), new byte[16]));
            // The test passes only if RegisterFirCallbacks returns normally when the library
            // cannot be loaded.
            SerupIhm.RegisterFirCallbacks(new CultureInfo("en-US"), (type, f1, f2) => IntPtr.Zero);
        }
    }
}
