/*
 * Describes one chart channel by its zero-based number: a fixed OxyPlot colour per number, a WPF
 * brush in the same colour that turns transparent while the channel is disabled, and a display
 * name counted from one.
 */
using OxyPlot;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Charts {
    class EnabledChannel {
        public EnabledChannel(int number) {
            this.Number = number;
        }

        public Brush Brush {
            get {
                if (!IsEnabled) {
                    return Brushes.Transparent;
                }
                // A new brush is built on each read, copying the alpha and RGB of Color so the WPF
                // swatch matches the plot colour.
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(this.Color.A, this.Color.R, this.Color.G, this.Color.B));
            }
        }

        public OxyColor Color {
            get {
                // Numbers 0 to 5 each get their own colour; any other number, negatives included,
                // falls back to black.
                switch (Number) {
                    case 0:
                        return OxyColors.Green;
                    case 1:
                        return OxyColors.Gray;
                    case 2:
                        return OxyColors.DodgerBlue;
                    case 3:
                        return OxyColors.Purple;
                    case 4:
                        return OxyColors.Tomato;
                    case 5:
                        return OxyColors.Violet;
                    default:
                        return OxyColors.Black;
                }
            }
        }

        public int Number { get; private set; }
        public string Name {
            get {
                // Shown one-based: Number 0 gives the localized channel word followed by 1.
                return string.Format("{0} {1}", Tools.Properties.Resources.Channel, Number + 1);
            }
        }
        
        public bool IsEnabled { get; set; }
        public bool IsChecked { get; set; }
    }
}
