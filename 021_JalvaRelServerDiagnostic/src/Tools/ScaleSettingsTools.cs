/*
 * Keeps the shared scale-settings collection in step with an application setting that holds it as
 * an XML string. Load fills the shared Default instance from that string, and SaveAsync writes it
 * back and can persist the settings. The Select overloads read from Default, so Load must run
 * before them.
 */
using JalvaRel.Data;
using JalvaRel.Data.ViewModels;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public static class ScaleSettingsTools
	{
		/// <summary>
		/// Callers cannot await this wrapper, and SaveAsync already swallows its own errors.
		/// </summary>
		public static async void Save(bool saveAppSettings = false)
		{
            await SaveAsync(saveAppSettings);
		}

		public static List<ScaleSettingsViewModel> Select(IPdDevice<IComplexPulse> device)
		{
			// Returns null instead of throwing when Load has not yet set Default.
			return ScaleSettingsCollectionViewModel.Default?.Select(device);
		}

		public static List<ScaleSettingsViewModel> Select(IEnumerable<MeasurementType> type)
		{
			return ScaleSettingsCollectionViewModel.Default.Select(type);
		}

		public static ScaleSettingsViewModel Select(MeasurementType type)
		{
			return ScaleSettingsCollectionViewModel.Default.GetScaleSettings(type);
		}

		public static void Load()
		{
            try
            {
                if (ScaleSettingsCollectionViewModel.Default == null)
                {
                    // Parsing happens only while Default is null; if it throws, the empty catch
                    // leaves Default null.
                    ScaleSettingsCollectionViewModel.Default = ScaleSettingsCollectionViewModel.FromXmlString(Settings.Default.ScaleSettingsCollection);
                }
            }
            catch
            {

            }
		}

		public async static Task SaveAsync(bool saveAppSettings = false)
		{
            try
            {
                if (ScaleSettingsCollectionViewModel.Default != null)
                {
                    Settings.Default.ScaleSettingsCollection = ScaleSettingsCollectionViewModel.Default.ToXmlString();
                }

                if (saveAppSettings)
                {
                    // The settings file is written on the thread pool so the caller's thread is
                    // not blocked.
                    await Task.Run(delegate
                    {
                        Settings.Default.Save();
                    });
                }
            }
            catch
            {
            }
		}
	}
}
