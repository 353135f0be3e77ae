using System.Collections.Generic;
using JalvaRel.IO.Core;

namespace JalvaRel.Server.ConditionResolvers
{
    /// <summary>
    /// The built-in ignore-list resolver, used when no plug-in could be loaded. Which status register of an IXVANOR
    /// device masks which registers is not known here: it claims no device type, so no register is ignored.
    /// </summary>
    public class IxvanorConditionResolver : IIgnoreByRegister
    {
        public IEnumerable<string> SupportedTypes { get; } = new string[0];

        public int IgnoreRegister => 0;

        public IEnumerable<ushort> GetIgnoreList(ushort value)
        {
            return new ushort[0];
        }
    }
}
