using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Holds the process-wide classifier plug-in the PD expert uses.
    /// </summary>
    public static class ClassifierManager
    {
        public static IClassifierPlugin Current { get; private set; }

        /// <summary>
        /// Installs plugin as the current one. A classifierType given here is used for every
        /// settings entry; null leaves the type named in each entry.
        /// </summary>
        public static void Init(IClassifierPlugin plugin, Type classifierType = null)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));
            plugin.ClassifierType = classifierType;
            Current = plugin;
        }
    }
}
