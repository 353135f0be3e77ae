/*
 * Wraps one sensor's PD data file as provider data. The first constructor builds new "PD" data
 * from a time, a sensor id and the file bytes. The second copies the type, time, id and content
 * from any other provider data. Content reads and writes the same array that File holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALNORIO.AppLevel.Sever.Dataset
{
    public class ElmerixPdData : DALNORIO.AppLevel.Data.BaseProviderData
    {
        public ElmerixPdData(DateTime time, DALNORIO.AppLevel.Data.Stack.SensorId id, byte[] file) : base()
        {
            this.DataType = "PD";
            Time = time;
            this.Id = id;            
            this.File = file;
        }

        public ElmerixPdData(DALNORIO.AppLevel.Data.IProviderData source) 
        {
            DataType = source.DataType;
            Time = source.Time;
            Id = source.Id;
            // ToArray returns a new array, so later changes to the source's Content bytes don't
            // reach File. A null source Content throws here.
            using (var stream = new System.IO.MemoryStream(source.Content))
            {                
                this.File = stream.ToArray();
            }
        }

        public byte[] File { get; set; }

        public override byte[] Content
        {
            get
            {
                if (File == null)
                    return null;

                return File;

            }
            set
            {
                File = value;
            }
        }
    }
}
