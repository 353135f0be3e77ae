/*
 * Delegate type for the DeviceCalibrationRecieved event, taking a sender and calibration event
 * arguments.
 */
namespace Privilix.Portable.Calibration
{
    public delegate void DeviceCalibrationRecievedEventHandler(object sender, DeviceCalibrationRecievedEventArgs e);
}
