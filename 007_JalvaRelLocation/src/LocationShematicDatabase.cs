using System.IO;
using System.Xml.Serialization;

namespace JalvaRel.Location
{
    /// <summary>
    /// The routes of the measurement folder named by Root, kept in an XML file there.
    /// </summary>
    public static class LocationShematicDatabase
    {
        public const string FileName = "LocationShematic.xml";

        /// <summary>
        /// Folder whose routes are loaded and saved.
        /// </summary>
        public static string Root { get; set; }

        /// <summary>
        /// Folder new measurements are recorded to.
        /// </summary>
        public static string SavePath { get; set; }

        /// <summary>
        /// Set once a measurement was written to SavePath.
        /// </summary>
        public static bool DataWasSaved { get; set; }

        public static bool IsDefined => !string.IsNullOrEmpty(Root);

        private static string FilePath => Path.Combine(Root, FileName);

        /// <summary>
        /// The stored routes; null when no folder is set, there is no file or it cannot be read.
        /// </summary>
        public static LocationTreeWrappeerCollection Load()
        {
            try
            {
                if (!IsDefined || !File.Exists(FilePath))
                    return null;
                LocationTreeWrappeerCollection result;
                using (var stream = File.OpenRead(FilePath))
                    result = (LocationTreeWrappeerCollection)new XmlSerializer(typeof(LocationTreeWrappeerCollection)).Deserialize(stream);
                foreach (var item in result.Items)
                    item.Tree?.SetParentsDown();
                return result;
            }
            catch
            {
                return null;
            }
        }

        public static void Save(LocationTreeWrappeerCollection collection)
        {
            if (!IsDefined)
                return;
            Directory.CreateDirectory(Root);
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(LocationTreeWrappeerCollection)).Serialize(stream, collection);
        }
    }
}
