/*
 * Event data for joining two measurements: whether the action was a join or a change, the current
 * measurement and the one joined to it, all set once in the constructor.
 */
using Privilix.Portable.DataModel;
using System;

namespace Privilix.Portable
{
    public class JoinEventArgs:EventArgs
    {
        public JoinEventArgs(JoinAction action, MeasureInfo current, MeasureInfo joined)
        {
            Action = action;
            Current = current;
            Joined = joined;
        }

        public JoinAction Action { get; private set; }
        public MeasureInfo Current { get; private set; }
        public MeasureInfo Joined { get; private set; }

        public enum JoinAction
        { 
            Join,
            Change
        }
    }
}
