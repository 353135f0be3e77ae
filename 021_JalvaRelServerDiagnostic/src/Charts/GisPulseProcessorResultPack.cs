/*
 * Turns the GIS processor results placed in Items into a pulse-count line along one location pair,
 * which a caller reads back through PulseLine. Calculate converts each selected pair difference
 * into a distance using the settings and builds the line with GISPulseProcessor.GetPulseLine. It
 * writes the unshifted distribution into the pair, then shifts the meters by the pair's offset in
 * the location tree. It also flags whether the highest count lies near either end of the pair.
 * Items must be filled before Calculate is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JalvaRel.Data.Processing;
using JalvaRel.Location;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Class performs contain result of GIS processor results
    /// </summary>
    public class GisPulseProcessorResultPack
    {
        #region Fields
        /// <summary>
        /// Callers fill this list, and Calculate reads it; only the reference is read-only, so the
        /// contents can change.
        /// </summary>
        private readonly List<GISPulseProcessorResult> _items = new List<GISPulseProcessorResult>();
        private readonly List<PulseLineItem> _pulseLine = new List<PulseLineItem>();

        /// <summary>
        /// Offset of the pair within the location tree; it is added to every pulse line position.
        /// </summary>
        private double _xShift;

        private bool _isExitRelated;
        private bool _isSensorsEnabled = true;
        #endregion


        #region Properties

        /// <summary>
        /// Gets collection of GIS results
        /// </summary>
        public List<GISPulseProcessorResult> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Gets pulse line items collection
        /// </summary>
        public List<PulseLineItem> PulseLine
        {
            get { return _pulseLine; }
        }

        /// <summary>
        /// Get X shift for distribution corrections
        /// </summary>
        public double XShift
        {
            get { return _xShift; }
        }

        /// <summary>
        /// Gets flag inidcates that full max (outermost pulse line peak 
        /// is related to sensors of entrance or exit)
        /// </summary>
        public bool IsExitRelated
        {
            get { return _isExitRelated; }
            set { _isExitRelated = value; }
        }

        /// <summary>
        /// Gets max peak of pulse line
        /// </summary>
        public PulseLineItem Peak { get; private set; }


        public bool IsSensorsEnabled
        {
            get { return _isSensorsEnabled; }
        }
        #endregion


        #region Calculation methods

        /// <summary>
        /// Perform calculation of pulses
        /// </summary>
        /// <param name="settings">Processor settings</param>
        /// <param name="pair">Pair to calculate pulses to</param>
        /// <param name="tree">Location tree</param>
        public void Calculate(GISPulseProcessorSettings settings, LocationPair pair, LocationTree tree)
        {
            _xShift = 0;
            // The offset is looked up only when the pair has a first item and a tree is given;
            // otherwise it stays zero.
            if (pair.Item0 != null && tree != null)
            {
                _xShift = tree.GetOffsetTo(pair);
            }
            else
            {
                _xShift = 0;
            }

            _isSensorsEnabled = pair.IsAllSensorsEnabled;

            List<double> distances = new List<double>();
            double delay = 0;
            double max = double.MinValue;

            // If any sensor is disabled, Calculate returns here, leaving PulseLine and
            // IsExitRelated as they were.
            if (!pair.IsAllSensorsEnabled)
            {
                return;
            }

            foreach (GISPulseProcessorResult result in Items)
            {
                GisResultDiff[] selected = result.Signals;
                // With automatic filtration, only the result's Max signal is used, when one
                // exists.
                if (settings.AutomaticFiltration && result.Max != null)
                {
                    selected = new GisResultDiff[] { result.Max };
                }

                if (settings.IsRelative)
                {
                    delay = settings.GetMaxRelDistance(selected);
                    max = Math.Max(max, delay);
                }

                foreach (GisResultDiff item in selected)
                {
                    foreach (GisResultPair pairItem in item.Items)
                    {  
                        double distCur, distSens;
                        settings.GetActualDistanceDistance(pairItem.Difference, pair.Distance, out distCur, out distSens);
                        if (settings.IsRelative)
                        {
                            // Relative mode halves the distance, so a distCur of 200 adds 100.
                            distances.Add(distCur / 2.0);
                        }
                        else
                        {
                            distances.Add(distCur);
                        }
                        
                    }
                }
            }

            if (distances.Any())
            {
                List<PulseLineItem> coordinates = GISPulseProcessor.GetPulseLine(distances, 0);
                double max2 = double.MinValue;
                double meter = double.MinValue;
                foreach (PulseLineItem coordinate in coordinates)
                {
                    // The pair gets the positions before the shift, so with a peak at 40 and a
                    // shift of 1000, CountDestribution holds 40 while PulseLine holds 1040.
                    pair.CountDestribution.Add(new Point(coordinate.Meters, coordinate.Count));
                    // The strict comparison keeps the first position among equal highest counts.
                    if (coordinate.Count > max2)
                    {
                        max2 = coordinate.Count;
                        meter = coordinate.Meters;
                    }

                    coordinate.Meters += _xShift; // It needs for distributions corrections by POINT (not for cable lengt term) 
                }

                if (max2 > 0)
                {
                    double dist0 = Math.Abs(meter);
                    double dist1 = Math.Abs(pair.Distance - meter);
                    // The peak is end-related within 5% of the pair length: for Distance 1000, a
                    // meter of 30 gives 0.03 and a meter of 960 gives 0.04, so both are true.
                    _isExitRelated = (dist0 / pair.Distance < 0.05) || (dist1 / pair.Distance < 0.05);
                    pair.IsExitRelated = IsExitRelated;
                }

                // PulseLine is not cleared here, so each call appends to the points already added.
                _pulseLine.AddRange(coordinates);
            }
        }
        #endregion
    }
}
