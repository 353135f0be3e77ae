/*
 * Dialog that chooses between all data and a time range. All and its inverse Range drive the bound
 * UI, and after a true DialogResult the caller reads From and To from the selector.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Privilix.Portable
{
	/// <summary>
	/// Логика взаимодействия для TimeRangeWindow.xaml
	/// </summary>
	public partial class TimeRangeWindow : Window, INotifyPropertyChanged
	{
		public TimeRangeWindow()
		{
			this.InitializeComponent();
			DataContext = this;
		}

		public DateTime From => selector.Start;

		public DateTime To => selector.End;

		private bool _all = true;
		public bool All
		{
			get { return _all; }
			set
			{
				_all = value;
				OnPropertyChanged("All");
				// Range is derived from All, so both change notifications are raised.
				OnPropertyChanged("Range");
			}
		}

		public bool Range { get { return !All; } }

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void Done_Click(object sender, RoutedEventArgs e)
		{
			Done();
		}

		private void Done()
		{
			// The selector's selection is refreshed before the dialog closes, so From and To are
			// read after it.
			selector.RefreshCurrentSelection();
			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Escape cancels and Return confirms, just like the buttons; the base key handler is
			// not called.
			if (e.Key == Key.Escape)
			{
				DialogResult = false;
				return;
			}
			else if (e.Key == Key.Return)
			{
				Done();
			}
		}
	}
}
