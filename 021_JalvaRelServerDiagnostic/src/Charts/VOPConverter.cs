/*
 * WPF value converter between a propagation factor and its velocity of propagation, which is the
 * reciprocal as a percentage. When the converter's culture is Russian, both directions pass the
 * plain number through unchanged.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public class VOPConverter : IValueConverter
    {
        private CultureInfo _culture;

        /// <summary>
        /// On first read it falls back to the current thread's UI culture and caches it. The
        /// culture argument passed to Convert and ConvertBack is never used.
        /// </summary>
        public CultureInfo Culture
        {
            get
            {
                if (_culture == null)
                {
                    _culture = Thread.CurrentThread.CurrentUICulture;
                }

                return _culture;
            }
            set { _culture = value; }
        }

        private static double ToVOP(double factor)
        {
            var percent = 1d / factor * 100d;

            // A factor of 1.42 gives 70.42. Factors below 1 would exceed 100 and are clamped to
            // 100. Factors above 100 are clamped to 1.
            return Math.Round(Math.Min(Math.Max(1d, percent), 100d), 2);
        }

        private static double FromVOP(double vop)
        {
            // This is the inverse of ToVOP, with no clamping: 70.42 gives about 1.42, and 0 gives
            // positive infinity.
            return 1d / (vop / 100d);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is double))
            {
                return value;
            }

            if (Culture.TwoLetterISOLanguageName.ToLowerInvariant() == "ru")
            {
                return value.ToString();
            }

            return ToVOP((double)value).ToString(Culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var text = value as string;

                if (string.IsNullOrEmpty(text))
                {
                    return value;
                }

                if (Culture.TwoLetterISOLanguageName.ToLowerInvariant() == "ru")
                {
                    return double.Parse(text, Culture);
                }

                // Parses with the Culture property, as the Russian branch does.
                return FromVOP(double.Parse(text, Culture));
            }
            catch
            {
                // Text that cannot be parsed is handed back as the original value.
                return value;
            }
        }
    }
}
