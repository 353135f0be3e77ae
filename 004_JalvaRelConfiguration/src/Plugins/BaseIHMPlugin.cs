namespace JalvaRel.Configuration.Plugins
{
    /// <summary>
    /// Base of the plug-ins over the native IHM setup dialogs: where their setup files are
    /// (SetupDirectoryRoot, and the folder of the current device under it).
    /// </summary>
    public abstract class BaseIHMPlugin
    {
        public static string SetupDirectoryRoot { get; set; }

        public static string SetupDirectory { get; set; }
    }
}
