namespace DALNORIO.Data
{
    /// <summary>
    /// Dataset processor plug-in of the DALNORIO server (loaded by DALNORIOPluginManager).
    /// </summary>
    public interface IDalnorioDatasetProcessor
    {
        void OnServerRestart(DalnorioDatasetProcessorStartup startup);
    }
}
