/*
 * Holds expert settings together with a device unique number, an object id, a channel list and an
 * all-channels flag. Only the constructor sets these values. The list is stored by reference, so
 * later changes its owner makes are visible through Channels.
 */
using JalvaRel.PdExpert;
using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Tools
{
    class SettingsInfo
    {
        public SettingsInfo(PdExpertSettings settings, uint deviceUniqueNumber, uint objectId, List<uint> channels, bool allchannel)
        {
            this.Settings = settings; DeviceUniqueNumber = deviceUniqueNumber; ObjectId = objectId; this.Channels = channels;
            this.AllChannel = allchannel;
        }
        
        public bool AllChannel { get; private set; }

        public List<uint> Channels { get; private set; }

        public PdExpertSettings Settings { get; private set; }
        
        public uint DeviceUniqueNumber { get; private set; }

        public uint ObjectId { get; private set; }
    }

}
