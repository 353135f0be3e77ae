/*
 * Holds the VLF warning and alarm levels plus optional calibration and attenuation factors, and
 * keeps a time-stamped history of them as XML files in one directory. SaveToDirectory writes a new
 * file whose name carries the given time's ticks. FromDirectory picks the file closest to a given
 * time that is not later than it, and falls back to default values when none can be read.
 */
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.ViewModels
{
    public class VLFOptions
    {
        #region Constants
        private const string NAMEPATTERN = "vlf-options";
        #endregion

        #region Properties
        /// <summary>
        /// These defaults are what FromDirectory returns when no history file fits.
        /// </summary>
        public Double PCWarning { get; set;} = 1200.0;
        public Double PCAlarm { get; set; } = 7500.0;
        public Double? CalibrationFactor { get; set; }
        public Double? AttenuationFactorPercent { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Copies all four properties one by one; a new property must be added here and in IsSame.
        /// </summary>
        public VLFOptions Clone()
        {
            VLFOptions nvo = new VLFOptions();
            nvo.AttenuationFactorPercent = this.AttenuationFactorPercent;
            nvo.PCAlarm = this.PCAlarm;
            nvo.CalibrationFactor = this.CalibrationFactor;
            nvo.PCWarning = this.PCWarning;
            return nvo;
        }

        /// <summary>
        /// Compares all four values; nullable ones count as equal when both are null. A null other
        /// throws a NullReferenceException.
        /// </summary>
        public Boolean IsSame(VLFOptions other)
        {
            if (this.AttenuationFactorPercent != other.AttenuationFactorPercent) return false;
            if (this.PCAlarm != other.PCAlarm) return false;
            if (this.CalibrationFactor != other.CalibrationFactor) return false;
            if (this.PCWarning != other.PCWarning) return false;
            return true;
        }

        public static VLFOptions FromDirectory(String directory, DateTime time)
        {
            try
            {
                // Find all options files
                List<Tuple<DateTime, String>> optionsList = new List<Tuple<DateTime, string>>();
                if (System.IO.Directory.Exists(directory))
                {
                    foreach (var optionsFilename in System.IO.Directory.EnumerateFiles(directory, "vlf-options.*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            // For "vlf-options.1000.xml" the inner extension ".1000" is trimmed to
                            // 1000 ticks, while "vlf-options.xml" has no inner part and gets
                            // DateTime.MinValue. Names that fail to convert are skipped by the
                            // catch.
                            var temp = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(optionsFilename));
                            if (String.IsNullOrEmpty(temp))
                            {
                                optionsList.Add(new Tuple<DateTime, string>(DateTime.MinValue, optionsFilename));
                            }
                            else
                            {
                                optionsList.Add(new Tuple<DateTime, String>(new DateTime(Convert.ToInt64(temp.Trim(new char[1] { '.' })), DateTimeKind.Local), optionsFilename));
                            }
                        }
                        catch { }
                    }
                }
                // Order found ontions files by a memory time
                foreach (var item in optionsList.OrderBy(i => Math.Abs((time - i.Item1).TotalSeconds)))
                {
                    try
                    {
                        if (item.Item1 > time)
                            continue;
                        // A file that fails to read or deserialize is passed over, and the next
                        // closest one is tried.
                        var result = item.Item2.FileDeserializeAs<VLFOptions>();
                        if (result != null)
                            return result;
                    }
                    catch { }
                }
                // return default structure of option if history does not contain acceptable record
                return new VLFOptions();
            }
            catch { return new VLFOptions(); }
        }


        /// <summary>
        /// Each save creates a new file rather than changing an existing one, so the history grows;
        /// errors are swallowed, so a failed save gives no sign.
        /// </summary>
        public void SaveToDirectory(String directory, DateTime time)
        {
            try
            {
                // Create directory
                if (!System.IO.Directory.Exists(directory))
                    System.IO.Directory.CreateDirectory(directory);

                // Saving object
                this.FileSerializeAs(System.IO.Path.Combine(directory, string.Format("{0}.{1}.xml", NAMEPATTERN, time.Ticks)));
            }
            catch { }
        }

        #endregion
    }
}
