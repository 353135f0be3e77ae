/*
 * Holds the runtime state a polling handler keeps for one device: six channel entries (keys 0 to
 * 5) created up front, the device state, fault, processing and blank flags, the last result, and
 * when blocks were last saved. Handlers fill each channel's info through ChannelData or
 * GetTemperatureInfo, and use HaveToSaveBlocks with LastBlockSave to decide when to persist again.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

using JalvaRel.Data;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.CustomProtocols
{
    public class AstroDevice
    {
        public Dictionary<uint, CalculatedTemperatureInfo> ChannelData { get { return _channelData; } }

        readonly Dictionary<uint, CalculatedTemperatureInfo> _channelData = new Dictionary<uint, CalculatedTemperatureInfo>();
		/// <summary>
		/// Starts as Ready until a handler overwrites it with the state read from the device.
		/// </summary>
		AstroDeviceState _state = AstroDeviceState.Ready;

        private bool _isFaulted;
        private bool _isProcessing;
        private AddressRelatedList _lastResult;
        private bool _isLastResultAboveThreshold;
        /// <summary>
        /// AstroV2Handler.ReadData sets this false only when a pass reaches its end.
        /// </summary>
        private bool _isBlank = true;
        /// <summary>
        /// MinValue makes HaveToSaveBlocks true on the first check.
        /// </summary>
        private DateTime _lastBlockSave = DateTime.MinValue;

        public AstroDevice()
        {
            for (uint i = 0; i < 6; i++)
            {
                _channelData.Add(i, new CalculatedTemperatureInfo());
            }
        }

        public AstroDeviceState State 
        { 
            get { return _state; }
            set { _state = value; }
        }

		/// <summary>
		/// Returns null for any channel outside 0 to 5 instead of throwing, because the constructor
		/// adds only those keys.
		/// </summary>
		public CalculatedTemperatureInfo GetTemperatureInfo(uint channel)
		{
             if (_channelData.TryGetValue(channel, out var info))
			{
                return info;
			}
			return null;
		}

        public bool IsBlank
        {
            get { return _isBlank; }
            set { _isBlank = value; }
        }

        public bool IsFaulted
        {
            get { return _isFaulted; }
            set { _isFaulted = value; }
        }

        public DeviceInfo Info { get; set; }

        public bool IsProcessing 
        { 
            get { return _isProcessing; }
            set { _isProcessing = value; }
        }

        public AddressRelatedList LastResult 
        {
            get { return _lastResult; }
            set { _lastResult = value; }
        }

        public bool IsLastResultAboveThreshold
        {
            get { return _isLastResultAboveThreshold; }
            set { _isLastResultAboveThreshold = value; }
        }

        public bool HaveToSaveBlocks
        {
            get
            {
                // True once more than one hour has passed since LastBlockSave, so it stays true
                // until LastBlockSave is updated.
                return (DateTime.Now - _lastBlockSave).TotalHours > 1.0;
            }
        }

        public DateTime LastBlockSave
        {
            get { return _lastBlockSave; }
            set { _lastBlockSave = value; }
        }
    }
}
