/*
 * Prepares the application at startup: it sets several library-wide options and registers
 * classifier and assembly references before base startup runs. It then reads the command-line
 * arguments. If the joined arguments name an existing file with the msrt extension, it sets the
 * static Playback and FilePath properties for other code to read. Last, it lowers the default
 * animation frame rate.
 */
using JalvaRel.Data;
using JalvaRel.Location;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools;
using Jalvarel.Expert.Kernel;
using netExtensionLib.Window;
using System.Windows;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only by TryParse, and stays false unless the startup arguments name an existing
        /// .msrt file.
        /// </summary>
        public static bool Playback { get; set; }
        public static string FilePath { get; set; }
        /// <summary>
        /// All arguments are joined with spaces, so a path that was split at its spaces is put back
        /// together; for example, arguments "C:\My" and "rec.msrt" become "C:\My rec.msrt". Any
        /// exception leaves Playback and FilePath unchanged.
        /// </summary>
        void TryParse(StartupEventArgs e)
        {
            try
            {
                if (e.Args.Length == 0)
                    return;
                string file = string.Join(" ", e.Args);
                if (!System.IO.File.Exists(file))
                    return;
                // The extension is compared without its dot and in lower case, so ".MSRT" also
                // matches.
                string ext = System.IO.Path.GetExtension(file).Trim('.').ToLowerInvariant();
                if (ext == "msrt")
                {
                    Playback = true;
                    FilePath = file;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// base.OnStartup raises the Startup event, so Startup handlers run after the library
        /// settings above but before TryParse sets Playback and FilePath.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            MatrixConverter.ModernFormat = false;
            Win32WindowTools.Initialize();
            PdWrapper.IntermeasureSelection = true;
            DynamicSubsystemProcessor.ExtraReferences.Add(typeof(JalvaRel.Server.DB.MainMonitoringServer).Assembly);
            JalvaRel.PdExpert.ClassifierManager.Init(new Classification.DefaultClassifierPlugin(), typeof(Classification.SVMPDClassifierLongSpectrum));
            base.OnStartup(e);
            this.TryParse(e);
            // Overriding the metadata of DesiredFrameRateProperty makes 20 the default frame rate
            // for every Timeline that does not set its own.
            System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(System.Windows.Media.Animation.Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 20 });
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
