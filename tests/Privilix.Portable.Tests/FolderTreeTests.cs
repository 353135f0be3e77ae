using System;
using System.IO;
using System.Linq;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The folder tree's state kept at the top of the working directory: the folder-join names (FolderJoinWindow saves
    /// them, the tree load reads them back) and the expanded nodes (saved before the tree is rebuilt, read by each device
    /// and folder as it is built). The folders themselves (DeviceFolder) hold WPF types and do not load under Mono.
    /// </summary>
    public class FolderTreeTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "privilix-" + Guid.NewGuid().ToString("N"));
        private readonly object _oldDirectory = WorkingDirectoryTests.Settings["WorkingDirectory"];

        public FolderTreeTests()
        {
            Directory.CreateDirectory(_directory);
            WorkingDirectoryTests.Settings["WorkingDirectory"] = _directory;
        }

        public void Dispose()
        {
            WorkingDirectoryTests.Settings["WorkingDirectory"] = _oldDirectory;
            FolderJoinManager.Rollback();
            TreeExpandFactory.Reset();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void FolderJoinNamesAreSavedAndReadBackWithTheWorkingDirectory()
        {
            FolderJoinManager.Rollback();
            FolderJoinManager.Items.Items.Add(new FolderJoin { Name = "Ячейка 5" });
            FolderJoinManager.Save();

            // Cancel in the join window drops what was not saved; the next tree load reads the file again.
            FolderJoinManager.Items.Items.Add(new FolderJoin { Name = "unsaved" });
            FolderJoinManager.Rollback();
            Assert.Equal(new[] { "Ячейка 5" }, FolderJoinManager.Items.Items.Select(j => j.Name));

            // Another working directory has its own list; an unreadable file reads as an empty list.
            var other = Path.Combine(_directory, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, FolderJoinManager.FILENAME), "<FolderJoinCollection><Items>");
            WorkingDirectoryTests.Settings["WorkingDirectory"] = other;
            FolderJoinManager.Rollback();
            Assert.Empty(FolderJoinManager.Items.Items);
        }

        [Fact]
        public void ExpandedNodesSavedRelativeToTheWorkingDirectoryAreExpandedOnceOnTheNextLoad()
        {
            var device = Path.Combine(_directory, "GIS-DM");
            var folder = Path.Combine(device, "Substation", "Bay 1");
            Assert.Equal(Path.Combine("GIS-DM", "Substation", "Bay 1"), TreeExpandFactory.MakeRelative(_directory, folder));
            // The form TreeExpandFactory.Save writes: the paths of the expanded device and folder, relative.
            new TreeHistory { Expanded = { TreeExpandFactory.MakeRelative(_directory, device), TreeExpandFactory.MakeRelative(_directory, folder) } }
                .FileSerializeAs(Path.Combine(_directory, "treeviewinfo.xml"));

            TreeExpandFactory.Reset();
            Assert.True(TreeExpandFactory.IsExpanded(device));
            Assert.True(TreeExpandFactory.IsExpanded(folder.ToUpperInvariant()));
            // Each entry answers once, and a folder not saved stays collapsed.
            Assert.False(TreeExpandFactory.IsExpanded(folder));
            Assert.False(TreeExpandFactory.IsExpanded(Path.Combine(device, "Substation")));
        }
    }
}
