/*
 * Wraps one online TDR trace as an IPulseGroup so it can be listed and shown with other pulse
 * groups. TdrProcessingResultWrapper pairs a result with a display string and raises change events
 * for bindings. The group adds up no items: Sum and Average both return the source trace, and
 * Items is always empty.
 */
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using netExtensionLib.Wavelet.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public class TdrProcessingResultWrapper : INotifyPropertyChanged
    {
        TdrProcessingResult _key;
        string _value;

        internal TdrProcessingResult Result
        {
            get => _key;
            // Key exposes Result, so setting Result raises the change event for Key.
            set { _key = value; OnPropertyChanged(nameof(Key)); }
        }

        public IPulseGroup Key => Result;

        public string Value
        {
            get => _value;
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }

        public int Counter { get; set; }

        public int Id { get; set; }

        public int SourceGroupId { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class TdrProcessingResult : IPulseGroup
    {
        public CWTSignalProcessor Processor { get; set; }

        public List<PulseSubdvisionResult> PossiblePulses { get; set; }

        public OnlineTDR Source { get; set; }

        public FixedPulseGroup SourceGroup { get; set; }

        public double[] Sum => Source.TDR;

        public double[] Average => Source.TDR;

        /// <summary>
        /// A new empty list is created on each read, so items added to it are lost.
        /// </summary>
        public List<IGroupPulse> Items => new List<IGroupPulse>();

        public Type ItemType => typeof(OnlineTDR);

        public IPulseGroup HighAmpPulses { get; set; }

        public double CalculatedAmp { get; set; } = Double.NaN;

        /// <summary>
        /// Dt is read through Source.Owner, so Source and its Owner must both be set before Dt is
        /// read.
        /// </summary>
        public double Dt => Source.Owner.Dt;

        object IPulseGroup.Source => Source;

        public void Accumulate(IGroupPulse pulse)
        {
            
        }

        /// <summary>
        /// Returns this group as it is, whatever selector and threshold are passed.
        /// </summary>
        public IPulseGroup GetPulsesWithHighAmp(Func<IGroupPulse, double> unipolarAmpSelector, double threshold = 0.2)
            => this;
    }
}
