/*
 * Loads dataset-processor plugins into a shared concurrent bag and relays server restarts to them.
 * Init activates every IDalnorioDatasetProcessor found by the plugin loader, searching all
 * subdirectories. OnServerRestart passes the startup settings to each plugin in turn. Exceptions
 * are swallowed in both methods.
 */
using JalvaRel.Data.CommonDataModel;
using System.Collections.Concurrent;
using System.IO;

namespace DALNORIO.Data
{
    public class DalnorioDatasetProcessorStartup
    {
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public ISPDSLog Log { get; set; }
        public ISPDSPdExpert PdExpert { get; set; }
        public DALNORIOConfiguration Configuration { get; set; }
    }

    public class DalnorioDatasetProcessorContext
    {
        public TransportMatrix Dataset { get; set; }
    }

    public static class DALNORIOPluginManager
    {
        public static ConcurrentBag<IDalnorioDatasetProcessor> Plugins { get; } = new ConcurrentBag<IDalnorioDatasetProcessor>();

        public static void OnServerRestart(DalnorioDatasetProcessorStartup startup)
        {
            // Each call has its own try, so a plugin that throws does not stop the rest from being
            // notified.
            foreach (var item in Plugins)
                try
                {
                    item.OnServerRestart(startup);
                }
                catch
                { }
        }

        public static void Init()
        {
            try
            {
                // If enumeration fails partway, plugins added before the failure stay in the bag.
                // A second Init adds them again, since a bag permits duplicates.
                foreach (var plugin in netExtensionLib.Plugin.PluginLoader.Current.ActivaleAll<IDalnorioDatasetProcessor>(SearchOption.AllDirectories))
                {
                    Plugins.Add(plugin);                    
                }
            }
            catch
            {
            }            
        }
    }
}
