/*
 * Draws a skyplot: each satellite in Value becomes a SkyplotSat placed on a 500×500 canvas by
 * azimuth and elevation, and the plot is rebuilt whenever Value changes. SatelliteImageConverter
 * picks the icon path from a bool, using the active icon only for true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Privilix.Portable
{
	internal class SatelliteImageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool && (bool)value)
				return "Images/sat_active.png";
			return "Images/sat.png";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Interaction logic for SkyplotControl.xaml
	/// </summary>
	public partial class SkyplotControl : UserControl
	{
		/// <summary>
		/// A change to Value calls Reset through ItemsSourceChanged.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(Battery.SateliteGroup), typeof(SkyplotControl), new FrameworkPropertyMetadata(null, ItemsSourceChanged));

		public SkyplotControl()
		{
			this.InitializeComponent();
		}

		public Battery.SateliteGroup Value
		{
			get
			{
				return (Battery.SateliteGroup)GetValue(ValueProperty);
			}
			set
			{
				SetValue(ValueProperty, value);
			}
		}

		static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var m = d as SkyplotControl;
			if (m != null)
			{
				m.ItemsSourceChanged();
			}
		}

		void ItemsSourceChanged()
		{
			Reset();
		}

		/// <summary>
		/// Maps value linearly from [min, max] to [minScale, maxScale] and clamps the result. A NaN
		/// or infinite result, such as when max equals min, gives minScale.
		/// </summary>
		static double Scale(double value, double min, double max, double minScale, double maxScale)
		{
			var x = minScale + (value - min) / (max - min) * (maxScale - minScale);
			if (double.IsNaN(x) || double.IsInfinity(x))
				return minScale;
			if (x < minScale)
				return minScale;
			if (x > maxScale)
				return maxScale;
			return x;
		}

		private Point PolarToRectangular(double radius, double theta)
		{
			double sinTheta = Math.Sin(theta);
			double cosTheta = Math.Cos(theta);
			return new Point(radius * cosTheta, radius * sinTheta);
		}

		public static double ConvertDegreesToRadians(double degrees)
		{
			return (Math.PI / 180) * degrees;
		}

		public void Reset()
		{
			try
			{
				var ret = new Canvas() { Width = 500, Height = 500 };
				foreach (var item in Value.Items)
				{
					// Elevation 90 maps to radius 0 at the centre and elevation 0 to radius 1 at
					// the edge; for example, 45 gives 0.5.
					double radius = 1 - Scale(item.Elevation, 0, 90, 0, 1);
					// Subtracting 90 puts azimuth 0 at the top of the canvas (theta -90°, y -1)
					// and azimuth 90 to the right (theta 0).
					double theta = ConvertDegreesToRadians(item.Azimuth - 90);
					Point p = PolarToRectangular(radius, theta);
					var sat = new SkyplotSat() { Value = item };

					// Unit coordinates are scaled by 250 around the centre (250, 250); for
					// example, radius 0.5 at azimuth 90 lands at x 375.
					double plotX = (p.X * 250) + 250;
					double plotY = (p.Y * 250) + 250;

					// Offsets by half the control's Width and Height, so the icon is centred on
					// the point only when those sizes are set.
					Canvas.SetLeft(sat, (plotX - (sat.Width / 2)));
					Canvas.SetTop(sat, (plotY - (sat.Height / 2)));

					ret.Children.Add(sat);
				}
				// The inner canvas is swapped in only after every item is placed. Any exception,
				// such as a null Value, leaves the previous drawing in place.
				canvas.Children.Clear();
				canvas.Children.Add(ret);
			}
			catch (Exception ex)
			{
			}
		}
	}
}
