using netExtensionLib.Xml;
using System.Collections.Generic;
using System.IO;

namespace JalvaRel.Server.Decimation
{
    /// <summary>
    /// Contains information about decimation progress
    /// </summary>
    public class DecimationInfo
    {
        /// <summary>
        /// Save file path
        /// </summary>
        public void Save(string filename)
        {
            this.FileSerializeAs<DecimationInfo>(filename);
        }
        /// <summary>
        /// Load file path
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static DecimationInfo LoadOrCreate(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return new DecimationInfo();
                return SerializationExtension.FileDeserializeAs<DecimationInfo>(file);
            }
            catch
            {
                return new DecimationInfo();
            }
        }
        /// <summary>
        /// Devices
        /// </summary>
        public List<DeviceDecimationInfo> Devices { get; set; } = new List<DeviceDecimationInfo>();
    }
}
