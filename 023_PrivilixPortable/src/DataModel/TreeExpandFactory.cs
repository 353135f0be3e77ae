/*
 * Remembers which device and folder nodes of the tree were expanded, in treeviewinfo.xml inside
 * the working directory. Save gathers expanded devices and their expanded folders that have
 * children, and stores each path relative to that directory; loading joins them back into absolute
 * paths. Instance loads lazily, and IsExpanded consumes each entry it matches, so every saved node
 * is reported expanded once per load; Reset reloads the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privilix.Portable.Properties;
using netExtensionLib.Xml;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Expanded holds relative paths in the file and absolute paths once loaded through GetHistory.
    /// </summary>
    public sealed class TreeHistory
    {
        private List<string> _expanded = new List<string>();

        public List<string> Expanded
        {
            get { return _expanded; }
            set { _expanded = value; }
        }
    }

    public static class TreeExpandFactory
    {
        private const string FILENAME = "treeviewinfo.xml";

        private static TreeHistory instance;

        /// <summary>
        /// Gives an empty history when there is no working directory, no file, or a read error.
        /// MakeRelative returns paths on another root unchanged, and Path.Combine keeps a rooted
        /// second argument as it is, so such entries survive; an entry that makes Combine throw is
        /// skipped.
        /// </summary>
        private static TreeHistory GetHistory()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.Default.WorkingDirectory)) { return new TreeHistory(); }
                var file = Path.Combine(Settings.Default.WorkingDirectory, FILENAME);
                if (!File.Exists(file)) { return new TreeHistory(); }

                var items = file.FileDeserializeAs<TreeHistory>();
                var result = new TreeHistory();
                foreach (var item in items.Expanded)
                {
                    try
                    {
                        result.Expanded.Add(Path.Combine(Settings.Default.WorkingDirectory, item));
                    }
                    catch { }
                }
                return result;
            }
            catch { return new TreeHistory(); }
        }

        public static TreeHistory Instance
        {
            get
            {
                // Loaded on first access only; a later change of working directory needs Reset.
                if (instance == null) { instance = GetHistory(); }
                return instance;
            }
        }

        public static void Reset()
        {
            instance = GetHistory();
        }

        /// <summary>
        /// Splits both paths on the directory separator only, finds the shared leading segments
        /// ignoring case, adds ".." for each remaining non-empty segment of fromDirectory, then
        /// appends the rest of toPath. From C:\Data\Work to C:\Data\Work\Dev1\F gives "Dev1\F";
        /// from C:\Data\Work\ to C:\Data\Other gives "..\Other"; equal paths give an empty string.
        /// </summary>
        public static string MakeRelative(string fromDirectory, string toPath)
        {
            if (fromDirectory == null)
            {
                throw new System.ArgumentNullException("fromDirectory");
            }

            if (toPath == null)
            {
                throw new System.ArgumentNullException("toPath");
            }

            // Paths rooted on different roots (compared ignoring case) have no relative form, so
            // toPath comes back as given.
            if ((System.IO.Path.IsPathRooted(fromDirectory)
                && System.IO.Path.IsPathRooted(toPath))
                && (string.Compare(System.IO.Path.GetPathRoot(fromDirectory),
                System.IO.Path.GetPathRoot(toPath), true) != 0))
            {
                return toPath;
            }

            System.Collections.Generic.List<string> relativePath = new System.Collections.Generic.List<string>();
            string[] fromDirectories = fromDirectory.Split(System.IO.Path.DirectorySeparatorChar);

            string[] toDirectories = toPath.Split(System.IO.Path.DirectorySeparatorChar);
            int length = System.Math.Min(fromDirectories.Length, toDirectories.Length);

            int lastCommonRoot = -1;
            int index;

            // find common root
            for (index = 0; index < length; index++)
            {
                if (string.Compare(fromDirectories[index], toDirectories[index], true) != 0)
                {
                    break;
                }

                lastCommonRoot = index;
            }

            // No shared first segment, for example two relative paths starting in different
            // folders, also returns toPath unchanged.
            if (lastCommonRoot == -1)
            {
                return toPath;
            }

            // add relative folders in from path
            for (index = lastCommonRoot + 1; index < fromDirectories.Length; index++)
            {
                // Empty segments, as from a trailing separator, add no "..".
                if (fromDirectories[index].Length > 0)
                {
                    relativePath.Add("..");
                }
            }

            // add to folders to path
            for (index = lastCommonRoot + 1; index < toDirectories.Length; index++)
            {
                relativePath.Add(toDirectories[index]);
            }

            // create relative path
            string[] relativeParts = new string[relativePath.Count];
            relativePath.CopyTo(relativeParts, 0);

            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), relativeParts);
        }

        public static bool IsExpanded(string path)
        {
            try
            {
                if (Instance.Expanded.Count == 0) { return false; }
                // The match ignores case; the entry is removed, so asking again for the same path
                // returns false. A null path throws here and gives false.
                var entry = Instance.Expanded.FirstOrDefault(e => e.ToLowerInvariant() == path.ToLowerInvariant());
                if (entry == null) { return false; }
                Instance.Expanded.Remove(entry);
                return true;
            }
            catch { return false; }
        }

        public static void Save(DeviceList list, string dir = null)
        {
            var oldPath = Settings.Default.WorkingDirectory;
            try
            {
                // A given dir temporarily replaces the working directory, so paths are relative to
                // dir and the file is written there; finally restores the old value.
                if (!string.IsNullOrEmpty(dir)) { Settings.Default.WorkingDirectory = dir; }
                var currentPath = Settings.Default.WorkingDirectory;

                if (string.IsNullOrEmpty(currentPath)) { return; }

                var file = Path.Combine(currentPath, FILENAME);
                var items = new TreeHistory();

                // Only expanded devices are visited, so expanded folders under a collapsed device
                // are not saved, and folders without children are skipped.
                foreach (var device in list.Items.Where(d => d.IsExpanded))
                {
                    items.Expanded.Add(MakeRelative(currentPath, device.ActualDirectory));

                    foreach (var folder in device.GetAllFolders().Where(f => f.IsExpanded && f.Children.Count > 0))
                    {
                        items.Expanded.Add(MakeRelative(currentPath, folder.GetFullPath()));
                    }
                }

                // Overwrites the whole file; any error is swallowed and the old file may remain.
                items.FileSerializeAs(file);
            }
            catch { }
            finally
            {
                if (!string.IsNullOrEmpty(dir)) { Settings.Default.WorkingDirectory = oldPath; }
            }
        }
    }
}
