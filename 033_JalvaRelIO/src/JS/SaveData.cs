using System;
using System.Collections.Generic;

namespace JalvaRel.IO.JS
{
    /// <summary>
    /// Data a device saved (a file the portable program opens): the device type, when it was saved and the dataset
    /// blocks, by type as in a function-73 dataset.
    /// </summary>
    public class SaveData
    {
        public string DeviceType { get; set; }

        public DateTime SaveTime { get; set; }

        public List<SaveDataBlock> Blocks { get; set; } = new List<SaveDataBlock>();
    }
}
