using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The archive description (archivecontentinfo.drac) that MainWindow's CreateArchiveAsync writes into the ZIP and
    /// UnzipArchiveAsync reads back to place a folder archive under its device. The rest of both jobs (the time filter, the
    /// entry names, the refusal of entries that leave the target) is MainWindow's own and followed through its code.
    /// </summary>
    public class ArchiveTests
    {
        [Fact]
        public void AFolderArchiveTellsItsDeviceTypeAndPathToTheImport()
        {
            // UTF-8, as MainWindow's ARCHIVE_ENCODING.
            var encoding = Encoding.UTF8;
            var written = new ArchiveDetails { IsRootFolder = false, DeviceType = "GIS-DM", Path = "Подстанция\\Ячейка 1" };
            var zip = new MemoryStream();
            using (var archive = new ZipFile(encoding) { UseZip64WhenSaving = Zip64Option.Always })
            {
                archive.AddEntry("637000000000000000.ms", new byte[] { 1 });
                archive.AddEntry(ArchiveDetails.FILENAME, written.ToByteArray(encoding));
                archive.Save(zip);
            }

            zip.Position = 0;
            using (var archive = ZipFile.Read(zip, new ReadOptions { Encoding = encoding }))
            using (var details = new MemoryStream())
            {
                archive.First(e => e.FileName.ToLowerInvariant() == ArchiveDetails.FILENAME).Extract(details);
                var read = ArchiveDetails.FromXml(encoding.GetString(details.ToArray()));
                Assert.False(read.IsRootFolder);
                Assert.Equal("GIS-DM", read.DeviceType);
                Assert.Equal(new[] { "Подстанция", "Ячейка 1" }, read.Path.Trim().Split('\\'));
            }
        }
    }
}
