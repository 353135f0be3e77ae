/*
 * Turns tag strings into display text for WPF bindings. The NOREPORT tag becomes a localized
 * resource string, and any other tag passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Tools
{
    sealed class TagNameConvetrer : IValueConverter
    {
        public static string GetTagName(string tag)
        {
            if (tag == "NOREPORT") return Properties.Resources.Tag_NOREPORT;
            return tag;
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string tag = value as string;
            if(tag != null)
            {
                return GetTagName(tag);
            }
            // A sequence of tags becomes one comma-separated string. For example, NOREPORT and X
            // give the resource text, then ", X". Any other value yields null.
            var tags = value as IEnumerable<string>;
            if(tags != null)
            {
                return string.Join(", ", tags.Select(i => GetTagName(i)));
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way only.
            throw new NotSupportedException();
        }

        #endregion
    }
}
