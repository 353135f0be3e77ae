/*
 * Activates each ICustomConverterPlugin found by PluginLoader with SearchOption.TopDirectoryOnly
 * once, when the class is first used, and keeps that array. A failure during loading yields an
 * empty array instead of an exception.
 */
using System.Linq;
using netExtensionLib.Plugin;
using System.IO;
using JalvaRel.Data;

namespace Privilix.Portable
{
    public static class CustomConverteerPluginManager
    {
        private static readonly ICustomConverterPlugin[] items = Init();

        public static ICustomConverterPlugin[] Items
        {
            get { return items; }
        }

        private static ICustomConverterPlugin[] Init()
        {
            try
            {
                return PluginLoader.Current.ActivaleAll<ICustomConverterPlugin>(System.IO.SearchOption.TopDirectoryOnly).ToArray();
            }
            catch
            {
                return new ICustomConverterPlugin[0];
            }
        }
        /// <summary>
        /// Reports whether at least one plugin was found; calling it also forces the one-time
        /// loading.
        /// </summary>
        public static bool Load()
        {
            return Items.Length > 0;
        }

    }
}
