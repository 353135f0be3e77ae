/*
 * Acts as the root of one device's data tree. ActualDirectory, under the application's configured
 * working directory, holds connection.xml and one subdirectory per DeviceFolder. CreateChildren
 * rebuilds Children from disk after loading the saved connection settings. Most other members are
 * binding state that raises PropertyChanged; XmlIgnore marks the ones left out when the device is
 * XML-serialized. Dispatcher must be assigned before SyncAddFolder or AppendMessage is called, and
 * measurements use it to send their notifications.
 */
using Privilix.Portable.Battery;
using Privilix.Portable.Properties;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using JalvaRel.IO;

namespace Privilix.Portable.DataModel
{
	public sealed class PortableDevice : INotifyPropertyChanged, IDeviceConnection, IDeviceType
	{
		/// <summary>
		/// File name inside ActualDirectory where the selected connection is serialized and read
		/// back.
		/// </summary>
		public const string CONNECTIONFILENAME = "connection.xml";
		/// <summary>
		/// Relative part combined with Settings.Default.WorkingDirectory in ActualDirectory.
		/// </summary>
		private string _workingDirectory;
		private bool _isUserAllowed = true;
		private DateTime _lastTimeCheck = new DateTime(2000, 1, 1);
		private DateTime _lastRouteTimeCheck = new DateTime(2000, 1, 1);
		private UIElement _popupTarget;
		private bool _hasPendingMeasures;
		private bool _usbConnectionOnly;
		private bool _canChangeProtocol = true;
		private bool _forceBatteryCheck;
		/// <summary>
		/// Starts as "no battery support"; the ComplexInfo setter calls IsEqual on the current
		/// value, so this field has to stay non-null.
		/// </summary>
		private DeviceComplexInfo _batteryInfo = new DeviceComplexInfo { IsSupportingBaterry = false };
		private bool _isConnected;
		private bool _isExpanded;
		private bool _isSelected;
		private string _image;
		private string _type;
		private string _name;
		private string _description;
		/// <summary>
		/// Default settings, replaced by LoadConnection when connection.xml exists.
		/// </summary>
		private ConnectionSettings _selectedConnection = new ConnectionSettings();
		private readonly ObservableCollection<DeviceFolder> _children = new ObservableCollection<DeviceFolder>();

		[XmlIgnore]
		public Dispatcher Dispatcher
		{
			get;
			set;
		}

		public string WorkingDirectory
		{
			get
			{
				return _workingDirectory;
			}
			set
			{
				_workingDirectory = value;
			}
		}

		[XmlIgnore]
		public bool IsUserAllowed
		{
			get
			{
				return _isUserAllowed;
			}
			set
			{
				_isUserAllowed = value;
				OnPropertyChanged("IsUserAllowed");
			}
		}

		[XmlIgnore]
		public DateTime LastTimeCheck
		{
			get
			{
				return _lastTimeCheck;
			}
			set
			{
				_lastTimeCheck = value;
			}
		}

		[XmlIgnore]
		public DateTime LastRouteTimeCheck
		{
			get
			{
				return _lastRouteTimeCheck;
			}
			set
			{
				_lastRouteTimeCheck = value;
			}
		}

		[XmlIgnore]
		public UIElement PopupTarget
		{
			get
			{
				return _popupTarget;
			}
			set
			{
				_popupTarget = value;
				OnPropertyChanged("PopupTarget");
			}
		}

		[XmlIgnore]
		public Visibility IsVisible
		{
			// Always reports Visible; assigned values are discarded.
			get
			{
				return Visibility.Visible;
			}
			set
			{

			}
		}

		[XmlIgnore]
		public bool HasPendingMeasures
		{
			get
			{
				return _hasPendingMeasures;
			}
			set
			{
				_hasPendingMeasures = value;
			}
		}

