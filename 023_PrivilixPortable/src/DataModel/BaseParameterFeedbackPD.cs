using System.Globalization;
using System.Linq;
using JalvaRel.Data;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// What the PD browsers share with the report converters: the values the user set in the PD view for a
    /// measurement, kept in its user PD info block (DeviceMeasurement.USER_PD_INFO_BLOCK, FeedbackParameters), put
    /// back onto its decoded PD data.
    /// </summary>
    public abstract class BaseParameterFeedbackPD
    {
        /// <summary>
        /// Puts the saved values onto the decoded data: "shift" (degrees) becomes the custom phase shift (the device's
        /// own stays in PhaseShift), "sens" ("channel=sensitivity;..." in invariant culture) the channels' and their
        /// matrices' sensitivity, the dataset's one kept in SensDefault. Data that is not a channel collection, or a
        /// measurement without the block, is left as it is.
        /// </summary>
        public static void ParseCustomBlock(IPdDevice<IComplexPulse> device, DeviceMeasurement measurement)
        {
            var collection = device as PdChannelCollection<IComplexPulse>;
            var block = measurement?.Blocks.FirstOrDefault(b => b.Type == DeviceMeasurement.USER_PD_INFO_BLOCK);
            if (collection == null || block == null)
            {
                return;
            }
            var parameters = FeedbackParametersExtension.FromByteArray(block.GetData());
            var shift = parameters?.Get("shift");
            if (shift != null)
            {
                collection.PhaseShiftCustom = double.Parse(shift, CultureInfo.InvariantCulture);
            }
            var sens = parameters?.Get("sens");
            if (string.IsNullOrEmpty(sens))
            {
                return;
            }
            foreach (var pair in sens.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2))
            {
                var number = int.Parse(pair[0], CultureInfo.InvariantCulture);
                var value = float.Parse(pair[1], CultureInfo.InvariantCulture);
                var channel = collection.FirstOrDefault(c => c.Number == number);
                if (channel == null)
                {
                    continue;
                }
                if (channel.SensDefault == null && channel.Sens != value)
                {
                    channel.SensDefault = channel.Sens;
                }
                channel.Sens = value;
                var matrix = collection.Matrix?.FirstOrDefault(m => m.Channel == number);
                if (matrix != null)
                {
                    matrix.Sens = value;
                }
            }
        }

        /// <summary>
        /// Keeps a value for the measurement in its user PD info block (null removes it) and saves the measurement;
        /// false when it cannot be read or written.
        /// </summary>
        protected static bool SaveCustomParameter(MeasureInfo info, string key, string value)
        {
            lock (info.IoLock)
            {
                var measurement = DeviceMeasurement.LoadUnlocked(info);
                if (measurement == null || info.Parent == null)
                {
                    return false;
                }
                var block = measurement.Blocks.FirstOrDefault(b => b.Type == DeviceMeasurement.USER_PD_INFO_BLOCK);
                if (block == null)
                {
                    block = new DeviceMeasurement.Block { Type = DeviceMeasurement.USER_PD_INFO_BLOCK };
                    measurement.Blocks.Add(block);
                }
                var parameters = block.Data == null ? new FeedbackParameters() : FeedbackParametersExtension.FromByteArray(block.GetData());
                parameters.Set(key, value);
                block.Data = parameters.ToByteArray();
                block.IsArchived = false;
                return DeviceFolder.SaveMeasurement(info.Parent, measurement, false);
            }
        }
    }
}
