/*
 * Holds the settings of a measurement header: the measure type (Default unless set), the enabled
 * channel numbers (null until set), a list of named parameters and a flag for a watch-triggered
 * start.
 */
using System.Collections.Generic;

namespace Privilix.Portable.DataModel
{
    public sealed class MeasureHeaderParameters
    {
        private MeasureType _measureType = MeasureType.Default;
        private ushort[] _enabledChannels;
        /// <summary>
        /// Exposed without a setter, so callers fill this same list in place.
        /// </summary>
        private readonly List<NamedParameter> _parameters = new List<NamedParameter>();

        public MeasureType MeasureType
        {
            get { return _measureType; }
            set { _measureType = value; }
        }

        public ushort[] EnabledChannels
        {
            get { return _enabledChannels; }
            set { _enabledChannels = value; }
        }

        public List<NamedParameter> Parameters
        {
            get { return _parameters; }
        }

        public bool IsTriggeredByWatch { get; set; }
    }
}
