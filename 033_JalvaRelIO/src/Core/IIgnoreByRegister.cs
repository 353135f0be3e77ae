using System.Collections.Generic;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// Plug-in that tells, from one status register of a device type, which registers to ignore.
    /// </summary>
    public interface IIgnoreByRegister
    {
        IEnumerable<string> SupportedTypes { get; }

        int IgnoreRegister { get; }

        IEnumerable<ushort> GetIgnoreList(ushort value);
    }
}
