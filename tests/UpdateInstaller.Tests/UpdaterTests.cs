/*
 * Runs the installer end to end: its entry point is invoked with arguments while PATH points first
 * to a msiexec stub. The stub records each call in the file named by MSIEXEC_LOG, and RunMain
 * returns that log. The other tests cover the updater's download side: reading a serialized
 * product list from a file URI, looking a product up, and copying its package locally, along with
 * how a failed download is reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UpdateInstaller;
using Xunit;

namespace UpdateInstaller.Tests
{
    /// <summary>
    /// Runs the installer's own Main with the msiexec stand-in of stubs/msiexec on PATH.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Product code, used both for the uninstall call and for the lookup in the product list.
        /// </summary>
        const string Id = "51c66a10-9c1c-4a36-b7ee-25c71c05b36d";

        /// <summary>
        /// Walks up from the test binary folder until it reaches the folder that holds the solution
        /// file.
        /// </summary>
        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "JalvaRel.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// The environment variables are set process-wide, so the stub is found before any real
        /// msiexec. An empty string means msiexec was never called.
        /// </summary>
        static string RunMain(string dir, params string[] args)
        {
            var log = Path.Combine(dir, "msiexec.log");
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot(), "stubs", "msiexec") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            typeof(Updater).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void MainUninstallsInstallsAndRestartsTheApp()
        {
            var dir = NewDir();
            var msi = Path.Combine(dir, "pkg.msi");
            File.WriteAllText(msi, "msi");
            var started = Path.Combine(dir, "started");
            var app = Path.Combine(dir, "app.sh");
            // The app is a shell script that creates the started file, so that the restart can be
            // observed; chmod makes it executable.
            File.WriteAllText(app, "#!/bin/sh\ntouch '" + started + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + app + "\"").WaitForExit();

            var log = RunMain(dir, "-id=\"" + Id + "\"", "-exe=\"" + app + "\"", "-path=\"" + msi + "\"");

            // The old product is uninstalled by its braced code first, then the package is
            // installed, both passively.
            Assert.Equal(new[] { "/passive /x {" + Id + "}", "/passive /i " + msi },
                log.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // The app starts asynchronously, so the test polls for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void MainWithAMissingArgumentDoesNothing()
        {
            var dir = NewDir();
            // Without -id, Main calls msiexec not at all.
            Assert.Equal(string.Empty, RunMain(dir, "-exe=app", "-path=pkg.msi"));
        }

        [Fact]
        public void ProductIsFoundInTheUpdateListAndDownloaded()
        {
            var dir = NewDir();
            var msi = Path.Combine(dir, "privilix.msi");
            File.WriteAllText(msi, "package");
            var list = new UpdateInfo();
            list.Products.Add(new ProductInfo { Id = Guid.NewGuid(), Key = "OTHER", Name = "Other", Path = new Uri(msi).AbsoluteUri });
            // Both products point to the same file; only the key and id tell them apart.
            list.Products.Add(new ProductInfo { Id = Guid.Parse(Id), Key = "JALVAREL", Name = "Privilix", Version = "2.1", Path = new Uri(msi).AbsoluteUri });
            var xml = Path.Combine(dir, "productinfo.xml");
            list.FileSerializeAs(xml);

            var updater = new Updater();
            Assert.True(updater.DownloadXml<UpdateInfo>(new Uri(xml).AbsoluteUri, out var info));
            var product = info.GetProduct(Id, "JALVAREL");
            Assert.Equal("2.1", product.Version);
            // A lookup by key alone returns the very same instance.
            Assert.Same(product, info.GetProduct("JALVAREL"));

            var file = updater.DownloadProduct(product);
            Assert.Equal(Path.Combine(updater.ROOT, "Privilix", "privilix.msi"), file);
            Assert.Equal("package", File.ReadAllText(file));
        }

        [Fact]
        public void AFailedDownloadReportsItsErrorAndReturnsFalse()
        {
            var updater = new Updater(false);
            string message = null;
            // The error reaches subscribers through the Message event rather than an exception.
            updater.Message += (s, e) => message = e.Messaage;
            Assert.False(updater.DownloadXml<UpdateInfo>(new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")).AbsoluteUri, out var info));
            Assert.Null(info);
            Assert.False(string.IsNullOrEmpty(message));
        }
    }
}
