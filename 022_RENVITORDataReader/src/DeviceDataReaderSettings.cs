/*
 * XML-serialisable configuration for the reader. It holds general scheduling limits, the embedded
 * MQTT server endpoint, and one DeviceInfo per device with its provider and converter type names
 * and free-form key/value settings. DeviceDataReaderSettings.Load and Save round-trip the whole
 * tree through XmlSerializerTools.
 */
using RENVITOR.Data;
using RENVITOR.Data.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace RENVITOR.DataReader
{
	public class KVPair
	{
		[XmlAttribute("Key")]
		public string Key { get; set; }
		[XmlAttribute("value")]
		public string Value { get; set; }
	}

	public class DeviceInfo : IDeviceInfo
	{
		private Dictionary<string, string> _settingsDictionary;
	[XmlAttribute("id")]
		public string Id { get; set; }
		[XmlAttribute("provider")]
		public string ProviderTypeName { get; set; }
		[XmlAttribute("converter")]
		public string ConverterTypeName { get; set; }

		[XmlIgnore]
		public Dictionary<string, string> SettingsDictionary
		{
			get
			{
				// Built once, on first read, from Settings. When keys repeat the first one wins,
				// and later edits to Settings do not reach this cached dictionary.
				if(_settingsDictionary == null)
				{
					_settingsDictionary = new Dictionary<string, string>();
					foreach (var kv in Settings)
					{
						if (!_settingsDictionary.ContainsKey(kv.Key))
							_settingsDictionary.Add(kv.Key, kv.Value);
					}
				}
				return _settingsDictionary;
			}
		}

		public bool GetSetting(string key, out string value)
		{
			// Reads the list directly, not the cache. Returns false both for a missing key and for
			// a key whose value is empty.
			value = Settings?.FirstOrDefault(s => s.Key == key)?.Value;
			return !string.IsNullOrEmpty(value);
		}

		public ObservableCollection<KVPair> Settings { get; set; } = new ObservableCollection<KVPair>();
	}
	public class GeneralSettings
	{
		[XmlAttribute("pollingIntervalMin")]
		public int PollingInterval { get; set; } = 1;
		[XmlAttribute("maxDeviceDatasets")]
		public int MaxDeviceDatasets { get; set; } = 64;
		
	}
	
	public class MqttSettings
	{
		[XmlAttribute("serverAddress")]
		public string ServerAddress { get; set; } = "0.0.0.0";
		[XmlAttribute("serverPort")]
		public int ServerPort { get; set; } = 1883;
		[XmlAttribute("serverEnabled")]
		public bool IsServerEnabled { get; set; } = true;
	}
	public class DeviceDataReaderSettings
	{


		public void Save(string fileName)
		{
			XmlSerializerTools.FileSerializeAs(this, fileName);
		}

		public static DeviceDataReaderSettings Load(string fileName)
		{
			return XmlSerializerTools.FileDeserializeAs<DeviceDataReaderSettings>(fileName);
		}

		public GeneralSettings GeneralSettings { get; set; } = new GeneralSettings();
		public MqttSettings Mqtt { get; set; } = new MqttSettings();
		public ObservableCollection<DeviceInfo> Devices { get; set; } = new ObservableCollection<DeviceInfo>();
	}
}
