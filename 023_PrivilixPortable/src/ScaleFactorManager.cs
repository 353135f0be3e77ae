/*
 * Keeps the application-wide list of scale factors, loading it from an XML file and writing it
 * back. Init loads the list, publishes it as ScaleFactorList.Current and registers Save as its
 * save callback. Load keeps entries for the current UI language and parks named entries of other
 * languages in Ignored, so Save can write them back alongside the edited list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data.Processing;
using netExtensionLib.Xml;
using System.IO;
using System.Reflection;
using JalvaRel.Configuration;
using System.Threading;
using System.Windows;

namespace Privilix.Portable
{
    public static class ScaleFactorManager
    {
        static readonly ScaleFactorList factorList = new ScaleFactorList();
        const string FILENAME = "factorinfo.xml";
        public static List<ScaleFactor> Ignored { get; } = new List<ScaleFactor>();

        static string GetBaseDir()
        {
            FileInfo f = new FileInfo(Assembly.GetEntryAssembly().Location);
            return f.Directory.FullName;
        }

        public static void Init()
        {
            try
            {
                ScaleFactorManager.Load();
                ScaleFactorList.Current = factorList;
                ScaleFactorList.SaveCallback = ScaleFactorManager.Save;
            }
            catch { }
        }

        public static ScaleFactorList FactorList
        {
            get { return factorList; }
        }

        public static ScaleFactor GetFactor(double value)
        {
            // Nearest factor by absolute difference: with 1.0, 1.5 and 2.0 and a value of 1.6, 1.5
            // wins. Ties keep Items order because OrderBy is stable.
            return factorList.Items.OrderBy(i => Math.Abs(i.Value - value)).FirstOrDefault();
        }

        public static void Load()
        {
            try
            {
                var lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                factorList.Items.Clear();
                // The working-directory copy takes precedence and the file next to the entry
                // assembly is the fallback; with neither, the list stays empty until the default
                // below.
                var filename = Path.Combine(Properties.Settings.Default.WorkingDirectory, FILENAME);
                if (!File.Exists(filename))
                {
                    filename = Path.Combine(GetBaseDir(), FILENAME);
                    if (!File.Exists(filename))
                    {
                        filename = null;
                    }
                }
                Ignored.Clear();
                if (!string.IsNullOrEmpty(filename))
                {
                    var template = filename.FileDeserializeAs<ScaleFactorList>();
                    foreach(var i in template.Items.OrderBy(i=>i.Value))
                    {
                        // Entries without a Name are kept in any language; named entries are kept
                        // only when their Lang matches the UI language.
                        if (!string.IsNullOrEmpty(i.Name)&&i.Lang != lang)
                        {
                            Ignored.Add(i);
                            continue;
                        }
                        factorList.Items.Add(i);
                    }
                }
            }
            catch { }
            finally
            {
                // Runs even when loading fails, so the list always holds at least one entry and
                // GetFactor has a candidate.
                if (factorList.Items.Count == 0)
                {
                    factorList.Items.Add(new ScaleFactor("Default", 1.5));
                }
                ScaleFactorList.Current = factorList;
            }
        }

        public static void Save()
        {
            try
            {
                var filename = Path.Combine(Properties.Settings.Default.WorkingDirectory, FILENAME);
                // Entries without Lang are stamped with the language of CurrentCulture before
                // saving, whereas Load filters by CurrentUICulture.
                foreach(var i in factorList.Items.Where(f => string.IsNullOrEmpty(f.Lang)).ToList())
                {
                    i.Lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                }
                var list = new ScaleFactorList();
                foreach(var i in factorList.Items)
                {
                    list.Items.Add(i);
                }
                foreach(var i in Ignored)
                {
                    // Ignored entries are added back unless an entry with the same Name and Lang
                    // is already in the list; the file is always written to the working directory.
                    if (!list.Items.Any(s => s.Name == i.Name && s.Lang == i.Lang))
                    {
                        list.Items.Add(i);
                    }
                }
                list.FileSerializeAs(filename);
            }
            catch { }
        }
    }
}
