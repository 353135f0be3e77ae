using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Holds pulse and cross data of one channel for phase-resolved charts.
    /// </summary>
    class PrpdSourceData
    {
        #region Fields
        string _fullKey;
        #endregion


        #region Properties
        /// <summary>
        /// Gets or sets pulses for channel
        /// </summary>
        public IComplexPulse[] Pulses { get; set; }


        /// <summary>
        /// Gets or sets crosses for chanel
        /// </summary>
        public IComplexPulse[] Crosses { get; set; }

        /// <summary>
        /// Gets or sets channel index
        /// </summary>
        public uint Channel { get; set; }

        /// <summary>
        /// Gets or sets key 
        /// </summary>
        public string Key { get; set; }
        #endregion


        #region GetFullKey
        /// <summary>
        /// Gets full key channel
        /// </summary>
        public string GetFullKey()
        {
            // The key is built once and cached; later changes to Key or Channel do not change it
            // unless the cached value is empty.
            if (string.IsNullOrEmpty(_fullKey))
            {
                // For Key "A" and Channel 3 the result is "A\3".
                _fullKey = string.Format(@"{0}\{1}", Key, Channel);
            }

            return _fullKey;
        }
        #endregion
    }
}
