namespace netExtensionLib.Plugin
{
    /// <summary>
    /// The plug-in loader the callers name in netExtensionLib.Plugin is the one 018 holds
    /// (RENVITOR.Data.Utils.PluginLoader): this name hands on to it.
    /// </summary>
    public class PluginLoader : RENVITOR.Data.Utils.PluginLoader
    {
    }
}
