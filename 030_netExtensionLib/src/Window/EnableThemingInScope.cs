/*
 * Makes native Win32 dialogs on the calling thread draw with visual styles by activating an
 * activation context built from a Common Controls 6 manifest. The context is created once, under a
 * lock, and shared by all instances; each instance holds only its own activation cookie.
 * Activation contexts stack per thread, so an instance should be disposed on the thread that made
 * it, innermost first.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace netExtensionLib.Window
{
    /// <summary>
    /// While it lives, Win32 dialogs opened from this thread (the native device setup dialogs) draw with
    /// the themed Common Controls 6: an activation context naming that version is activated, and
    /// Dispose deactivates it. Off Windows, or when the context cannot be made, it does nothing.
    /// </summary>
    public sealed class EnableThemingInScope : IDisposable
    {
        private const string Manifest =
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\"><dependency><dependentAssembly>" +
            "<assemblyIdentity type=\"win32\" name=\"Microsoft.Windows.Common-Controls\" version=\"6.0.0.0\" " +
            "processorArchitecture=\"*\" publicKeyToken=\"6595b64144ccf1df\" language=\"*\"/>" +
            "</dependentAssembly></dependency></assembly>";

        private static readonly object Sync = new object();
        /// <summary>
        /// Shared handle; once set it stays for the rest of the process and is never released.
        /// </summary>
        private static IntPtr _context = IntPtr.Zero;
        /// <summary>
        /// Set before the first attempt, so a failure is final and later instances do not retry.
        /// </summary>
        private static bool _contextTried;
        /// <summary>
        /// Zero means there is nothing to deactivate, which makes Dispose a no-op after a failed
        /// activation or a second call.
        /// </summary>
        private IntPtr _cookie = IntPtr.Zero;

        public EnableThemingInScope(bool enable)
        {
            // Short-circuits: the context is only made when enabled on Windows NT, and activation
            // is only tried when the context exists.
            if (enable && Environment.OSVersion.Platform == PlatformID.Win32NT && EnsureContext()
                && !ActivateActCtx(_context, out _cookie))
            {
                _cookie = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            if (_cookie != IntPtr.Zero)
            {
                DeactivateActCtx(0, _cookie);
                _cookie = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The context is made once per process from a manifest file in the temp folder.
        /// </summary>
        private static bool EnsureContext()
        {
            lock (Sync)
            {
                if (!_contextTried)
                {
                    _contextTried = true;
                    // Any error writing the file or creating the context is swallowed, leaving
                    // _context zero.
                    try
                    {
                        var path = Path.Combine(Path.GetTempPath(), "netExtensionLib.CommonControls6.manifest");
                        File.WriteAllText(path, Manifest);
                        var actCtx = new ACTCTX { cbSize = Marshal.SizeOf(typeof(ACTCTX)), lpSource = path };
                        // CreateActCtx signals failure with INVALID_HANDLE_VALUE (-1), not zero.
                        var context = CreateActCtx(ref actCtx);
                        if (context != new IntPtr(-1))
                        {
                            _context = context;
                        }
                    }
                    catch
                    {
                    }
                }
                return _context != IntPtr.Zero;
            }
        }

        /// <summary>
        /// Mirrors the Win32 ACTCTX layout; with dwFlags zero, only cbSize and lpSource are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeactivateActCtx(int dwFlags, IntPtr lpCookie);
    }
}
