/*
 * Binding converter that turns a boxed true into a red brush and anything else, including false or
 * null, into gray; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public class OrderColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool isInOrder && isInOrder)
			{
				return Brushes.Red;
			}

			return Brushes.Gray;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
