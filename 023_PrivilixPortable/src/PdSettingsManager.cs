/*
 * Works out which .pdes settings file the PD expert result provider reads, and hands that path to
 * the provider. A culture-specific base file is looked up when the type loads and again each time
 * Culture is set. Path then puts user choices on top of it: first an override copy in the roaming
 * application-data folder, then a custom file named in application settings, then the base file.
 * Configure reads Path only when it is called, so if Culture changes later, Configure must run
 * again before the provider sees the new file.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Privilix.Portable
{
	public static class PdSettingsManager
	{
		public const string OVERRIDE_FOLDER = "PD Expert settings override";
		public const string OVERRIDE_FILE = "override.pdeo";
		public const string BASE_FILE = "override.pdes";
		/// <summary>
		/// Initialised above path, so the first GetPath already takes the file of the UI culture.
		/// Setting Culture runs the lookup again.
		/// </summary>
		static CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
		private static string path = GetPath();

		public static string BasePath
		{
			get
			{
				return path;
			}
		}
		/// <summary>
		/// The override is checked before the custom file, so an existing override file wins even
		/// when a custom file is also configured.
		/// </summary>
		public static string Path
		{
			get
			{
				if (Settings.Default.OverridePDES && File.Exists(OverridedBase))
				{
					return OverridedBase;
				}
				if (Settings.Default.PDESCustom && File.Exists(Settings.Default.PDESCustomFile))
				{
					return Settings.Default.PDESCustomFile;
				}
				return BasePath;
			}
		}
		public static string OverridedSets
		{
			get
			{
				// Reading this property creates the folder as a side effect. That happens even
				// when only the file name is wanted.
				var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OVERRIDE_FOLDER);
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				return System.IO.Path.Combine(folder, OVERRIDE_FILE);
			}
		}
		public static string OverridedBase
		{
			get
			{
				var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OVERRIDE_FOLDER);
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				return System.IO.Path.Combine(folder, BASE_FILE);
			}
		}
		public static CultureInfo Culture
		{
			get
			{
				return culture;
			}
			set
			{
				culture = value;
				path = GetPath();
			}
		}

		/// <summary>
		/// Searches every subfolder of the base directory for files shaped like name.culture.pdes.
		/// Any failure, including a missing directory, gives an empty string instead of an
		/// exception.
		/// </summary>
		private static string GetPath()
		{
			try
			{
				if (culture != null)
				{
					foreach (var item in Directory.EnumerateFiles(PortableDevice.GetBaseDir(), "*.*.pdes", SearchOption.AllDirectories))
					{
						// For "base.ru-RU.pdes", stripping the extension leaves "base.ru-RU". Its
						// extension ".ru-RU" then loses the dot and becomes "ru-RU".
						var test = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(item)).Replace(".", string.Empty);
						// Both checks run on each file in turn, so the first file that matches
						// either the full culture name or its two-letter language code wins.
						if (test.ToLowerInvariant() == Culture.Name.ToLowerInvariant())
						{
							return item;
						}
						if (test.ToLowerInvariant() == Culture.TwoLetterISOLanguageName.ToLowerInvariant())
						{
							return item;
						}
					}
				}
				// When nothing matches, or culture is null, it falls back to the first English
				// file found. If there is none, the result is null.
				return Directory.EnumerateFiles(PortableDevice.GetBaseDir(), "*.en.pdes", SearchOption.AllDirectories).FirstOrDefault();
			}
			catch
			{
				return string.Empty;
			}
		}

		public static void Configure()
		{
			try
			{
				// The provider is switched to the file-based one before any path is assigned. An
				// empty path leaves the provider's previous file in place.
				JalvaRel.Server.Diagnostic.Tools.PdExpertResultProvider.ChangeProvider<JalvaRel.Server.Diagnostic.Tools.PdExpertFileResultProvider>();
				var path = Path;
				if (!string.IsNullOrEmpty(path))
				{
					JalvaRel.Server.Diagnostic.Tools.PdExpertFileResultProvider.Filepath = path;
				}
			}
			catch
			{ }
		}

		public static void ConfigureEquipment(DeviceFolder folder)
		{
			try
			{
				if (folder != null)
				{
					// A null folder leaves the equipment type unchanged.
					JalvaRel.Server.Diagnostic.Tools.PdExpertFileResultProvider.EquipmentType = folder.GetEquipmentType();
				}
			}
			catch
			{ }
		}
	}
}
