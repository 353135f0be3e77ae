using System;

namespace JalvaRel.Location
{
    /// <summary>
    /// The defect slider was moved to Meters from the start of the route.
    /// </summary>
    public class LocationSliderEventArgs : EventArgs
    {
        public LocationSliderEventArgs(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
    }
}
