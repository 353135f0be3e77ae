using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// A test procedure: the stages (thresholds) the test runs through, whether the charge is the peak amplitude of a
    /// frame (UsePeakAmp) or its Q02, and the voltages (kV) at which a recording starts and stops by itself.
    /// </summary>
    public class OnlineTestTemplate
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public ObservableCollection<OnlineTestThreshold> Thresholds { get; set; } = new ObservableCollection<OnlineTestThreshold>();

        public bool UsePeakAmp { get; set; }

        public bool Autostart { get; set; }

        public double AurostartThreshold { get; set; }

        public double AutostopThreshold { get; set; }

        /// <summary>
        /// Takes a reading of the test voltage (kV) and charge (pC) into every stage; true when a stage begins.
        /// </summary>
        public bool UpdateStatus(double voltage, double q02)
        {
            return Thresholds.Select(t => t.Update(voltage, q02)).ToList().Any(began => began);
        }

        /// <summary>
        /// Every stage waits again (a new test).
        /// </summary>
        public void Reset()
        {
            foreach (var threshold in Thresholds)
            {
                threshold.Reset();
            }
        }

        /// <summary>
        /// The stages show their running time anew.
        /// </summary>
        public void Refresh()
        {
            foreach (var threshold in Thresholds)
            {
                threshold.Refresh();
            }
        }
    }
}
