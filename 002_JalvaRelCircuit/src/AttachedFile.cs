using System;
using System.IO;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// A document (pdf, image) stored inside the schematic, optionally bound to a group.
    /// </summary>
    public class AttachedFile
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Id of the group the file belongs to; null for the file of the whole schematic.
        /// </summary>
        public Guid? BindingId { get; set; }

        /// <summary>
        /// File name with extension.
        /// </summary>
        public string Name { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Reads the file and registers it with <see cref="AttachedFileService"/>.
        /// </summary>
        public static AttachedFile FromFile(string path)
        {
            var file = new AttachedFile { Name = Path.GetFileName(path), Data = File.ReadAllBytes(path) };
            AttachedFileService.Add(file);
            return file;
        }
    }
}
