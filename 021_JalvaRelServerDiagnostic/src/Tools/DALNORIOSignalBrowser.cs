/*
 * Plugin with location display off, settings not loaded and a normal-sized window. It takes matrix
 * data from type-0 items, the same code as the custom block, and gets highlight details from
 * CDM6ignalBrowser.BaseHighlightDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonObjects.Selectors;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class DALNORIOSignalBrowser : BasePDProwserPlugin, IExtendedSignalBrowser
    {
        public override string DeviceType => "DALNORIO";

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
