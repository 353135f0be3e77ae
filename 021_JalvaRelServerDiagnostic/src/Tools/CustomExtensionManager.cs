/*
 * Loads every ICustmPdExtension that PluginLoader finds in the top directory only, once when the
 * class is initialized; Extensions stays null if loading throws.
 */
using JalvaRel.PdExpert;
using netExtensionLib.Plugin;
using System.IO;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public static class CustomExtensionManager
	{
		static ICustmPdExtension[] Load()
		{
			try
			{
				return PluginLoader.Current.ActivaleAll<ICustmPdExtension>(SearchOption.TopDirectoryOnly).ToArray();
			}
			catch {  return null;  }
		}

		public static ICustmPdExtension[] Extensions { get; } = Load();
	}
}
