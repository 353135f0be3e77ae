/*
 * Window that shows a device's DLin waveform record at one time as a grid of DiLinChannel tiles.
 * The view model reads the raw record, parses a fixed header followed by float sample blocks, and
 * builds channels with waveforms and reflect regions. It then lays out one tile per channel in a
 * near-square Grid exposed through Container. The left and right buttons ask PdBrowser for an
 * adjacent time, update the context, retitle and reload; IsShifting drops clicks while a shift is
 * running. Selecting a channel collapses the other tiles, and deselecting restores the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data.DiLin;
using JalvaRel.CommonInterfaces;
using Odyssey.Graphics.Charts;
using Odyssey.Graphics.Charts.Animation;
using System.IO;
using System.Runtime.InteropServices;
using JalvaRel.Data;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using System.Collections.ObjectModel;

namespace JalvaRel.Server.Diagnostic.Tools
{
	/// <summary>
	/// Логика взаимодействия для DiLinWindow.xaml
	/// </summary>
	public partial class DiLinWindow : Window
	{
		public DiLinWindow(SignalBrowserContext context)
		{
			InitializeComponent();
			this.DataContext = ViewModel = new DiLinWindowViewModel(context);
			SetTitle();
			// Load is async void, so the window opens before data arrives, and load errors show up
			// as a message box.
			Load();
		}

		private async void Load()
		{
			try
			{
				await ViewModel.LoadAsync();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if(e.Key == Key.Escape)
			{
				Close();
			}
			base.OnKeyDown(e);
		}

		public DiLinWindowViewModel ViewModel { get; }

		private async void left_Click(object sender, RoutedEventArgs e)
		{
			if (IsShifting)
			{
				return;
			}

			await Shift(false, false);
		}

		private async void right_Click(object sender, RoutedEventArgs e)
		{
			if (IsShifting)
			{
				return;
			}

			await Shift(true, false);
		}

		public bool IsShifting { get; set; }
		public async Task Shift(bool right, bool add)
        {
            try
			{
				// Set before the first await and cleared in finally, so the click handlers ignore
				// presses until the reload finishes or fails.
				IsShifting = true;

				var args = new PdBrowser.ShiftArgs { Right = right, Add = add };
                var currentTime = await Task.Run(() => PdBrowser.GetTime(args, ViewModel.Context.DeviceId, ViewModel.Context.Time));
				// A null time leaves the context, title and tiles unchanged.
				if (currentTime == null)
				{
					return;
				}

				ViewModel.Context.Time = currentTime.Value;
				SetTitle();
				await ViewModel.LoadAsync();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				IsShifting = false;
			}
        }

		private void SetTitle()
        {
			Title = $"{ViewModel.Context.DeviceName} - {ViewModel.Context.Time}";
		}
    }

	public class DiLinWindowViewModel: DiLinWindowViewModelBase
	{
		public ObservableCollection<DLinWaveformChannel> Channels { get; } = new ObservableCollection<DLinWaveformChannel>();
		public List<DiLinChannel> ChannelControls { get; } = new List<DiLinChannel>();

		public DiLinWindowViewModel(SignalBrowserContext context)=>
			Context = context;

		public SignalBrowserContext Context { get; }
		/// <summary>
		/// Filled once by Init and reused by every later reload, including reloads after a time
		/// shift.
		/// </summary>
		public Dictionary<int, string> ChannelNames { get; set; }

		static Dictionary<int, string> GetChannelNames(SignalBrowserContext args)
		{
			try
			{
				var names = new Dictionary<int, string>();
				foreach (var i in SqlCommands.GetChannelNamesById(args.DeviceId))
				{
					// The first name for a key wins and empty names are skipped, so GetChannelName
					// falls back to its numbered label.
					if (!names.ContainsKey((int)i.Key) && !string.IsNullOrEmpty(i.Value))
					{
						names.Add((int)i.Key, i.Value);
					}
				}

				return names;
			}
			catch
			{
				return new Dictionary<int, string>();
			}
		}

		public async Task Init()
		{
			if (ChannelNames == null)
			{
				ChannelNames = await Task.Run(() => GetChannelNames(Context));
			}
		}

		public async Task LoadAsync()
		{
			try
			{
				IsBusy = true;
				await Init();

				Channels.Clear();
				var items = await Task.Run(() => DataSourceAdapter.Current.GetRawDataItem(Context.DeviceId, Context.Time));

				// Only the first DLinWave item of the record is parsed.
				var wvRaw = items.Where(b => b.Type == RawDataTypes.DLinWave).Select(b => b.Data).FirstOrDefault();

				if (wvRaw != null)
				{
					using (var stream = new MemoryStream(wvRaw))
					{
						// The header is read as a fixed-size struct, and the waveform blocks
						// follow it in channel order, then type order.
						var bytes = new byte[Marshal.SizeOf<TReflect_Ice>()];
						stream.Read(bytes, 0, bytes.Length);
						var header = bytes.Deserialize<TReflect_Ice>();

						for (int c = 0; c < header.Channel_param.Length; c++)
						{
							var channel = new DLinWaveformChannel { Channel = c, Source = header.Channel_param[c] };
							// Bit t of Mode_save_RFM says whether waveform type t was stored; a
							// value of 5 (binary 101) means types 0 and 2. Only set bits read from
							// the stream, so skipping one keeps later blocks aligned.
							var mode = new BitArray(BitConverter.GetBytes(header.Channel_param[c].Mode_save_RFM));

							for (int t = 0; t < header.Channel_param[c].Reflect_param.Length; t++)
							{
								if (mode[t])
								{
									try
									{
										var wf = new DLinWaveform()
										{
											Type = (DLinWaveformType)t,
											Source = header.Channel_param[c].Reflect_param[t]
										};
										wf.IsChecked = wf.Type == DLinWaveformType.Current;
										// Each sample is 4 bytes, so SizeRFM 1000 reads 4000
										// bytes, which BlockCopy turns into 1000 floats.
										bytes = new byte[header.Channel_param[c].Reflect_param[t].SizeRFM * 4];

										stream.Read(bytes, 0, bytes.Length);
										wf.Points = new float[header.Channel_param[c].Reflect_param[t].SizeRFM];
										Buffer.BlockCopy(bytes, 0, wf.Points, 0, bytes.Length);

										channel.Waveforms.Add(wf);

										for (int r = 0; r < header.Channel_param[c].Reflect_param[t].Image_param.Length; r++)
										{
											var i = header.Channel_param[c].Reflect_param[t].Image_param[r];
											if (i.image_len > 0)
											{
												// Only regions with a positive length are kept; Id
												// is the region's index, and only index 0 starts
												// checked.
												wf.Reflect.Add(new DLinReflect { Source = i, Id = r, IsChecked = r == 0 });
											}
										}
									}
									catch 
									{ }
								}
							}

							if (channel.Waveforms.Count > 0)
							{
								Channels.Add(channel);

								// The channel-level reflect list holds each distinct region Id
								// across its waveforms in ascending order, and DiLinChannel uses
								// it to decide which bands to draw.
								var ids = from w in channel.Waveforms from i in w.Reflect select i.Id;
								foreach (var id in ids.Distinct().OrderBy(w => w))
								{
									channel.Reflect.Add(new DLinReflect { Id = id });
								}

								if (channel.Reflect.Count > 0)
								{
									channel.Reflect[0].IsChecked = true;
								}
							}
						}
					}
				}

				// SelectedChannel survives the reload, so after a time shift the same channel
				// number is selected again if it still exists.
				CreateControls();
				if (SelectedChannel != null)
				{
					var first = ChannelControls.FirstOrDefault(c => c.Channel.Channel == SelectedChannel.Value);
					if (first != null)
					{
						first.IsSelected = true;
						SelectChannel(first.Channel, first.IsSelected);
					}
				}
			}
			finally
			{
				IsBusy = false;
			}
		}

		public int? SelectedChannel { get; set; }
		public void SelectChannel(DLinWaveformChannel channel, bool isSelected)
		{
			// Stores the channel number, or null when deselecting; LoadAsync reads it to restore
			// the selection.
			SelectedChannel = isSelected ? channel.Channel : null;
			if (SelectedChannel == null)
			{
				ResetRowDefinitions(out _, out _, out _);
				foreach (var i in ChannelControls)
				{
					i.Visibility = Visibility.Visible;
				}
			}
			else
			{
				// With no definitions, every tile's row and column fall back to the single cell,
				// so the one visible tile fills the grid.
				Container.RowDefinitions.Clear();
				Container.ColumnDefinitions.Clear();
				foreach (var i in ChannelControls)
				{
					if (i.Channel != null && i.Channel.Channel == channel.Channel)
					{
						i.Visibility = Visibility.Visible;
					}
					else
					{
						i.Visibility = Visibility.Collapsed;
					}
				}
			}
		}


		private void CreateControls()
		{
			// Each build uses a new Grid, and the Container setter raises change notification so
			// the bound view picks it up.
			Container = new Grid();
			Container.Children.Clear();
			ChannelControls.Clear();

			ResetRowDefinitions(out var ordered, out var rows, out var columns);

			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					if (ordered.Count > 0)
					{
						var channel = ordered[0];
						var view = new DiLinChannel()
						{
							Text = GetChannelName(channel.Channel)
						};
						Grid.SetRow(view, row);
						Grid.SetColumn(view, column);
						Container.Children.Add(view);
						view.Channel = channel;
						// Tiles fill the grid in channel-number order, left to right and then top
						// to bottom; surplus cells stay empty.
						ordered.RemoveAt(0);
						ChannelControls.Add(view);
					}
				}
			}
		}

		private void ResetRowDefinitions(out List<DLinWaveformChannel> ordered, out int rows, out int columns)
		{
			Container.RowDefinitions.Clear();
			Container.ColumnDefinitions.Clear();

			ordered = Channels.OrderBy(m => m.Channel).ToList();
			// Five channels give rows = 2 and columns = 5/2 + 5%2 = 3; since 2·3 − 3 = 3 is under
			// 5, the result is a 2×3 grid.
			rows = Math.Max(1, (int)Math.Sqrt(ordered.Count));
			columns = Math.Max((ordered.Count / rows) + (ordered.Count % rows), 1);
			if ((rows * columns) - columns >= ordered.Count)
			{
				rows = Math.Max(rows - 1, 1);
			}

			// A single row or column gets no definitions, because a Grid without them already has
			// one.
			if (rows > 1)
			{
				for (int r = 0; r < rows; r++)
				{
					Container.RowDefinitions.Add(new RowDefinition());
				}
			}

			if (columns > 1)
			{
				for (int c = 0; c < columns; c++)
				{
					Container.ColumnDefinitions.Add(new ColumnDefinition());
				}
			}
		}

		string GetChannelName(int channel)
		{
			if(ChannelNames != null && ChannelNames.TryGetValue(channel, out var name))
			{
				return name;
			}
			// The fallback label is 1-based, so channel 0 is shown as number 1.
			return $"{Properties.Resources.Channel} {channel + 1}";
		}

		private Grid _container;
		public Grid Container
		{
			get
			{
				return _container;
			}
			set
			{
				_container = value;
				OnPropertyChanged("Container");
			}
		}
	}
}
