/*
 * Hook for a window message procedure that raises DeviceAdded for every Windows device-change
 * message, whether a device was added or removed. It never sets handled, swallows exceptions and
 * always returns zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace Privilix.Portable
{
    public class DriveDetector
    {
        private const int WM_DEVICECHANGE = 0x0219;

        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg != WM_DEVICECHANGE)
                    return IntPtr.Zero;

                OnDeviceAdded();

                return IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        public event EventHandler DeviceAdded;

        protected virtual void OnDeviceAdded()
        {
            DeviceAdded?.Invoke(this, new EventArgs());
        }
    }
}
