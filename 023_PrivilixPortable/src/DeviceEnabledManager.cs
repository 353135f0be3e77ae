/*
 * Keeps a list of disabled device type names as one semicolon-separated string. GetDisabledDevices
 * reads the list from a file in the configured working directory. When that file does not exist,
 * it falls back to the DisabledDevices application setting. SetDisabledDevices writes the file
 * back. Both methods swallow any exception, so on failure a caller gets an empty list or a write
 * that is silently skipped, never an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Privilix.Portable
{
        public class DeviceEnabledManager
        {
                private const string FILENAME = "disableddevices.txt";
                private const string SEPARATOR = ";";

                /// <summary>
                /// The file sits in the WorkingDirectory setting, so changing that setting moves
                /// where the list is both read and written.
                /// </summary>
                private static string GetPath()
                {
                        return System.IO.Path.Combine(Privilix.Portable.Properties.Settings.Default.WorkingDirectory, FILENAME);
                }

                public static List<string> GetDisabledDevices()
                {
                        try
                        {
                                var path = GetPath();
                                if (System.IO.File.Exists(path))
                                {
                                        return ParseDisabledDevices(System.IO.File.ReadAllText(path));
                                }

                                // The setting is reached only when the file is absent; an existing
                                // but empty file yields an empty list without falling back.
                                return ParseDisabledDevices(Privilix.Portable.Properties.Settings.Default.DisabledDevices);
                        }
                        catch
                        {
                                return new List<string>();
                        }
                }

                /// <summary>
                /// Splits on the separator, drops empty pieces, then trims each one; e.g. "A; B;;C"
                /// splits to "A", " B", "", "C" and yields "A", "B", "C". A piece of only spaces
                /// passes the empty check before trimming and ends up as an empty string.
                /// </summary>
                private static List<string> ParseDisabledDevices(string text)
                {
                        var result = new List<string>();
                        if (!string.IsNullOrEmpty(text))
                        {
                                // Regex.Split treats SEPARATOR as a pattern, and ";" has no
                                // special meaning in a regular expression, so it splits on the
                                // literal character.
                                foreach (var type in Regex.Split(text, SEPARATOR).Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()))
                                {
                                        result.Add(type);
                                }
                        }

                        return result;
                }

                public static void SetDisabledDevices(IEnumerable<string> deviceTypes)
                {
                        try
                        {
                                var path = GetPath();
                                // Null or empty input writes an empty file rather than deleting
                                // it, so later reads return an empty list instead of falling back
                                // to the setting.
                                if (deviceTypes == null || !deviceTypes.Any())
                                {
                                        System.IO.File.WriteAllText(path, string.Empty);
                                        return;
                                }

                                // Names are joined as they are, so a name that itself contains ";"
                                // is read back as several entries.
                                System.IO.File.WriteAllText(path, string.Join(SEPARATOR, deviceTypes));
                        }
                        catch
                        {
                        }
                }
        }
}
