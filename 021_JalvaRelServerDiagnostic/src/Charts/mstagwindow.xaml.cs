using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using JalvaRel.Data.CommonDataModel;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
	/// <summary>
	/// Interaction logic for MSTagWindow.xaml
	/// </summary>
	public partial class MSTagWindow: INotifyPropertyChanged
	{
		private readonly ObservableCollection<MSTag> _all = new ObservableCollection<MSTag>();
		private readonly int _channel;
		private readonly ObservableCollection<TagChannel> _channels = new ObservableCollection<TagChannel>();
		private readonly int _mod;
		private readonly ObservableCollection<MSTag> _selected = new ObservableCollection<MSTag>();
		public ObservableCollection<MSTag> Tags { get; } = new ObservableCollection<MSTag>();
		/// <summary>
		/// The window starts disabled and loads tags on a worker thread. Each channel's
		/// PropertyChanged is hooked so the "Channels" header checkbox refreshes when any single
		/// box changes.
		/// </summary>
		internal MSTagWindow(int channel, int mod, IEnumerable<TagChannel> channels)
		{
			foreach (var ch in channels)
			{
				_channels.Add(ch);
				ch.PropertyChanged += OtherChannel_PropertyChanged;
			}
			_mod = mod;
			_channel = channel;
			InitializeComponent();
			// With fewer than two channels there is nothing to copy the class to, so the channel
			// panel is hidden.
			if (_channels.Count<2) channelPanel.Visibility = Visibility.Collapsed;
			IsEnabled = false;
			System.Threading.Tasks.Task.Factory.StartNew(Init);
			channelList.ItemsSource = _channels;
		}
		public bool SelectAll
		{
			// With no enabled channels, All returns true, so the header shows checked.
			get { return _channels.Where(c => c.IsEnabled).All(c => c.IsChecked); }
			set
			{
				if(_channels.Where(c => c.IsEnabled).All(c => c.IsChecked) == value) return;
				// The filter is snapshotted before any IsChecked changes. Each change raises
				// PropertyChanged and through it a SelectAll refresh.
				foreach (var channel in _channels.Where(c => c.IsEnabled && c.IsChecked!=value).ToArray())
				{
					channel.IsChecked = value;
				}
			}
		}
		private void OtherChannel_PropertyChanged(object sender, PropertyChangedEventArgs e) { OnPropertyChanged("SelectAll"); }
		/// <summary>
		/// Runs off the UI thread. If MSTagSource.Current is unset or a query throws, the window is
		/// re-enabled with an empty class list.
		/// </summary>
		private void Init()
		{
			try
			{
				IEnumerable<MSTag> allTags = MSTagSource.Current.GetAllTags();
				IEnumerable<MSTag> selectedTags = MSTagSource.Current.GetTags(_mod);
				// A null result becomes an empty array. Only tags for this channel are kept, and
				// ToArray filters here, before the UI thread gets the data.
				Dispatcher.BeginInvoke(new Action<IEnumerable<MSTag>, IEnumerable<MSTag>>(Sync), allTags, selectedTags == null ? new MSTag[0] : selectedTags.Where(c => c.Key == _channel).ToArray());
			}
			catch
			{
				Dispatcher.BeginInvoke(new Action(() => IsEnabled = true));
			}
		}
		private void Sync(IEnumerable<MSTag> allTags, IEnumerable<MSTag> selectedTags)
		{
			try
			{
				// This is enabled first, so the window stays usable even if filling the lists
				// throws. The finally block still focuses the text box.
				IsEnabled = true;
				foreach (var t in allTags) _all.Add(t);
				foreach (var t in selectedTags) _selected.Add(t);
				// An existing class on this channel pre-fills the text box, and the first one
				// found wins.
				var selected = _selected.FirstOrDefault(s => s.Tag == "#CLASS");
				if (selected != null) classText.Text = selected.Val;
				// Built-in class names are merged with classes already stored, deduplicated, "9 -
				// vibration" dropped, then sorted. This order is the F-key order: the first item
				// is F1, the twelfth F12.
				var classes = MSTag.ClassTag.All.Select(a => a.Item2)
					.Concat(_all.Where(t => t.Tag == "#CLASS").Select(i => i.Val))
					.Distinct()
					.Where(j => j != "9 - vibration")
					.OrderBy(i => i);
				classList.ItemsSource = classes.Select(i => new MSTag { Tag = "#CLASS", Val = i }).ToArray();
			}
			catch (Exception)
			{
			}
			finally
			{
				Activate();
				classText.Focus();
			}
		}
		private void classList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var item = classList.SelectedItem as MSTag;
			if (item != null)
			{
				classText.Text = item.Val;
				Done();
			}
		}
		internal ObservableCollection<TagChannel> Channels { get { return _channels; } }
		private void b_done_Click(object sender, RoutedEventArgs e) { Done(); }
		private void b_clear_Click(object sender, RoutedEventArgs e)
		{
			// Tags is left empty and ClearNeeded set, so the caller can tell "remove the class"
			// apart from OK with no class.
			Tags.Clear();
			ClearNeeded = true;
			DialogResult = true;
		}
		private void Done()
		{
			try
			{
				// Empty text falls back to the list selection. If both are empty, the dialog still
				// closes with true and Tags stays empty.
				if (String.IsNullOrEmpty(classText.Text))
				{
					var item = classList.SelectedItem as MSTag;
					if (item != null) classText.Text = item.Val;
				}
				// The tag's Key is only this window's channel. The other channels' choices are
				// exposed through Channels.
				if (!String.IsNullOrEmpty(classText.Text)) Tags.Add(new MSTag { Key = _channel, Tag = "#CLASS", Val = classText.Text });
				DialogResult = true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		private void b_cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
		/// <summary>
		/// The number is a zero-based list position. Past the end nothing happens, and the key
		/// stays unhandled.
		/// </summary>
		private void FromIndex(int number, KeyEventArgs e)
		{
			var item = classList.ItemsSource.OfType<MSTag>()
				.Select((t,i)=>new{i,t})
				.Where(i=>i.i==number)
				.Select(i=>i.t)
				.FirstOrDefault();
			if (item == null) return;
			classText.Text = item.Val;
			Done();
			e.Handled = true;
		}
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			try
			{
				switch (e.Key)
				{
					// This is handled in the preview pass so Enter commits even while the text box
					// has focus.
					case Key.Return:
						Done();
						e.Handled = true;
						break;
					case Key.Escape:
						DialogResult = false;
						e.Handled = true;
						break;
					default:
						// F1–F12 are consecutive Key values, so F3 gives 2, the third class.
						if (e.Key >= Key.F1 && e.Key <= Key.F12) { FromIndex(e.Key - Key.F1, e); }
						else base.OnPreviewKeyDown(e);
						break;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}
		public bool ClearNeeded { get; private set; }
	}
	/// <summary>
	/// The IsChecked setter raises PropertyChanged even when the value is unchanged.
	/// </summary>
	internal class TagChannel: INotifyPropertyChanged
	{
		private bool isChecked;
		public string Name { get; set; }
		public int Number { get; set; }
		public bool IsEnabled { get; set; }
		public bool IsChecked
		{
			get { return isChecked; }
			set
			{
				isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
	public static class MSTagSource { public static IMSTagSource Current { get; set; } }
	public class MSTagColorConverter : IValueConverter
	{
		/// <summary>Converts a value.</summary>
		/// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
		/// <param name="value">The value produced by the binding source.</param>
		/// <param name="targetType">The type of the binding target property.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var svalue = value as string;
			// Non-string values, such as a missing class, are drawn gray.
			if (svalue != null) return PRPDControl.GetClassColor(svalue);
			return Brushes.Gray;
		}
		/// <summary>Converts a value.</summary>
		/// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
		/// <param name="value">The value that is produced by the binding target.</param>
		/// <param name="targetType">The type to convert to.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
	}
	public class MSTagNameConverter : IValueConverter
	{
		/// <summary>
		/// This maps a class name to its number from ClassTag.All. For a repeated name, the first
		/// number is kept.
		/// </summary>
		public Dictionary<string, byte> Indexes { get; } = new Dictionary<string, byte>();
		public MSTagNameConverter()
		{
			foreach (var i in MSTag.ClassTag.All)
			{
				if (!Indexes.ContainsKey(i.Item2)) Indexes.Add(i.Item2, i.Item1);
			}
		}
		/// <summary>Converts a value.</summary>
		/// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
		/// <param name="value">The value produced by the binding source.</param>
		/// <param name="targetType">The type of the binding target property.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var svalue = value as string;
			if (svalue != null)
			{
				// Any non-null parameter adds the number. "1 - corona" with number 1 shows as "1).
				// " followed by its localized title. Typed classes have no number.
				if (parameter == null) return GetTagTitle(svalue);
				var title = GetTagTitle(svalue);
				byte index;
				if (Indexes.TryGetValue(svalue, out index)) return String.Format("{0}). {1}", index, title);
				return title;
			}
			return value;
		}
		/// <summary>
		/// Known names map to localized titles, and anything else is returned unchanged.
		/// </summary>
		public static string GetTagTitle(string tag)
		{
			switch (tag)
			{
				case "6 - external disturbance":
					return Properties.Resources.CL_External;
				case "1 - corona":
					return Properties.Resources.CL_Corona;
				case "2 - floating potential":
					return Properties.Resources.CL_Floating;
				case "8 - floating narrow":
					return Properties.Resources.CL_FloatingNarrow;
				case "4 - internal discharge":
					return Properties.Resources.CL_InternalDischarge;
				case "5 - particle discharge":
					return Properties.Resources.CL_ParticleDischarge;
				case "7 - repetitive discharge":
					return Properties.Resources.CL_RepetitiveDischarge;
				case "3 - surface discharge":
					return Properties.Resources.CL_SurfaceDischarge;
				default:
					return tag;
			}
		}
		/// <summary>Converts a value.</summary>
		/// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
		/// <param name="value">The value that is produced by the binding target.</param>
		/// <param name="targetType">The type to convert to.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
	}
}
