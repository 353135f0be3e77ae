/*
 * Holds one "PD" record for a sensor: a timestamp, the sensor id and raw file bytes, with Content
 * reading and writing those same bytes.
 */
using System;
using System.IO;
using System.Linq;
using DALNORIO.AppLevel.Data;
using DALNORIO.AppLevel.Data.Stack;

namespace DALNORIO.AppLevel.Sever.Dataset
{
    public class ElmerixPdData : BaseProviderData
    {
        public ElmerixPdData(DateTime time, SensorId id, byte[] file)
        {
            DataType = "PD";
            Time = time;
            Id = id;
            File = file;
        }

        /// <summary>
        /// Copies type, time and id from another record; MemoryStream.ToArray returns a new array,
        /// so this record does not share the source's buffer, and a null source Content makes the
        /// MemoryStream constructor throw.
        /// </summary>
        public ElmerixPdData(IProviderData source)
        {
            DataType = source.DataType;
            Time = source.Time;
            Id = source.Id;
            using (var ms = new MemoryStream(source.Content))
            {
                File = ms.ToArray();
            }
        }

        public byte[] File { get; set; }

        public override byte[] Content
        {
            get
            {
                if (File == null) return null;
                return File;
            }
            set
            {
                File = value;
            }
        }

        
    }
}