		public bool CanChangeProtocol
		{
			get
			{
				return _canChangeProtocol;
			}
			set
			{
				_canChangeProtocol = value;
				OnPropertyChanged("CanChangeProtocol");
			}
		}

		[XmlIgnore]
		public DeviceComplexInfo ComplexInfo
		{
			get
			{
				return _batteryInfo;
			}
			set
			{
				// Equal info is ignored, so bindings are not notified again.
				if (_batteryInfo.IsEqual(value))
				{
					return;
				}

				_batteryInfo = value;
				OnPropertyChanged("ComplexInfo");
			}
		}

		public bool UsbConnectionOnly
		{
			get
			{
				return _usbConnectionOnly;
			}
			set
			{
				_usbConnectionOnly = value;
				OnPropertyChanged("UsbConnectionOnly");
			}
		}

		public bool ForceBatteryCheck
		{
			get
			{
				return _forceBatteryCheck;
			}
			set
			{
				_forceBatteryCheck = value;
				OnPropertyChanged("ForceBatteryCheck");
			}
		}

		[XmlIgnore]
		public bool IsConnected
		{
			get
			{
				return _isConnected;
			}
			set
			{
				_isConnected = value;
				OnPropertyChanged("IsConnected");
			}
		}
		[XmlIgnore]
		public string ActualDirectory
		{
			// For example, a working directory setting "base" and "dev1" give "base\dev1"; if
			// Path.Combine throws, such as on a null part, the result is an empty string.
			get
			{
				try
				{
					return Path.Combine(Settings.Default.WorkingDirectory, _workingDirectory);
				}
				catch
				{
					return string.Empty;
				}
			}
		}

		[XmlIgnore]
		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				if (_isExpanded == value)
				{
					return;
				}

