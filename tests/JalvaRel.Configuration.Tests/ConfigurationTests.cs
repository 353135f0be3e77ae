using System;
using System.Globalization;
using System.Reflection;
using JalvaRel.Configuration;
using JalvaRel.Configuration.Plugins;
using Xunit;

namespace JalvaRel.Configuration.Tests
{
    /// <summary>A configuration plug-in as the device plug-ins (005) are written.</summary>
    public class TestDevicePlugin : IDeviceConfigurationPlugin
    {
        public string TypeSoftware => "TESTDEVICE";
        public string TypeHardware => "TESTDEVICE-HW";
        public string PreShowCommand => null;
        public PluginType Type => PluginType.Configuration;
        public bool NeedWindowSetup => false;

        public ConfigurationResult Show(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback)
        {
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
            Assert.Null(DeviceConfigurationPluginManager.Factory.ByType("testdevice"));
        }

        [Fact]
        public void ByTypeFindsTheDeviceEditorPluginInTheProgramFolder()
        {
            var plugin = DeviceConfigurationPluginManager.Factory.ByType("TDMM4PDv3");
            Assert.Equal("JalvaRel.Devices.TDMM4V3.Plugin", plugin.GetType().FullName);
            Assert.Equal("JalvaRel.Devices", plugin.GetType().Assembly.GetName().Name);
            Assert.Equal(PluginType.Configuration, plugin.Type);
        }

        [Theory]
        [InlineData("ru-RU", "SetupRu")]
        [InlineData("zh-CN", "SetupZh")]
        [InlineData("de-DE", "SetupEn")]
        public void SerupIhmCallsTheSetupDialogOfTheCulturesLibrary(string culture, string library)
        {
            // The native library is not here: the call reaches it and fails to load it.
            var e = Assert.Throws<TargetInvocationException>(() => SerupIhm.Invoke("ShowM0", new CultureInfo(culture), new byte[16]));
            Assert.IsType<DllNotFoundException>(e.InnerException);
            Assert.Contains(library, e.InnerException.Message);
        }

        [Fact]
        public void SerupIhmUnknownEntryGivesNullAndCallbackRegistrationSwallowsAMissingLibrary()
        {
            Assert.Null(SerupIhm.Invoke("ShowNothing", new CultureInfo("ru-RU"), new byte[16]));
            SerupIhm.RegisterFirCallbacks(new CultureInfo("en-US"), (type, f1, f2) => IntPtr.Zero);
        }
    }
}
