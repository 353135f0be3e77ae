using System;

namespace Privilix.Portable
{
    /// <summary>
    /// Represents a class that check if measure is valid for transferring
    /// </summary>
    public static class MeasureTransferChecker
    {
        /// <summary>
        /// Is valid for transferring
        /// </summary>
        /// <param name="deviceType">Device type</param>
        /// <param name="deviceId">Device Identification</param>
        public static bool IsValid(string deviceType, long deviceId)
        {
            // Every device type and id is accepted. Neither argument is read.
            return true;
        }
    }


    /// <summary>
    /// Device exception
    /// </summary>
    public class DeviceTypeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceTypeException"/> class.
        /// </summary>
        public DeviceTypeException()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceTypeException"/> class with a specified error message.
        /// </summary>
        public DeviceTypeException(string message) : base(message)
        {

        }
    }
}
