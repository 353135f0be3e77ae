/*
 * Holds the process-wide folder-join list, loaded once from folderjoin.xml in the working
 * directory when the class is first used. Save writes the current list back, and Rollback drops
 * unsaved edits by reloading. Load gives an empty collection when the file is missing or cannot be
 * read, while Save passes any write error to its caller.
 */
using System.IO;
using netExtensionLib.Xml;
using Privilix.Portable.Properties;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Хранит, загружает и сохраняет список объединения папок
    /// </summary>
    public static class FolderJoinManager
    {
        #region Fields

        public const string FILENAME = "folderjoin.xml";
        /// <summary>
        /// The static initializer runs Load, so the working directory is read at first use; a later
        /// change of directory takes effect only at Rollback or Save.
        /// </summary>
        private static FolderJoinCollection items = Load();

        #endregion

        #region Properties

        public static FolderJoinCollection Items
        {
            get { return items; }
        }

        #endregion

        #region Public methods

        public static void Rollback()
        {
            // Replaces the instance, so references to the old Items keep the old list.
            items = Load();
        }

        #endregion

        #region Private methods
        private static string GetPath()
        {
            // A null WorkingDirectory makes Path.Combine throw; Load turns that into an empty
            // list, while Save lets it propagate.
            return Path.Combine(Settings.Default.WorkingDirectory, FILENAME);
        }

        private static FolderJoinCollection Load()
        {
            try
            {
                string file = GetPath();
                if (!File.Exists(file))
                {
                    return new FolderJoinCollection();
                }

                return file.FileDeserializeAs<FolderJoinCollection>();
            }
            catch
            {
                return new FolderJoinCollection();
            }
        }

        public static void Save()
        {
            items.FileSerializeAs(GetPath());
        }

        #endregion
    }
}
