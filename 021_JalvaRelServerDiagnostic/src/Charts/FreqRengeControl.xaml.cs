/*
 * Draws a FrequencyTable as two OxyPlot charts and marks one range selection on both. SetTable is
 * the entry point: it binds the filter, skips a table whose Time matches the last one, builds each
 * PlotModel on first use, and afterwards refills a reused 32x32 heatmap grid and a line of
 * per-column totals. Both charts read the rangeSlider, whose LowerValue and UpperValue become
 * shaded rectangles through ResetLineAndRect whenever the slider moves. The save button asks for
 * confirmation and then sets the filter's Save flag.
 */
using JalvaRel.Data;
using MahApps.Metro.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Windows;
using System.Windows.Controls;
using RDP = System.Windows.RoutedPropertyChangedEventArgs<double>;
using LA = OxyPlot.Axes.LinearAxis;
using LCA = OxyPlot.Axes.LinearColorAxis;
using LS = OxyPlot.Series.LineSeries;
using RA = OxyPlot.Annotations.RectangleAnnotation;
using R = System.Windows.Rect;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public partial class FreqRengeControl : UserControl
	{
		#region fields
		/// <summary>
		/// Last table drawn; its Time is compared on each SetTable call to skip recomputing an
		/// unchanged table.
		/// </summary>
		FrequencyTable _table;
		FrequencyFilter _filter;
		LineSeries _line;
		RectangleAnnotation _rectangle;
		HeatMapSeries _heatmap;
		/// <summary>
		/// Twin of _rectangle on the heatmap chart; it stays null until CreatePlotModelSource runs,
		/// and ResetLineAndRect tolerates that.
		/// </summary>
		RectangleAnnotation _rectangleSource;
		#endregion

		#region .ctor
		public FreqRengeControl()
		{
			InitializeComponent();
			plot.SetCustomController();
			plotSource.SetCustomController();
		}
		#endregion

		#region method
		public void SetTable(FrequencyTable table, FrequencyFilter filter)
		{
			try
			{
				if (table == null || filter == null)
					return;
				// DataContext is replaced only when a different filter instance arrives, so repeat
				// calls with the same object leave the bindings in place.
				if (!ReferenceEquals(_filter, filter))
				{
					_filter = filter;
					this.DataContext = filter;
				}
				// The filter is updated above even when this early return skips the redraw.
				if ((_table != null) && (_table.Time == table.Time))
					return;
				_table = table;
				if (plot.Model == null)
				{
					plot.Model = CreatePlotModel();
					// Slider bounds come only from the first table, when the model is built; later
					// tables with another Min or Max do not move them.
					rangeSlider.Minimum = table.Min;
					rangeSlider.Maximum = table.Max;
					plot.InvalidateVisual();
				}
				if (plotSource.Model == null)
				{
					plotSource.Model = CreatePlotModelSource(table);
				}
				else
				{
					// The existing 32x32 heatmap array is cleared and refilled in place instead of
					// building a new model.
					SetTable(table, _heatmap.Data);
					if (IsVisible)
						plotSource.InvalidatePlot(true);
				}
				int rows = table.Table.GetLength(0);
				int cols = table.Table.GetLength(1);
				double[] sums = new double[cols];
				double max = 0.0;
				// Sums each column over all rows; max is the largest running total seen, which
				// equals the largest column total when cells are non-negative.
				for (int j = 0; j < cols; j++)
				{
					int col = j;
					for (int i = 0; i < rows; i++)
					{
						sums[col] += table.Table[i, j];
						if (sums[col] > max)
							max = sums[col];
					}
				}
				_line.Points.Clear();
				for (int i = 0; i < sums.Length; i++)
					_line.Points.Add(new DataPoint(Scale(i, 0, sums.Length - 1, table.Min, table.Max), Scale(sums[i], 0, max, 0, 100)));
				if (IsVisible)
					plot.InvalidatePlot(true);
			}
			catch { }
		}
		/// <summary>
		/// Linear map from min..max onto minScale..maxScale, clamped to that range; e.g. 5 in 0..10
		/// onto 0..100 gives 50 and 12 gives 100. When min equals max the division yields NaN or
		/// infinity, so the result falls back to minScale.
		/// </summary>
		static double Scale(double value, double min, double max, double minScale, double maxScale)
		{
			double rslt = minScale + ((value - min) / (max - min)) * (maxScale - minScale);
			if ((Double.IsNaN(rslt)) || (Double.IsInfinity(rslt)))
				return minScale;
			if (rslt < minScale)
				return minScale;
			if (rslt > maxScale)
				return maxScale;
			return rslt;
		}
		PlotModel CreatePlotModel()
		{
			PlotModel model = new PlotModel()
			{
				Background = OxyColors.Transparent,
				PlotAreaBackground = OxyColors.White,
			};
			var axisY1 = new LA()
			{
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
				IsAxisVisible = false,
				TextColor = OxyColors.Red,
				TickStyle = TickStyle.Inside,
			};
			model.Axes.Add(axisY1);
			var axisX = new LA()
			{
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
				Position = AxisPosition.Bottom,
				AxisTitleDistance = 0,
				TextColor = OxyColors.Blue,
				TickStyle = TickStyle.Inside,
				Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZ
			};
			model.Axes.Add(axisX);
			_line = new LS()
			{
				Decimator = Decimator.Decimate,
				Color = OxyColors.Red,
				StrokeThickness = 2,
			};
			model.Series.Add(_line);
			// Spans the slider selection horizontally and the full 0..100 line height vertically,
			// drawn over the line.
			_rectangle = new RA()
			{
				Fill = OxyColor.FromAColor(64, OxyColors.DodgerBlue),
				Layer = AnnotationLayer.AboveSeries
			};
			// The heatmap model may not exist yet, so _rectangleSource can be null here.
			ResetLineAndRect(_rectangle, _rectangleSource);
			model.Annotations.Add(_rectangle);
			return model;
		}
		static void SetTable(FrequencyTable table, double[,] source)
		{
			int rows = table.Table.GetLength(0);
			int cols = table.Table.GetLength(1);
			int r = source.GetLength(0);
			int c = source.GetLength(1);
			for (int i = 0; i < r; i++)
				for (int j = 0; j < c; j++)
					source[i, j] = 0;
			// Bins every non-zero table cell into the smaller grid by rounding its scaled indices;
			// e.g. row 180 of 360 onto 32 cells gives 180/359*31, about 15.5, rounded to 16. Table
			// rows land on the grid's first index and columns on its second, and several cells can
			// add into one bin.
			for (int j = 0; j < rows; j++)
				for (int i = 0; i < cols; i++)
					if (table.Table[j, i] != 0)
					{
						int x = (int)Math.Round(Scale(j, 0, rows - 1, 0, r - 1));
						int y = (int)Math.Round(Scale(i, 0, cols - 1, 0, c - 1));
						source[x, y] += table.Table[j, i];
					}
		}
		PlotModel CreatePlotModelSource(FrequencyTable table)
		{
			PlotModel model = new PlotModel()
			{
				Background = OxyColors.Transparent,
				PlotAreaBackground = OxyColors.White,
			};
			// Bins below 0.01, such as empty ones, are drawn in the transparent LowColor.
			LCA color = new LCA()
			{
				HighColor = OxyColors.DarkRed,
				LowColor = OxyColors.Transparent,
				Position = AxisPosition.None,
				Palette = OxyPalettes.Jet(256),
				Minimum = 0.01,
				IsAxisVisible = false,
				TitleFontSize = 1,
				TitleColor = OxyColors.Transparent,
			};
			model.Axes.Add(color);
			LA axisx = new LA()
			{
				AxisTitleDistance = 0,
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
				Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZ,
				TextColor = OxyColors.Red,
				TickStyle = TickStyle.Inside,
			};
			model.Axes.Add(axisx);
			LA axisy = new LA()
			{
				AxisTitleDistance = 0,
				Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Phase,
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(0x80, 0xD3, 0xD3, 0xD3),
				Position = AxisPosition.Bottom,
				TextColor = OxyColors.Blue,
				TickStyle = TickStyle.Inside,
				Minimum = 0,
				Maximum = 360,
			};
			model.Axes.Add(axisy);
			_rectangleSource = new RA()
			{
				Fill = OxyColor.FromAColor(64, OxyColors.DodgerBlue),
				Layer = AnnotationLayer.BelowSeries,
			};
			ResetLineAndRect(_rectangle, _rectangleSource);
			model.Annotations.Add(_rectangleSource);
			LS line = new LS()
			{
				Decimator = Decimator.Decimate,
				Color = OxyColors.DodgerBlue,
				StrokeThickness = 1.1,
			};
			// Sine over 0..360 scaled from -1..1 onto table.Min..table.Max: 0 degrees sits at the
			// midpoint and 90 degrees at Max.
			for (int i = 0; i <= 360; i++)
				line.Points.Add(new DataPoint(i, Scale(Math.Sin(ConvertToRadians(i)), -1, 1, table.Min, table.Max)));
			model.Series.Add(line);
			// The heatmap spans 0..360 horizontally and table.Min..table.Max vertically; the same
			// Data array is refilled on later tables.
			_heatmap = new HeatMapSeries()
			{
				Interpolate = false,
				CoordinateDefinition = HeatMapCoordinateDefinition.Center,
				Data = new Double[32, 32],
				X0 = 0,
				X1 = 360,
				Y0 = table.Min,
				Y1 = table.Max,
			};
			SetTable(table, _heatmap.Data);
			model.Series.Add(_heatmap);
			return model;
		}
		public static double ConvertToRadians(double angle)
		{
			// Degrees to radians; e.g. 180 gives π.
			return (Math.PI / 180) * angle;
		}
		void ResetLineAndRect(RectangleAnnotation rectangle, RectangleAnnotation rectangleSource)
		{
			if (rectangle != null)
			{
				rectangle.MinimumY = 0;
				rectangle.MaximumY = 100;
				rectangle.MinimumX = rangeSlider.LowerValue;
				rectangle.MaximumX = rangeSlider.UpperValue;
			}
			if (rectangleSource != null)
			{
				// On the heatmap chart the selection is vertical, spanning the full 0..360 width.
				rectangleSource.MinimumY = rangeSlider.LowerValue;
				rectangleSource.MaximumY = rangeSlider.UpperValue;
				rectangleSource.MinimumX = 0;
				rectangleSource.MaximumX = 360;
			}
		}
		#endregion

		#region event
		/// <summary>
		/// Moves both rectangles to the new slider values and redraws both charts; any exception is
		/// swallowed.
		/// </summary>
		void rangeSlider_ValueChanged(object sender, RDP e)
		{
			try
			{
				ResetLineAndRect(_rectangle, _rectangleSource);
				plot?.InvalidatePlot(true);
				plotSource.InvalidatePlot(true);
			}
			catch { }
		}
		void save_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_filter == null)
					return;
				// The channel is shown one-based; answering No leaves the Save flag unchanged.
				if (MessageBox.Show(String.Format(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PPFPFilterQuestion, _table.Channel + 1), Window.GetWindow(this).Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
					return;
				_filter.Save = true;
			}
			catch (Exception ex)
			{
				// Any failure, including building the prompt, is reported in an error box titled
				// after the host window.
				MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		#endregion
	}
}
