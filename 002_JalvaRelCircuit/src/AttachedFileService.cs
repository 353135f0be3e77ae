using System;
using System.Collections.Concurrent;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// The attached files opened in this process, by id.
    /// </summary>
    public static class AttachedFileService
    {
        private static readonly ConcurrentDictionary<Guid, AttachedFile> files = new ConcurrentDictionary<Guid, AttachedFile>();

        public static void Add(AttachedFile file)
        {
            files[file.Id] = file;
        }

        /// <summary>
        /// False when no file has that id.
        /// </summary>
        public static bool Remove(Guid id)
        {
            return files.TryRemove(id, out _);
        }
    }
}
