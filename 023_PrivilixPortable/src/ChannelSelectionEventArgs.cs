/*
 * Event data that carries the array of enabled channel numbers; the array reference is stored as
 * given.
 */
using System;

namespace Privilix.Portable
{
    public class ChannelSelectionEventArgs:EventArgs
    {
        public ChannelSelectionEventArgs(UInt32[] enabledChannels)
        {
            EnabledChannels = enabledChannels;
        }

        public UInt32[] EnabledChannels { get; private set; }
    }
}
