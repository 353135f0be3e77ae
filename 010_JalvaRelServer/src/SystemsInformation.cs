/*
 * Caches the snapshot from the replaceable Info provider under a lock, asking the provider again
 * only when there is none yet or its Time is more than one second away from now.
 */
using System;
using System.Management;
using System.Threading;
using Ionic.Zlib;

namespace JalvaRel.Server
{
    public static class SystemEnviroment
    {
        private static object Lock { get; } = new object();
        public static ISystemInformation Info { get; set; } = new SystemInformationPlaceholder();
        public static SystemInformation CurrentSystemInformation { get; private set; }

        public static SystemInformation GetSystemInformation()
        {
            lock (Lock)
            {
                if (CurrentSystemInformation == null ||
                    Math.Abs((DateTime.Now - CurrentSystemInformation.Time).TotalSeconds) > 1)
                {
                    CurrentSystemInformation = Info.GetSystemInformation();
                }

                return CurrentSystemInformation;
            }
        }
    }
}
