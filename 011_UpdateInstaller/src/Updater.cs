/*
 * Downloads product catalogs and installers over the web and runs an msiexec-based update through
 * a relaunched copy of the installer executable. DownloadXml and DownloadProduct use the shared
 * Credentials and report failures through the Message event instead of throwing.
 * StartInstallProduct copies UpdateInstaller.exe into ROOT, starts the copy with -id, -exe and
 * -path arguments and ends the current process; the copy then calls FinishInstallProduct, which
 * removes the old product, installs the MSI and restarts the program.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net;

namespace UpdateInstaller
{
    public delegate void UpdaterMessageEventHandler(object sender, UpdaterMessageEventArgs e);

    public class UpdaterMessageEventArgs : EventArgs 
    {
        public UpdaterMessageEventArgs(string message)
        {
            Messaage = message;
        }

        public string Messaage
        {
            get;
            private set;
        }
    }

    public class Updater
    {
        #region static
        public const string SELFNAME = @"UpdateInstaller.exe";

        public const string MAN = "Jalvarel";
        public const string UPDATER_DIR = @"Privilix update service";

        /// <summary>
        /// A static constructor runs once before Updater is first used, and the protocol setting it
        /// makes applies to every later web request in the process, not only this class's.
        /// </summary>
        static Updater()
        {
            // Все HttpWebRequests в приложении будут поддерживать
            // TLS 1.0, TLS 1.1 и TLS 1.2;
            System.Net.ServicePointManager.SecurityProtocol = 
                SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;
        }
        #endregion

        #region constructor
        /// <summary>
        /// ROOT is assigned only when createDirectories is true; otherwise it stays null and
        /// CopySelf and DownloadProduct, which combine paths with it, throw ArgumentNullException.
        /// </summary>
        public Updater(bool createDirectories = true)
        {
            if (createDirectories)
            {
                ROOT = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MAN);
                if (!Directory.Exists(ROOT))
                    Directory.CreateDirectory(ROOT);

                ROOT = Path.Combine(ROOT, UPDATER_DIR);
                if (!Directory.Exists(ROOT))
                    Directory.CreateDirectory(ROOT);
            }
        }

        public readonly string ROOT;
        #endregion

        #region public
        public event UpdaterMessageEventHandler Message;

        protected virtual void OnMessage(string message)
        {
            if (Message != null)
            {
                this.Message(this, new UpdaterMessageEventArgs(message));
            }
        }

        /// <summary>
        /// Сама программа (откуда/куда) будет стартована
        /// </summary>
        /// <returns>директория с установщиком</returns>
        public static DirectoryInfo GetBaseDir()
        {
            string location = Assembly.GetEntryAssembly().Location;
            FileInfo fi = new FileInfo(location);
            return fi.Directory;
        }
        /// <summary>
        /// Копирует программу, обновляющую программу
        /// </summary>
        /// <returns>Путь к файлу или null</returns>
        private string CopySelf()
        {
            // Searches the entry assembly's directory and every subdirectory, taking the first
            // file named SELFNAME that enumeration returns.
            FileInfo file = GetBaseDir().EnumerateFiles(SELFNAME,
                SearchOption.AllDirectories).FirstOrDefault();
            if (file == null)
                return null;

            string dst = Path.Combine(ROOT, file.Name);
            // File.Copy without the overwrite flag throws when the target exists, so an earlier
            // copy is deleted first.
            if (File.Exists(dst))
                File.Delete(dst);
            File.Copy(file.FullName, dst);
            return dst;
        }

        public string DownloadProduct(ProductInfo product)
        {
            string file;
            string downloadRoot = Path.Combine(ROOT, product.Name);

            bool loaded = Download(product.Path, downloadRoot, out file);
            // Download can set file before failing, so both the success flag and the file's
            // presence are checked; null means nothing usable was saved.
            return (loaded && File.Exists(file)) ? file : null;
        }

        public void FinishInstallProduct(string id, string path, string exe)
        {
            InstallMsi(path, id, exe);
        }

        private void InstallMsi(string filename, string id, string exe)
        {
            //Deinstall
            Process process;
            Guid productId;
            if (Guid.TryParse(id, out productId))
            {
                // The Guid is written in its hyphenated form between braces, the product-code form
                // msiexec /x takes; an id that is not a Guid skips removal. Both msiexec runs are
                // awaited, so installation starts only after removal ends.
                var start0 = new ProcessStartInfo("msiexec", string.Format("/passive /x {0}{1}{2}", '{', productId, '}'));
                process = Process.Start(start0);
                process.WaitForExit();
            }

            //Install
            var start1 = new ProcessStartInfo("msiexec", string.Format(" /passive /i \"{0}\"", filename));
            process = Process.Start(start1);
            process.WaitForExit();

            if (File.Exists(exe))
                LaunchExe(exe);
        }

        private void LaunchExe(string exepath)
        {
            // Parent of a DirectoryInfo built from the executable's path is the folder holding it,
            // which becomes the working directory.
            var start = new ProcessStartInfo(exepath)
            {
                WorkingDirectory = new DirectoryInfo(exepath).Parent.FullName
            };
            Process.Start(start);
        }

        public void StartInstallProduct(string installer, ProductInfo product, bool runAsAdmin = false)
        {
            if (string.IsNullOrEmpty(installer))
                return;

            string copyUpdater = CopySelf();
            if (string.IsNullOrEmpty(copyUpdater))
                return;

            string exeName = Assembly.GetEntryAssembly().Location;
            // These are the three switches Program.Main requires; exe is this process's own
            // executable, so the copy can restart it after installing.
            var args = string.Format("-id=\"{0}\" -exe=\"{1}\" -path=\"{2}\"", product.Id, exeName, installer);
            ProcessStartInfo info = new ProcessStartInfo(copyUpdater, args);
            if (runAsAdmin)
                info.Verb = "runas";
            Process.Start(info);
            // Environment.Exit ends the process here, so no caller code after this call runs.
            Environment.Exit(0);
        }

        public bool DownloadXml<T>(string uri, out T file)
        {
            // file stays default(T) on any failure, since network and deserialization exceptions
            // are caught and only reported as messages.
            file = default(T);
            try
            {
                using (WebClient web = new WebClient())
                {
                    web.Credentials = Credentials;
                    byte[] data = web.DownloadData(uri);
                    file = XmlHelper.FileDeserializeAs<T>(data);
                    return true;
                }
            }
            catch (Exception exp)
            {
                OnMessage(exp.Message);
                return false;
            }
        }

        public ICredentials Credentials
        {
            get;
            set;
        }

        public bool Download(string uri, string root, out string path)
        {
            path = null;

            try
            {
                Uri u = new Uri(uri);
                if ((u.Segments == null) || (u.Segments.Length == 0))
                    return false;

                if (!Directory.Exists(root))
                    Directory.CreateDirectory(root);

                path = Path.Combine(root, u.Segments[u.Segments.Length - 1]);
                using (WebClient web = new WebClient())
                {
                    web.Credentials = Credentials;
                    web.DownloadFile(u, path);
                    return true;
                }
            }
            catch (Exception exp)
            {
                OnMessage(exp.Message);
                return false;
            }
        }
        #endregion
    }
}
