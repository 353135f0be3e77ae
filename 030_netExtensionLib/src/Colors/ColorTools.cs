using System.Windows.Media;

namespace netExtensionLib.Colors
{
    /// <summary>
    /// Colour palettes for PD and temperature charts.
    /// </summary>
    public static class ColorTools
    {
        /// <summary>
        /// numberOfColors steps from dark green through yellow-green, yellow and red to dark red.
        /// </summary>
        public static System.Drawing.Color[] PRPD(int numberOfColors)
        {
            return Interpolate(numberOfColors, System.Drawing.Color.DarkGreen, System.Drawing.Color.YellowGreen,
                System.Drawing.Color.Yellow, System.Drawing.Color.Red, System.Drawing.Color.DarkRed);
        }

        public static SolidColorBrush ToWpfBrush(this System.Drawing.Color color)
        {
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>
        /// The PRPD palette as WPF colours.
        /// </summary>
        public static Color[] PrpdWPF(int numberOfColors)
        {
            var palette = PRPD(numberOfColors);
            var result = new Color[palette.Length];
            for (int i = 0; i < palette.Length; i++)
                result[i] = palette[i].ToWpfColor();
            return result;
        }

        public static Color ToWpfColor(this System.Drawing.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Spreads the anchors evenly over the palette and blends linearly between neighbours.
        /// </summary>
        private static System.Drawing.Color[] Interpolate(int paletteSize, params System.Drawing.Color[] colors)
        {
            var array = new System.Drawing.Color[paletteSize];
            for (int i = 0; i < paletteSize; i++)
            {
                double position = paletteSize == 1 ? 0 : i / (double)(paletteSize - 1) * (colors.Length - 1);
                int lower = (int)position;
                int upper = lower + 1 < colors.Length ? lower + 1 : lower;
                double t = position - lower;
                System.Drawing.Color c1 = colors[lower], c2 = colors[upper];
                array[i] = System.Drawing.Color.FromArgb((int)(c1.A * (1 - t) + c2.A * t), (int)(c1.R * (1 - t) + c2.R * t),
                    (int)(c1.G * (1 - t) + c2.G * t), (int)(c1.B * (1 - t) + c2.B * t));
            }
            return array;
        }
    }
}
