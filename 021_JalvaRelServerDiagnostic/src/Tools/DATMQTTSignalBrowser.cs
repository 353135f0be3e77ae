/*
 * Matches DALNORIOSignalBrowser under its own device type: location off, settings not loaded, a
 * normal-sized window, matrix data from type-0 items, and highlight details from
 * CDM6ignalBrowser.BaseHighlightDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonObjects.Selectors;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class DATMQTTSignalBrowser : BasePDProwserPlugin, IExtendedSignalBrowser
    {
        public override string DeviceType => "RENVITOR-DATMQTT";

        public override int MatrixBlock => 0;
        public override bool IsLocationEnabled => false;
        public override bool SetupNeeded => false;
        public override bool IsMaximized => false;

        public List<SignalDetails> GetHighlightDetails(long deviceId, DateTime from, DateTime to, uint[] channels)
        {
            return CDM6ignalBrowser.BaseHighlightDetails(deviceId, from, to, channels);
        }
    }
}
