using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Data.ViewModels
{
    /// <summary>
    /// The scale settings of every measurement type, kept as one XML string in the application settings.
    /// </summary>
    public class ScaleSettingsCollectionViewModel
    {
        public static ScaleSettingsCollectionViewModel Default { get; set; }

        public List<ScaleSettingsViewModel> Items { get; set; } = new List<ScaleSettingsViewModel>();

        /// <summary>
        /// The settings of the type, added (disabled) when the type has none yet.
        /// </summary>
        public ScaleSettingsViewModel GetScaleSettings(MeasurementType type)
        {
            lock (Items)
            {
                var result = Items.FirstOrDefault(i => i.MeasurementType == type);
                if (result == null)
                {
                    result = new ScaleSettingsViewModel { MeasurementType = type };
                    Items.Add(result);
                }
                return result;
            }
        }

        public List<ScaleSettingsViewModel> Select(IEnumerable<MeasurementType> types)
        {
            return types.Distinct().Select(GetScaleSettings).ToList();
        }

        /// <summary>
        /// The settings of the types of the device's enabled channels and matrices; null without a device.
        /// </summary>
        public List<ScaleSettingsViewModel> Select(IPdDevice<IComplexPulse> device)
        {
            if (device == null)
                return null;
            var types = device.Where(c => c.IsEnabled).Select(c => c.MeasurementType);
            if (device.Matrix != null)
                types = types.Concat(device.Matrix.Where(m => m.IsEnabled).Select(m => m.MeasurementType));
            return Select(types);
        }

        /// <summary>
        /// An empty collection for empty text; unreadable text throws.
        /// </summary>
        public static ScaleSettingsCollectionViewModel FromXmlString(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return new ScaleSettingsCollectionViewModel();
            using (var reader = new StringReader(xml))
                return (ScaleSettingsCollectionViewModel)new XmlSerializer(typeof(ScaleSettingsCollectionViewModel)).Deserialize(reader);
        }

        public string ToXmlString()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(ScaleSettingsCollectionViewModel)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
