/*
 * Reads battery data through a WMI query of Win32_Battery and returns it as a SystemInformation.
 * Only the BatteryStatus and EstimatedChargeRemaining properties are copied; all others are
 * skipped. Any exception while querying or converting gives a new, unfilled SystemInformation
 * instead.
 */
using System;

namespace JalvaRel.Server
{
    public class WindowsSystemInformation : ISystemInformation
    {
        public SystemInformation GetSystemInformation()
        {
            try
            {
                SystemInformation result = new SystemInformation();

                // Battery.
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(new System.Management.ObjectQuery("Select * FROM Win32_Battery")))
                {
                    // Every battery entry is visited, so with several batteries the later entry's
                    // values overwrite the earlier ones; with no battery the result keeps its
                    // defaults.
                    foreach (System.Management.ManagementObject entry in searcher.Get())
                    {
                        foreach (System.Management.PropertyData property in entry.Properties)
                        {
                            switch (property.Name)
                            {
                                case "BatteryStatus":
                                    // A null value converts to 0 and so maps to 2 below; a value
                                    // that cannot be converted throws and ends in the catch.
                                    // Example: a reported 2 gives BatteryStatus 0, while 1 gives
                                    // 2.
                                    Int32 value = Convert.ToInt32(property.Value);
                                    if (value == 2)
                                    {
                                        result.BatteryStatus = 0;
                                    }
                                    else
                                    {
                                        result.BatteryStatus = 2;
                                    }
                                    break;
                                case "EstimatedChargeRemaining":
                                    // The charge is stored as reported, with no range check.
                                    result.BatteryCharge = Convert.ToInt32(property.Value);
                                    break;
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // The partly filled result is dropped, so a failure on a later property never
                // returns half the values.
                return new SystemInformation();
            }
        }
    }
}
