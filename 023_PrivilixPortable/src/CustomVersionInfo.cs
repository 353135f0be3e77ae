/*
 * Builds the application's about information once and shares that single object through Current.
 * Name, link and version are fixed in code, while description and company come from localized
 * resources.
 */
using System;
using JalvaRel.PdExpert;
using netExtensionLib.Xml;
using JalvaRel.CommonControlos;

namespace Privilix.Portable
{
    public static class CustomVersionInfo
    {
        /// <summary>
        /// Set once during type initialization, so every read of Current returns the same instance.
        /// </summary>
        private static readonly ShortAppInfo current = GetAppInfo();

        public static ShortAppInfo Current { get { return current; } }

        private static ShortAppInfo GetAppInfo()
        {
            return new ShortAppInfo() 
                { Name = "PRIVILIX Portable", 
                  Description = Properties.Resources.About_Desc, 
                  Company = Properties.Resources.About_Man, 
                  Navigate = "http://instrument-vendor.example",
                  Version = { Major = 1, Minor = 1, Rev = "8528" },
                };
        }
    }
}
