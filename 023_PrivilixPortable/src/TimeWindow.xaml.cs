/*
 * Dialog for viewing and setting a device clock. It starts from the given device time, advances it
 * every second by the real elapsed PC time, and shows the difference from the PC clock once that
 * reaches 5 minutes. OK writes the shown time through SettingsManager.SetTime, and Sync writes the
 * current PC time. Both stop the timer and close the window only when the write succeeds.
 */
using JalvaRel.IO;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Privilix.Portable
{
	/// <summary>
	/// Логика взаимодействия для TimeWindow.xaml
	/// </summary>
	public partial class TimeWindow : Window, INotifyPropertyChanged
	{
		private readonly IDeviceConnection _device;

		public TimeWindow(IDeviceConnection device, DateTime time)
		{
			this._device = device;
			this.InitializeComponent();

			Time = time;
			lastSet = DateTime.Now;
			timer.Tick += Timer_Tick;
			timer.Start();

			// The title gets the portable device name, taken from the folder's ParentDevice when
			// the connection is a DeviceFolder.
			var sg = device as DataModel.PortableDevice;
			if (sg == null)
			{
				var f = device as DataModel.DeviceFolder;
				if (f != null)
					sg = f.ParentDevice;
			}
			if (sg != null)
			{
				Title = string.Format("{0} <{1}>", Title, sg.Name);
			}
		}

		public DateTime Time
		{
			get { return _time; }
			set
			{
				_time = value;
				OnPropertyChanged("Time");
				OnPropertyChanged("Span");
				OnPropertyChanged("SpanVisible");
			}
		}

		private DateTime lastSet = DateTime.Now;
		private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

		/// <summary>
		/// Advances the device time and refreshes the PC time display once a second.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs e)
		{
			var now = DateTime.Now;
			// Adds the measured elapsed time rather than a fixed second, so uneven timer ticks do
			// not make the shown time drift.
			Time += now - lastSet;
			lastSet = now;
			OnPropertyChanged("PcTime");
		}

		public DateTime PcTime
		{
			get { return DateTime.Now; }
		}

		public TimeSpan Span
		{
			get
			{
				var x = Time - DateTime.Now;
				// Drops milliseconds; for example, a difference of 2 min 30.7 s shows as 00:02:30.
				return new TimeSpan(x.Days, x.Hours, x.Minutes, x.Seconds, 0);
			}
		}

		public Visibility SpanVisible
		{
			get
			{
				// Shown only when the difference is at least 5 minutes in either direction.
				return Math.Abs(Span.TotalMinutes) < 5 ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		private void ok_Click(object sender, RoutedEventArgs e)
		{
			Done();
		}

		private async void Done()
		{
			try
			{
				timer.Stop();
				// On failure the error is shown, and the window stays open with its timer stopped.
				await SettingsManager.SetTime(_device, Time);
				Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void calcel_Click(object sender, RoutedEventArgs e)
		{
			timer.Stop();
			Close();
		}

		private void sync_Click(object sender, RoutedEventArgs e)
		{
			// Resets lastSet together with Time so that a tick arriving before the write adds no
			// stale elapsed time.
			lastSet = DateTime.Now;
			Time = DateTime.Now;
			Done();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private DateTime _time = new DateTime(2000, 1, 1);

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private void this_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}
	}
}
