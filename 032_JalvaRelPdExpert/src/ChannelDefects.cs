/*
 * Holds one channel's classifier results for binding in the live view. Instances sort by channel
 * number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The classifier's answer for one channel in the live view; ordered by channel.
    /// </summary>
    public class ChannelDefects : INotifyPropertyChanged, IComparable<ChannelDefects>
    {
        private List<PDDomainClassifierResult.Info> _result;

        public uint Channel { get; set; }

        public string Name { get; set; }

        public List<PDDomainClassifierResult.Info> Result
        {
            get => _result;
            // Only assigning a new list raises PropertyChanged; adding to or removing from the
            // current list raises nothing.
            set { _result = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null other returns 1, so null sorts before every instance.
        /// </summary>
        public int CompareTo(ChannelDefects other) => other == null ? 1 : Channel.CompareTo(other.Channel);
    }
}
