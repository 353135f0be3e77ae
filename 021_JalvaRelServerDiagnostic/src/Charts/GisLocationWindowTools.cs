/*
 * Keeps shared GIS location state in static fields: pulse processor settings, a list of scale
 * factors, and cable lengths per channel grouped under a long key. The static constructor makes a
 * Jalvarel folder under the user's application data and then loads the settings and the factors
 * from two XML files there. Save writes both back. Factor lookups return the entry whose value is
 * nearest the request. GetFactorOrCreate appends an entry when no exact match exists, so the next
 * Save stores it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using JalvaRel.Data.Processing;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public static class GisLocationWindowTools
    {
        #region ChannelCableParam
        public class ChannelCableLenght
        {
            readonly uint _channel;
            readonly double _lenght;

            public ChannelCableLenght(uint channel, double lenght)
            {
                _channel = channel;
                _lenght = lenght;
            }

            public uint Channel
            {
                get { return _channel; }
            }

            public double Lenght
            {
                get { return _lenght; }
            }
        }
        #endregion

        private const string FILENAME = "gislocationfactorinfo.xml";
        private const string SETTINGSFILE = "gislocationsettings.xml";

        private static readonly string ROOT;

        /// <summary>
        /// Each bag holds channel and length pairs. Bags allow duplicate channels. Neither Load nor
        /// Save touches this dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<long, ConcurrentBag<ChannelCableLenght>> deviceCableLenghts = new ConcurrentDictionary<long, ConcurrentBag<ChannelCableLenght>>();

        public static ConcurrentDictionary<long, ConcurrentBag<ChannelCableLenght>> DeviceCableLenghts
        {
            get { return deviceCableLenghts; }
        }

        private static GISPulseProcessorSettings settings = new GISPulseProcessorSettings();

        private static readonly ScaleFactorList factorList = new ScaleFactorList();

        /// <summary>
        /// Any exception here is swallowed. If the folder step throws, Load never runs, ROOT stays
        /// null and the factor list stays empty.
        /// </summary>
        static GisLocationWindowTools() 
        {
            try
            {
                var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvarel");

                if (!Directory.Exists(appDataDir))
                {
                    Directory.CreateDirectory(appDataDir);
                }

                ROOT = appDataDir;

                Load();
            }
            catch 
            {
            } 
        }

        public static GISPulseProcessorSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public static ScaleFactorList FactorList
        {
            get { return factorList; }
        }

        public static ScaleFactor GetFactor(double value)
        {
            // Orders entries by absolute distance. With entries 1.0002926 and 1.42, a request of
            // 1.3 gives 1.42, because its distance is 0.12 against about 0.3. An empty list gives
            // null. Ties keep list order because OrderBy is stable.
            return factorList.Items.OrderBy(i => Math.Abs(i.Value - value)).FirstOrDefault();
        }

        public static ScaleFactor GetFactorOrCreate(double value)
        {
            var item = factorList.Items.OrderBy(i => Math.Abs(i.Value - value)).FirstOrDefault();

            // This is exact double equality. If the nearest entry is 1.42, a request of 1.4201
            // fails the test and adds a new "~" entry.
            if(item == null || item.Value != value)
            {
                item = new ScaleFactor
                {
                    Value = value,
                    Name = "~"
                };

                // Appended at the end, so the list is no longer sorted until the next Load.
                factorList.Items.Add(item);
            }

            return item;
        }

        private static void Load()
        {
            try 
            {
                var path = Path.Combine(ROOT, SETTINGSFILE);

                // When the file is missing, the default settings from the field initialiser stay
                // in place.
                if (File.Exists(path))
                {
                    settings = path.FileDeserializeAs<GISPulseProcessorSettings>();
                }

                factorList.Items.Clear();

                path = Path.Combine(ROOT, FILENAME);

                if(File.Exists(path))
                {
                    // Loaded items are sorted ascending by value, whatever order the file holds
                    // them in.
                    foreach(var item in path.FileDeserializeAs<ScaleFactorList>().Items.OrderBy(i=> i.Value))
                    {
                        factorList.Items.Add(item);
                    }
                }
            }
            catch
            {
            }
            finally 
            {
                // The finally block runs even after a failed or missing read, so Load never leaves
                // the list empty. The two defaults are added only when nothing was loaded.
                if(factorList.Items.Count == 0)
                {
                    factorList.Items.Add(new ScaleFactor("SF6", 1.0002926));
                    factorList.Items.Add(new ScaleFactor("Cable", 1.42));
                }
            }
        }

        public static void Save()
        {
            try 
            {
                // The factors file is written first. If it throws, the settings file is skipped.
                // Every error is swallowed, so callers get no sign that Save failed.
                factorList.FileSerializeAs(Path.Combine(ROOT, FILENAME));
                settings.FileSerializeAs(Path.Combine(ROOT, SETTINGSFILE));
            }
            catch
            {

            }

        }
    }
}
