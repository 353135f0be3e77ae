/*
 * Displays two lists of acoustic points as time/energy charts in two tabs, each with a pair of
 * movable vertical cursors. Setting ItemsSource1 or ItemsSource2 starts a background task that
 * builds an OxyPlot model through CreateDataModelSrc, posts it to the matching plot on the UI
 * thread, and then passes the same list to f10050n1 or f10050n2. A double left click on a chart
 * moves one cursor to the click position, and GetCursorText shows both cursor positions and their
 * distance in milliseconds. The two charts share one _index field, which decides which cursor the
 * next double click moves.
 */
using JalvaRel.Data;
using JalvaRel.Data.I3;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Charts
{
	/// <summary>
	/// Логика взаимодействия для AcoTevPdControl.xaml
	/// </summary>
	public partial class AcoTevPdControl : UserControl ,INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Position (0 or 1) in the annotation list of the cursor that the next double click moves;
        /// it flips after every double click on either plot, so clicking one chart also changes
        /// which cursor the other chart moves next.
        /// </summary>
        private int _index;
        /// <summary>
        /// CreateDataModelSrc can run on two pool threads at once when both sources change, so
        /// model building is serialized on this object.
        /// </summary>
        private readonly object _lock = new object();

        #region IPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised only when something is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Properties


        #region E1

        private double _E1;
        /// <summary>
        /// Like every notifying property here, the setter raises PropertyChanged even when the new
        /// value equals the old one.
        /// </summary>
        public double E1
        {
            get { return _E1; }
            set
            {
                _E1 = value;
                OnPropertyChanged("E1");
            }
        }

        #endregion

        #region E2

        private double _E2;
        public double E2
        {
            get { return _E2; }
            set
            {
                _E2 = value;
                OnPropertyChanged("E2");
            }
        }

        #endregion

        #region N1

        private int _N1;
        public int N1
        {
            get { return _N1; }
            set
            {
                _N1 = value;
                OnPropertyChanged("N1");
            }
        }

        #endregion

        #region N2

        private int _N2;
        public int N2
        {
            get { return _N2; }
            set
            {
                _N2 = value;
                OnPropertyChanged("N2");
            }
        }

        #endregion

        #region C1

        /// <summary>
        /// Read by CreateDataModelSrc to pick the Y axis title of the first chart. Changing it does
        /// not rebuild a chart that is already shown; it takes effect when the next model is built.
        /// </summary>
        private int _C1;
        public int C1
        {
            get { return _C1; }
            set
            {
                _C1 = value;
                OnPropertyChanged("C1");
            }
        }

        #endregion

        #region C2

        private int _C2;
        public int C2
        {
            get { return _C2; }
            set
            {
                _C2 = value;
                OnPropertyChanged("C2");
            }
        }

        #endregion

        #region U1

        private string _U1;
        public string U1
        {
            get { return _U1; }
            set
            {
                _U1 = value;
                OnPropertyChanged("U1");
            }
        }

        #endregion

        #region U2

        private string _U2;
        public string U2
        {
            get { return _U2; }
            set
            {
                _U2 = value;
                OnPropertyChanged("U2");
            }
        }

        #endregion

        #region H1

        private string _H1;
        public string H1
        {
            get { return _H1; }
            set
            {
                _H1 = value;
                OnPropertyChanged("H1");
            }
        }

        #endregion

        #region H2

        private string _H2;
        public string H2
        {
            get { return _H2; }
            set
            {
                _H2 = value;
                OnPropertyChanged("H2");
            }
        }

        #endregion

        #endregion

        #endregion
        public AcoTevPdControl()
		{
			// InitializeComponent must run first so that plotSrc and plotSrc2 exist before
			// SetCustomController is called on them.
			InitializeComponent();
			plotSrc.SetCustomController();
			plotSrc2.SetCustomController();
		}

		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{

		}


		public Visibility Tab1Visible
		{
			get { return (Visibility)GetValue(Tab1VisibleProperty); }
			set { SetValue(Tab1VisibleProperty, value); }
		}

		/// <summary>
		/// The tab switch below runs only when the value is assigned through this CLR wrapper.
		/// Bindings and styles set the dependency property directly, so they never reach this code.
		/// </summary>
		public Visibility Tab2Visible
		{
			get { return (Visibility)GetValue(Tab2VisibleProperty); }
			set
			{
				SetValue(Tab2VisibleProperty, value);

				if (Tab1Visible == Visibility.Collapsed)
				{
					// With the first tab collapsed, the second tab (index 1) is selected so its
					// content is not hidden behind an invisible tab.
					tabcontrol.SelectedIndex = 1;
				}
			}
		}

		/// <summary>
		/// Defaults to null. Its change callback rebuilds the first chart.
		/// </summary>
		public static readonly System.Windows.DependencyProperty ItemsSource1Property =
		  System.Windows.DependencyProperty.Register("ItemsSource1", typeof(IList<IAcousticPoint>), typeof(AcoTevPdControl),
		 new System.Windows.FrameworkPropertyMetadata(null, ItemsSource1Changed));

		public static readonly System.Windows.DependencyProperty ItemsSource2Property =
		  System.Windows.DependencyProperty.Register("ItemsSource2", typeof(IList<IAcousticPoint>), typeof(AcoTevPdControl),
		 new System.Windows.FrameworkPropertyMetadata(null, ItemsSource2Changed));

		public static readonly System.Windows.DependencyProperty Tab1VisibleProperty =
		  System.Windows.DependencyProperty.Register("Tab1Visible", typeof(Visibility), typeof(AcoTevPdControl),
		 new System.Windows.FrameworkPropertyMetadata(Visibility.Visible, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly System.Windows.DependencyProperty Tab2VisibleProperty =
		  System.Windows.DependencyProperty.Register("Tab2Visible", typeof(Visibility), typeof(AcoTevPdControl),
		 new System.Windows.FrameworkPropertyMetadata(Visibility.Visible, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

		public IList<IAcousticPoint> ItemsSource1
		{
			get { return (IList<IAcousticPoint>)GetValue(ItemsSource1Property); }
			set { SetValue(ItemsSource1Property, value); }
		}

		public IList<IAcousticPoint> ItemsSource2
		{
			get { return (IList<IAcousticPoint>)GetValue(ItemsSource2Property); }
			set { SetValue(ItemsSource2Property, value); }
		}
		/// <summary>
		/// Forwards the static dependency-property callback to the instance; the as-cast skips
		/// objects of any other type.
		/// </summary>
		private static void ItemsSource1Changed(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			AcoTevPdControl u = d as AcoTevPdControl;
			if (u != null)
			{
				u.ItemsSource1Changed();
			}
		}

		private static void ItemsSource2Changed(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			AcoTevPdControl u = d as AcoTevPdControl;
			if (u != null)
			{
				u.ItemsSource2Changed();
			}
		}

		internal void ItemsSource1Changed()
		{
			// A null source does nothing, so the old chart and cursor labels stay on screen. The
			// list is passed as task state, so the task works on the value present at the time of
			// the change. The task is not awaited.
			if (ItemsSource1 != null)
			{
				Task.Factory.StartNew(s => GetModelAsync1(s),ItemsSource1);
			}
		}

		internal void ItemsSource2Changed()
		{
			if (ItemsSource2 != null)
			{
				Task.Factory.StartNew(s => GetModelAsync2(s), ItemsSource2);
			}
		}

		void GetModelAsync1(object state)
        {
            try
            {
				// Runs on a pool thread. Any exception here is swallowed, which leaves the
				// previous chart in place.
				var pulses = state as IList<IAcousticPoint>;
				if (pulses != null)
				{
					// Cast is lazy, so an element that is not a BaseI3IPoint throws
					// InvalidCastException during enumeration inside CreateDataModelSrc, and that
					// exception ends in the catch below.
					var c = CreateDataModelSrc(pulses.Cast<BaseI3IPoint>(), 1);

					c.MouseDown += model_MouseDown1;

					// The plot control belongs to the UI thread, so the model is assigned through
					// the Dispatcher. GetCursorText runs after the assignment so that it reads the
					// new model's cursors.
					Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
					 {
						 try
						 {
							 plotSrc.Model = m;
							 GetCursorText(1);
						 }
						 catch
						 {

						 }
					 }), c);
					// The count check guards pulses[0], whose owner supplies the frequency; an
					// empty list clears f10050n1 instead.
					if (pulses.Count > 0)
					{
						f10050n1.StartProcess(pulses, pulses[0].Owner.Frequancy, -1);
					}
					else
					{
						f10050n1.SetEmpty();
					}
				}
			}
			catch
			{

			}
		}

		void GetModelAsync2(object state)
		{
			try
			{
				// Same steps as GetModelAsync1, but for the second plot, its own mouse handler and
				// f10050n2.
				var pulses = state as IList<IAcousticPoint>;
				if (pulses != null)
				{
					var c = CreateDataModelSrc(pulses.Cast<BaseI3IPoint>(), 2);

					c.MouseDown += model_MouseDown2;

					Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
					{
						try
						{
							plotSrc2.Model = m;
							GetCursorText(2);
						}
						catch
						{

						}
					}), c);
					if (pulses.Count > 0)
					{
						f10050n2.StartProcess(pulses, pulses[0].Owner.Frequancy, -1);
					}
					else
					{
						f10050n2.SetEmpty();
					}
				}
			}
			catch
			{

			}
		}


		public PlotModel CreateDataModelSrc(IEnumerable<BaseI3IPoint> pulses,int index)
		{
			// Builds a left axis with red text and a bottom axis in milliseconds. With no points,
			// the model has only these axes, no series and no cursors, so the mouse handlers and
			// GetCursorText then have nothing to act on.
			lock (_lock)
			{
				var plotModel1 = new PlotModel();

				plotModel1.PlotAreaBackground = OxyPlot.OxyColors.WhiteSmoke;
				plotModel1.Background = OxyPlot.OxyColors.White;

				var linear = new LinearAxis()
				{
					MajorGridlineStyle = LineStyle.Solid,
					MinorGridlineStyle = LineStyle.Solid,
					MinorGridlineColor = OxyPlot.OxyColor.FromArgb(128, 211, 211, 211),
					TextColor = OxyColors.Red,
					TickStyle = TickStyle.Inside
				};
				// Any index other than 1 uses C2. A unit code outside 0 to 2 leaves the Y axis
				// without a title.
				switch (index == 1 ? C1 : C2)
				{
					case 0:
						linear.Title = Tools.Properties.Resources.I3Unit_dBuV;
						break;
					case 1:
						linear.Title = Tools.Properties.Resources.AmpDBMV;
						break;
					case 2:
						linear.Title = Tools.Properties.Resources.AmpPC;
						break;
				}
				plotModel1.Axes.Add(linear);

				var linear2 = new LinearAxis()
				{
					MajorGridlineStyle = LineStyle.Solid,
					MinorGridlineStyle = LineStyle.Solid,
					MinorGridlineColor = OxyPlot.OxyColor.FromArgb(128, 211, 211, 211),
					Position = AxisPosition.Bottom,
					AxisTitleDistance = 0,
					TextColor = OxyColors.Blue,
					Title = Tools.Properties.Resources.TimeMs,
					TickStyle = TickStyle.Inside
				};
				plotModel1.Axes.Add(linear2);

				if (pulses.Any())
				{
					var p1 = new FilteredLine(OxyColors.Blue)
					{
						StrokeThickness = 1,
					};

					double Yx = 0d;
					double Yn = 0d;
					double Xn = 0d;

					var i3 = pulses.First().Owner3I;

					foreach (var bypulse in pulses)
					{
						// Time is multiplied by 1000 to match the millisecond axis; for example,
						// Time 0.0025 is plotted at x = 2.5.
						p1.Points.Add(new OxyPlot.DataPoint(bypulse.Time * 1000, bypulse.Energy));

						Yx = Math.Min(bypulse.Energy, Yx);
						Yn = Math.Max(bypulse.Energy, Yn);
						// Xn starts at 0, so if every Time is negative the second cursor stays at
						// 0.
						Xn = Math.Max(bypulse.Time, Xn);

					}
					// OxyPlot fills {1} and {3} with the X and Y axis titles and {2} and {4} with
					// the point's X and Y values.
					p1.TrackerFormatString = "{1}: {2:0.00}\n{3}: {4:0.00}";
					var maxY = Math.Max(Math.Abs(Yn), Math.Abs(Yx));
					plotModel1.Series.Add(p1);

					// The order matters: the cursor at 0 is index 0 and the one at the largest
					// time is index 1, which is how the mouse handlers choose a cursor through
					// _index.
					var annotation = new LineAnnotation { Type = LineAnnotationType.Vertical, X = 0, Color = OxyColors.Red };
					plotModel1.Annotations.Add(annotation);
					var annotation2 = new LineAnnotation { Type = LineAnnotationType.Vertical, X = Xn * 1000, Color = OxyColors.Red };
					plotModel1.Annotations.Add(annotation2);
				}

				return plotModel1;
			}
		}

		private void model_MouseDown1(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                // Only a left-button double click (ClickCount above 1) moves a cursor; single
                // clicks fall through to the plot's normal handling.
                if (e.ChangedButton == OxyMouseButton.Left && e.ClickCount > 1)
                {
                    var serie = plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault();
                    if (serie != null)
                    {
                        // Converts the screen position to data coordinates through the series'
                        // axes, so box.X is in milliseconds.
                        var box = serie.InverseTransform(e.Position);

                        // Picks the annotation at position _index. The result is null if the model
                        // has fewer annotations than that.
                        var lenight = plotSrc.Model.Annotations.OfType<LineAnnotation>()
                            .Select((a, i) => new { A = a, I = i })
                            .Where(i => i.I == _index).Select(i => i.A).FirstOrDefault();

                        if (lenight != null)
                        {
                            lenight.X = box.X;
                            GetCursorText(1);
                        }
                        plotSrc.InvalidatePlot(true);
                    }
                    // Marking the event handled stops the plot controller from also acting on the
                    // double click.
                    e.Handled = true;

                    // Toggles even when the chart has no series, so a double click on an empty
                    // chart still changes which cursor moves next.
                    _index = _index == 0 ? 1 : 0;
                }
            }
            catch
            {

            }
        }

		private void model_MouseDown2(object sender, OxyMouseDownEventArgs e)
		{
			try
			{
				// Same logic as model_MouseDown1, but for the second plot; the two handlers share
				// the _index field.
				if (e.ChangedButton == OxyMouseButton.Left && e.ClickCount > 1)
				{
					var serie = plotSrc2.Model.Series.OfType<FilteredLine>().FirstOrDefault();
					if (serie != null)
					{
						var box = serie.InverseTransform(e.Position);

						var lenight = plotSrc2.Model.Annotations.OfType<LineAnnotation>()
							.Select((a, i) => new { A = a, I = i })
							.Where(i => i.I == _index).Select(i => i.A).FirstOrDefault();

						if (lenight != null)
						{
							lenight.X = box.X;
							GetCursorText(2);
						}
						plotSrc2.InvalidatePlot(true);
					}
					e.Handled = true;

					_index = _index == 0 ? 1 : 0;
				}
			}
			catch
			{

			}
		}

		public void GetCursorText(int index)
        {    
            try
            {
				IEnumerable<LineAnnotation> l;

				if (index == 1)
				{
					l = plotSrc.Model.Annotations.OfType<LineAnnotation>();
				}
				else
				{
					l = plotSrc2.Model.Annotations.OfType<LineAnnotation>();
				}
                // Takes the first and last cursor. With a single annotation both refer to the same
                // object and the difference shows 0.00; with none, the labels are left unchanged.
                var lf = l.FirstOrDefault();
                var lc = l.LastOrDefault();
                if (lf == null || lc == null) return;

                // Min and Max keep the labels ordered left to right whichever cursor was moved.
                // For cursors at 7.5 and 2.25, the labels read 2.25, 7.50 and a difference of
                // 5.25.
                double x1 = Math.Min(lf.X, lc.X);
                double x2 = Math.Max(lf.X, lc.X);

				if (index == 1)
				{
					// Uses two decimals and the millisecond unit from resources. An exception,
					// such as a plot that has no model yet, is swallowed by the catch below.
					x1v.Text = String.Format("{0:0.00} {1}", x1, Tools.Properties.Resources.Miliseconds);
					x2v.Text = String.Format("{0:0.00} {1}", x2, Tools.Properties.Resources.Miliseconds);

					x2x1v.Text = String.Format("{0:0.00} {1}", x2 - x1, Tools.Properties.Resources.Miliseconds);
				}
				else
				{
					x1v2.Text = String.Format("{0:0.00} {1}", x1, Tools.Properties.Resources.Miliseconds);
					x2v2.Text = String.Format("{0:0.00} {1}", x2, Tools.Properties.Resources.Miliseconds);

					x2x1v2.Text = String.Format("{0:0.00} {1}", x2 - x1, Tools.Properties.Resources.Miliseconds);

				}





			}
			catch
            {

            }

        }

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion
    }
}
