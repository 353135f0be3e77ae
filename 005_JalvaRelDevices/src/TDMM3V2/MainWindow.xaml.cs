/*
 * Configuration dialog for TDMM3V2 devices. It unmarshals a byte image into stSetup and makes it
 * the window DataContext, so every menu page edits it. ContentVisible.All enables serial fields,
 * makes initial parameters editable and adds two extra pages. Load and Set defaults build a new
 * stSetup but carry over calibration, device number and serial settings from the current one, then
 * rebind. Serialize and Deserialize copy the struct to and from raw bytes through Marshal, and
 * Deserialize swallows marshaling errors and returns default(T).
 */
using JalvaRel.Data.TDMM3V2;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Devices.TDMM3V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
	{
		stSetup setup;

		public MainWindow(byte[] bytes, ContentVisible contentVisible)
		{
			InitializeComponent();

            if (Width > SystemParameters.PrimaryScreenWidth)
                Width = SystemParameters.PrimaryScreenWidth;
            if (Height > SystemParameters.PrimaryScreenHeight)
                Height = SystemParameters.PrimaryScreenHeight;

            // The constructor does no length check, unlike load_Click. If marshaling throws,
            // Deserialize returns default(stSetup).
            Setup = Deserialize<stSetup>(bytes);
			DataContext = Setup;

			// Index drives the "1)" style numbering shown by MenuElement. Indexes 7 and 8 are
			// added only in All mode, so numbering stays contiguous either way.
			var menuElements = new List<MenuElement>()
			{
				new MenuElement()
				{
					Name = Properties.Resources.CommonSetupStr,
					Control = new CommonSettings()
					{
						SerialEnabled = contentVisible == ContentVisible.All
                    },
					Index = 0
                },
				new MenuElement()
                {
					Name = Properties.Resources.CommonSetupStrM,
					Control = new CommonSettingsM()
					{
						SerialEnabled = contentVisible == ContentVisible.All
                    },
					Index = 1
                },
				new MenuElement()
				{
					Name = Properties.Resources.ConnSetupStr,
					Control = new ConnectionSettings(),
					Index = 2
				},
				new MenuElement()
				{
					Name = Properties.Resources.ThresholdsAndTimes,
					Control = new Thresholds(),
					Index = 3
				},
				new MenuElement()
                {
                    Name = Properties.Resources.InputsStr,
					Control = new Bushings(),
					Index = 4
                },
				new MenuElement()
                {
                    Name = Properties.Resources.LoadCurrentsStr,
					Control = new LoadCurrent(),
					Index = 5
                },
				new MenuElement()
                {
                    Name = Properties.Resources.InitialParameters,
					Control = new InitialParameters()
					{
						IsReadOnly = contentVisible != ContentVisible.All
					},
					Index = 6
                }
            };
            if (contentVisible == ContentVisible.All)
            {
				menuElements.Add(new MenuElement()
                {
					Name = Properties.Resources.Resistors,
					Control = new Resistors(),
					Index = 7
				});
				menuElements.Add(new MenuElement()
                {
					Name = Properties.Resources.FactorTab,
					Control = new CalibrationFactors(),
					Index = 8
                });
            }

			elementList.ItemsSource = menuElements;
			// The first page is selected so the window opens with content shown.
			elementList.SelectedIndex = 0;
		}

		internal stSetup Setup { get => setup; set => setup = value; }

		internal static byte[] Serialize<T>(T str)
		{
			// The struct is marshaled into a temporary unmanaged block of Marshal.SizeOf bytes and
			// copied out. The finally block frees that block even if marshaling throws.
			int size = Marshal.SizeOf(str);
			byte[] arr = new byte[size];
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(str, ptr, true);
				Marshal.Copy(ptr, arr, 0, size);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return arr;
		}

		private static T Deserialize<T>(byte[] data)
		{
			// Pinning keeps the array from moving while PtrToStructure reads it. The handle is
			// freed in finally on every path.
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				return (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
			}
			catch (Exception) { }
			finally
			{
				if (gch.IsAllocated)
					gch.Free();
			}
			return default(T);
		}

		private void ok_Click(object sender, RoutedEventArgs e)
		{
			// OK closes with true without any validation. Both buttons close the modal window by
			// setting DialogResult.
			DialogResult = true;
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void load_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var openFileDialog = new OpenFileDialog()
				{
					DefaultExt = ".cfg",
					Filter = "Config (.cfg)|*.cfg"
				};
				if (openFileDialog.ShowDialog() == true)
				{
					var data = File.ReadAllBytes(openFileDialog.FileName);
					// Only a file of exactly the marshaled stSetup size is accepted. Any other
					// length shows the WrongFileSize message through the catch below.
					if (data.Length != Marshal.SizeOf(typeof(stSetup)))
						throw new Exception(Properties.Resources.WrongFileSize);

					var newSetup = Deserialize<stSetup>(data);
					// saving device settings
					newSetup.CalibrationInfo = Setup.CalibrationInfo;
					newSetup.SetupInfo.DeviceNumber = Setup.SetupInfo.DeviceNumber;
					newSetup.SetupInfo.DeviceNumber_Addr = Setup.SetupInfo.DeviceNumber_Addr;
					newSetup.SetupInfo.BaudRate = Setup.SetupInfo.BaudRate;
					newSetup.SetupInfo.PortParity = Setup.SetupInfo.PortParity;
					Setup = newSetup;

					// Clearing and then reassigning DataContext makes every bound page re-read
					// from the new Setup.
					DataContext = null;
					DataContext = Setup;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void save_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var saveFileDialog = new SaveFileDialog()
				{
					DefaultExt = ".cfg",
					Filter = "Config (.cfg)|*.cfg"
				};
				if (saveFileDialog.ShowDialog() == true)
				{
					// The whole Setup is written, including calibration. Its length equals what
					// load_Click accepts.
					var data = Serialize(Setup);
					File.WriteAllBytes(saveFileDialog.FileName, data);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Builds a T by unmarshaling a zero-filled buffer of T's marshaled size.
		/// </summary>
		public static T SetZero<T>()
		{
			var size = Marshal.SizeOf(typeof(T));
			return Deserialize<T>(new byte[size]);
		}

        private void setDefaults_Click(object sender, RoutedEventArgs e)
        {
			try
			{
				// Only Cancel aborts. Any other answer goes on to overwrite the setup.
				if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
				{
					return;
                }
				Assembly assembly = Assembly.GetExecutingAssembly();
				// The first embedded resource whose name contains "default.cfg" is used. If none
				// exists, the method returns silently and Setup is unchanged.
				string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Contains("default.cfg"));
				if (string.IsNullOrEmpty(resourceName))
				{
					return;
				}
				using (Stream stream = assembly.GetManifestResourceStream(resourceName))
				{
					using (MemoryStream ms = new MemoryStream())
					{
						stream.CopyTo(ms);

						// Unlike load_Click, the resource length is not compared with the struct
						// size here.
						var newSetup = Deserialize<stSetup>(ms.ToArray());
						// saving device settings
						newSetup.CalibrationInfo = Setup.CalibrationInfo;
						newSetup.SetupInfo.DeviceNumber = Setup.SetupInfo.DeviceNumber;
						newSetup.SetupInfo.DeviceNumber_Addr = Setup.SetupInfo.DeviceNumber_Addr;
						newSetup.SetupInfo.BaudRate = Setup.SetupInfo.BaudRate;
						newSetup.SetupInfo.PortParity = Setup.SetupInfo.PortParity;
						// Set defaults also keeps both resistor tables, which load_Click takes
						// from the file.
						newSetup.HV_ResistorsInfo = Setup.HV_ResistorsInfo;
						newSetup.LV_ResistorsInfo = Setup.LV_ResistorsInfo;

                        //setting measurement zero
                        for (int i = 0; i < newSetup.MeasurementInfo.BaseMeasure.Length; i++)
						{
							// Each array is walked to its own length, and every element is
							// replaced with a zero-filled value from SetZero.
							newSetup.MeasurementInfo.BaseMeasure[i] = SetZero<stBaseMeasure>();
						}
						for (int i = 0; i < newSetup.MeasurementInfo.BaseUnbalance.Length; i++)
						{
							newSetup.MeasurementInfo.BaseUnbalance[i] = SetZero<stBaseUnbalance>();
						}
						Setup = newSetup;
						DataContext = null;
						DataContext = Setup;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
    }
}
