/*
 * Data holders for PD calibration. DevicePDCalibrationInfo holds one DevicePDCalibration per
 * channel, and its Default factory builds channelCount entries numbered 0 upward, all disabled and
 * marked HF. GISDMCalibration fills these objects from monitoring data and reads Channel and Scale
 * back in Update.
 */
using System;
using System.Collections.Generic;

using Privilix.Portable.Calibration;
using Privilix.Portable.Battery;

namespace Privilix.Portable.Calibration
{
    public class DevicePDCalibrationInfo
    {
        List<DevicePDCalibration> _items = new List<DevicePDCalibration>();

        public List<DevicePDCalibration> Items
        {
            get { return _items; }
            set { _items = value; }
        }


        /// <summary>
        /// Example: channelCount 3 gives channels 0, 1 and 2; zero or a negative count gives an
        /// empty list.
        /// </summary>
        public static DevicePDCalibrationInfo Default(int channelCount)
        {
            var d = new DevicePDCalibrationInfo();
            for (uint i = 0; i < channelCount; i++)
            {
                d.Items.Add(new DevicePDCalibration { Channel = i, IsEnabled = false, IsHf = true });
            }
            return d;
        }
    }

    public class DevicePDCalibration
    {
        public bool IsReady { get; set; }
        public Boolean IsHf { get; set; }

        public Boolean IsEnabled { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Scale is the value Update writes to the device as the channel's sensitivity, cast to
        /// float.
        /// </summary>
        public double Scale { get; set; }
        public uint Channel { get; set; }
        public Double Amplitude { get; set; }
        /// <summary>
        /// Set by GISDMCalibration as Amplitude times the source channel's Sens.
        /// </summary>
        public Double AmplitudeNc { get; set; }

        public Double Progress { get; set; }

        public Exception Exception { get; set; }

        DevicePdSettingsInfo _info = new DevicePdSettingsInfo();
        public DevicePdSettingsInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        public double Sens { get; set; }
    }

    public class DevicePdSettingsInfo
    {
        public string Name { get; set; }
        public Boolean WasCalibrated { get; set; }
    }
}
