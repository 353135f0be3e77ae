using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace JalvaRel.Location
{
    /// <summary>
    /// Keeps the cable structure of device channels beside the routes of the schematic database (one
    /// XML file per device and channel in its Root folder).
    /// </summary>
    public static class CableStructureTools
    {
        public static bool IsEnabled => LocationShematicDatabase.IsDefined;

        /// <summary>
        /// Writes cable_{device}_{channel}.xml in the background, then calls the context's
        /// ErrorHandler with the error, or null when saved.
        /// </summary>
        public static void Save(CableStructureToolsContext context)
        {
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    Directory.CreateDirectory(LocationShematicDatabase.Root);
                    new XElement("CableStructure",
                        new XAttribute("DeviceId", context.DeviceId),
                        new XAttribute("Channel", context.Channel),
                        new XAttribute("Len", context.Len),
                        new XAttribute("Vop", context.Vop),
                        (context.Joints ?? new double[0]).Select(j => new XElement("Joint", j)))
                        .Save(Path.Combine(LocationShematicDatabase.Root, $"cable_{context.DeviceId}_{context.Channel}.xml"));
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                context.ErrorHandler?.Invoke(error);
            });
        }
    }
}