				_isExpanded = value;
				OnPropertyChanged("IsExpanded");
			}
		}

		[XmlIgnore]
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		[XmlIgnore]
		public string ConnectionName
		{
			get
			{
				if (SelectedConnection == null)
				{
					return null;
				}

				return SelectedConnection.ToString();
			}
		}

		public void ResetConnectionName()
		{
			OnPropertyChanged("ConnectionName");
		}

		/// <summary>
		/// Writes the current connection to connection.xml in ActualDirectory and refreshes
		/// ConnectionName; serialization errors are not caught here.
		/// </summary>
		public void SaveConnectionSettings()
		{
			if (_selectedConnection == null)
			{
				return;
			}

			var fileName = Path.Combine(ActualDirectory, CONNECTIONFILENAME);
			_selectedConnection.FileSerializeAs(fileName);
			ResetConnectionName();
		}

		/// <summary>
		/// A missing file or a failed read keeps the current connection; a successful read goes
		/// through the SelectedConnection setter and raises its notifications.
		/// </summary>
		private void LoadConnection()
		{
			try
			{
				var fileName = Path.Combine(ActualDirectory, CONNECTIONFILENAME);

				if (File.Exists(fileName))
				{
					SelectedConnection = fileName.FileDeserializeAs<ConnectionSettings>();
				}

			}
			catch
			{

			}
		}

		public string Image
		{
			get
			{
				return _image;
			}
			set
			{
				_image = value;
				OnPropertyChanged("Image");
			}
		}

		public string Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
				OnPropertyChanged("Type");
			}
		}

		/// <summary>
		/// Flattens the folders each child reports through its own GetAllFolders; evaluation is
		/// deferred until the result is enumerated.
		/// </summary>
		public IEnumerable<DeviceFolder> GetAllFolders()
		{
			foreach (var f in this._children.SelectMany(c => c.GetAllFolders()))
			{
				yield return f;
			}
		}

		/// <summary>
		/// Returns the latest save time among the child folders, or a fixed early fallback date
		/// when there are no children.
		/// </summary>
		public DateTime GetMaxSaveTime()
		{
			var mts = Children.Select(c => c.GetMaxSaveTime());

			if (mts.Any())
			{
				return mts.Max(m => m);
			}

			return new DateTime(2001, 1, 1);
		}

		/// <summary>
		/// Invoke blocks the caller until the folder is added on the dispatcher thread, which keeps
		/// changes to the bound collection on that thread.
		/// </summary>
		public void SyncAddFolder(DeviceFolder folder)
		{
			Dispatcher.Invoke(new Action<DeviceFolder>(f =>
			{
				Children.Add(f);
			}), folder);
		}

		/// <summary>
		/// Clears the tree and loads the connection. Each immediate subdirectory then becomes a
		/// DeviceFolder named after it, which builds its own children with false. A missing
		/// directory is created and left empty. Children is changed directly, so this belongs on
		/// the thread that owns the collection.
		/// </summary>
		public void CreateChildren()
		{
			this.Children.Clear();
			LoadConnection();

			if (Directory.Exists(this.ActualDirectory))
			{
				this.IsExpanded = TreeExpandFactory.IsExpanded(this.ActualDirectory);

				foreach (string sd in Directory.EnumerateDirectories(this.ActualDirectory))
				{
					DirectoryInfo di = new DirectoryInfo(sd);

					var df = new DeviceFolder(this, null) { Name = di.Name };
					df.CreateChildren(false);

					this.Children.Add(df);
				}
			}
			else
			{
				Directory.CreateDirectory(this.ActualDirectory);
			}
		}

		/// <summary>
		/// Returns the directory that contains the entry assembly.
		/// </summary>
		public static string GetBaseDir()
		{
			FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
			return fi.Directory.FullName;
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
				OnPropertyChanged("Name");
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
				OnPropertyChanged("Description");
			}
		}

		public ConnectionSettings SelectedConnection
		{
			get
			{
				return _selectedConnection;
			}
			// Raises SelectedConnection and then ConnectionName, because ConnectionName is derived
			// from this value.
			set
			{
				_selectedConnection = value;
				OnPropertyChanged("SelectedConnection");
				ResetConnectionName();
			}
		}

		[XmlIgnore]
		public ObservableCollection<DeviceFolder> Children
		{
			get
			{
				return _children;
			}
		}

		private bool _isOpen;

		[XmlIgnore]
		public bool IsOpen
		{
			get
			{
				return _isOpen;
			}
			set
			{
				_isOpen = value;
				OnPropertyChanged("IsOpen");
			}
		}

		private string _message;

		[XmlIgnore]
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
				OnPropertyChanged("Message");
			}
		}

		[XmlIgnore]
		public DateTime LastSeriesTime { get; set; }

		/// <summary>
		/// Skips a text equal to the current message; otherwise it queues the update that sets
		/// Message and opens the popup. The check runs before the queued update, so the same text
		/// posted twice in quick succession passes both times.
		/// </summary>
		public void AppendMessage(string text)
		{
			if (_message == text)
			{
				return;
			}

			Dispatcher.BeginInvoke(new Action<string>(str =>
			{
				Message = str;
				IsOpen = true;
			}), text);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event DeviceErrorEventHandler Error;

		/// <summary>
		/// Wraps the exception in DeviceErrorEventArgs and raises Error when a handler is attached.
		/// </summary>
		private void OnError(Exception exc)
		{
			if (Error != null)
			{
				Error(this, new DeviceErrorEventArgs(exc));
			}
		}

		private void OnPropertyChanged(string propertyName)
		{
			System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;

			if (handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		public string DeviceType
		{
			get
			{
				return Type;
			}
		}

		[XmlIgnore]
		public ConnectionSettings ValdConnection
		{
			get
			{
				return SelectedConnection;
			}
		}

		[XmlIgnore]
		public DeviceTypeOwner DeviceTypeOwner
		{
			get
			{
				return DeviceTypeOwner.Device;
			}
		}

		[XmlIgnore]
		public string ExplorerPath
		{
			get
			{
				return ActualDirectory;
			}
		}
	}
}
