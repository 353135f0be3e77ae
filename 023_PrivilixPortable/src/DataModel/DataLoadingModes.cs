/*
 * Maps device-type strings to a DataLoadingMode through a static table built once by Init, and
 * gives F73OneByOne for any type not in that table.
 */
using System.Collections.Generic;

namespace Privilix.Portable.DataModel
{
    public static class DataLoadingModes
    {
        private static Dictionary<string, DataLoadingMode> Init()
        {
            return new Dictionary<string, DataLoadingMode>{
                    {"DIMLOC",DataLoadingMode.Dimloc},
                    {"R2200",DataLoadingMode.Dimloc},
                    {"3I",DataLoadingMode.Route},
                };
        }

        public static DataLoadingMode GetMode(string deviceType)
        {
            // The lookup is case-sensitive, so "dimloc" falls back to F73OneByOne; a null
            // deviceType makes the dictionary throw ArgumentNullException.
            if (modes.ContainsKey(deviceType))
            {
                return modes[deviceType];
            }
            return DataLoadingMode.F73OneByOne;
        }

        private static Dictionary<string, DataLoadingMode> modes = Init();
    }
}
