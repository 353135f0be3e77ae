/*
 * Pairs an optional time key with a colour stored as an int, so it serializes as a number; the
 * colour defaults to red.
 */
using System.Windows.Media;

namespace Privilix.Portable.DataModel
{
    public sealed class Highlight
    {
        private int _color = FromColor(Colors.Red);

        private long? _time;

        public long? Time
        {
            get { return _time; }
            set { _time = value; }
        }

        public int Color
        {
            get { return _color; }
            set { _color = value; }
        }

        public Color ToColor()
        {
            // FromColor packs A, R, G and B into bytes 0 to 3, and this reads them back in the
            // same order, so the channels round-trip on any byte order; opaque red (255, 255, 0,
            // 0) comes back unchanged.
            var c = System.BitConverter.GetBytes(_color);
            return System.Windows.Media.Color.FromArgb(c[0], c[1], c[2], c[3]);
        }

        public static int FromColor(Color c)
        {
            var v = new byte[] {c.A, c.R, c.G, c.B};
            return System.BitConverter.ToInt32(v, 0);
        }
    }
}
