using System;

namespace JalvaRel.Location
{
    /// <summary>
    /// A click in the designer: what was hit and, on the line, the metres from Tag.Current.
    /// </summary>
    public class ElementActionEventArgs : EventArgs
    {
        public ElementActionEventArgs(LocationElementTag tag, double distance, int clickCount)
        {
            Tag = tag;
            Distance = distance;
            ClickCount = clickCount;
        }

        public LocationElementTag Tag { get; }

        public double Distance { get; }

        public int ClickCount { get; }
    }
}
