/*
 * Holds a color as four byte channels, alpha first, then red, green and blue, and can unpack them
 * from one packed 32-bit value.
 */
namespace JalvaRel.Reporting
{
    public struct ColorEd
    {
        public ColorEd(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static ColorEd Black => new ColorEd(255, 0, 0, 0);

        public static ColorEd FromUInt32(uint color)
        {
            // The highest byte becomes alpha and the lowest becomes blue, so 0xFF102030 gives
            // A=255, R=16, G=32, B=48.
            byte b3 = (byte)(color >> 24);
            byte b2 = (byte)(color >> 16);
            byte b1 = (byte)(color >> 8);
            byte b0 = (byte)(color >> 0);
            return new ColorEd(b3, b2, b1, b0);
        }
    }
}
