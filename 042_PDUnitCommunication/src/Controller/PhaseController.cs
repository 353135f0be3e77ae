using System.Collections.Generic;
using System.Diagnostics;

namespace PDUnit.Communication.Controller
{
    /// <summary>
    /// Follows the phase of the discharge pattern of a module that runs on its own (internal)
    /// sync. A sync frequency that differs from the mains makes the pattern drift; the drift gives
    /// the shift that holds the pattern still and the corrected sync frequency.
    /// </summary>
    public class PhaseController<T>
    {
        public const int PHASEBINS = 32;
        public const int COORDINATES = 64;

        /// <param name="gain">Part of the measured frequency error corrected at each step (0..1).</param>
        /// <param name="historyLength">Phase readings needed before a frequency correction.</param>
        public PhaseController(IPhaseControllerAdapter<T> adapter, float gain, int historyLength)
        {
            Adapter = adapter;
            Gain = gain;
            HistoryLength = historyLength;
            Adapter.MP = PHASEBINS;
            Adapter.MC = COORDINATES;
            LocalData = new float[PHASEBINS, COORDINATES];
            for (int p = 0; p < PHASEBINS; p++)
                for (int c = 0; c < COORDINATES; c++)
                    LocalData[p, c] = float.NaN;
        }

        public IPhaseControllerAdapter<T> Adapter { get; }
        public float Gain { get; }
        public int HistoryLength { get; }
        public float[,] LocalData { get; }

        /// <summary>
        /// (seconds, unwrapped phase in degrees) of the last readings.
        /// </summary>
        internal List<KeyValuePair<double, double>> History { get; } = new List<KeyValuePair<double, double>>();
        internal Stopwatch Clock { get; } = Stopwatch.StartNew();
        internal double ReferencePhase { get; set; } = double.NaN;
    }
}
