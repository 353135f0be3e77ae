/*
 * Collects the distinct cultures named in the PdExpertSettings records stored in the database, for
 * the report culture dialog. Items is filled once by the static initializer calling LoadAll on
 * first use, so records added later are not seen while the process runs. LoadAll finds matching
 * keys with a direct MySQL query but reads each record through DataSourceAdapter.Current. Failures
 * shrink the list instead of throwing.
 */
using JalvaRel.CommonObjects;
using JalvaRel.PdExpert;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public static class ReportCultureCollection
    {
        /// <summary>
        /// All cultures in database.
        /// </summary>
        public static List<CultureInfo> Items
        {
            get;
        } = LoadAll();

        private static List<CultureInfo> LoadAll()
        {
            try
            {
                List<CultureInfo> result = new List<CultureInfo>();
                // Only an adapter that exposes IAdapterConnection can be queried; any other
                // adapter, or none, yields an empty list.
                if (DataSourceAdapter.Current is IAdapterConnection ic)
                {
                    using (MySqlConnection conn = new MySqlConnection(ic.ConnectionSettings))
                    {
                        conn.Open();

                        // LIKE with a trailing % matches every key starting with PDEXPERTSETTINGS,
                        // so each stored settings record is visited.
                        using (MySqlCommand csc = new MySqlCommand("SELECT data_store.key FROM data_store WHERE data_store.key LIKE 'PDEXPERTSETTINGS%'", conn))
                        {
                            List<string> keys = new List<string>();
                            using (MySqlDataReader dr = csc.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    // A record that is missing, fails to deserialize or names no
                                    // culture is skipped without stopping the scan.
                                    try
                                    {
                                        string key = dr.GetString("key");

                                        StoredData value = DataSourceAdapter.Current.GetStoredData(key);
                                        if (value == null)
                                        {
                                            continue;
                                        }

                                        PdExpertSettings e = PdExpertSettings.LoadBinary(value.Data);
                                        if (string.IsNullOrEmpty(e.Culture))
                                        {
                                            continue;
                                        }

                                        // keys holds culture names rather than database keys,
                                        // deduplicated in first-seen order; two records naming the
                                        // same culture produce one entry.
                                        if (!keys.Contains(e.Culture))
                                        {
                                            keys.Add(e.Culture);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            foreach (string key in keys)
                            {
                                try
                                {
                                    // A name the CultureInfo constructor rejects is dropped.
                                    result.Add(new CultureInfo(key));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Connection or query failures give an empty list instead of an exception.
                return new List<CultureInfo>();
            }
        }
    }
}
