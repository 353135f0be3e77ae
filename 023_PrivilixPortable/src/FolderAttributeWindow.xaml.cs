/*
 * Lets the user view and edit a device folder's attributes: equipment type, one radio-style choice
 * per attribute group (at present only the folder-type group) and a list of channel names. The
 * constructor builds the groups, preselects a folder type from GetAttributeUp("FOLDERTYPE"),
 * applies the folder's own stored attributes over that, and deserializes the channel names. Done
 * writes the selections back into the folder's attribute collection and saves it. Rollback applies
 * _current to the attributes and saves only when they differ. Closing a new-folder window without
 * Done still runs the save path.
 */
using JalvaRel.CommonControlos;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JalvaRel.Data;
using netExtensionLib.Xml;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for FolderAttributeWindow.xaml
	/// </summary>
	public partial class FolderAttributeWindow : Window
	{
		/// <summary>
		/// Folder whose attributes are edited in place and saved by Done or Rollback.
		/// </summary>
		private readonly DeviceFolder _folder;
		/// <summary>
		/// When true the cancel button is hidden and Window_Closed saves on any close that did not
		/// set DialogResult to true.
		/// </summary>
		private readonly bool _newFolder;
		private readonly Dictionary<String, String> _current = new Dictionary<String, String>();
		private readonly ObservableCollection<AttrGroup> _groups = new ObservableCollection<AttrGroup>();
		private readonly ChannelNameCollection _channelNames;
		/// <summary>
		/// Equipment type shown at open; Done writes EQType only when the selection differs from
		/// it.
		/// </summary>
		private readonly GeneralEquipmentType _originalEquipment;

		public FolderAttributeWindow(DeviceFolder folder, bool newFolder)
		{
			_newFolder = newFolder;
			_folder = folder;
			InitializeComponent();

			eqtCombo.ItemsSource = Enum.GetValues(typeof(GeneralEquipmentType));
			_originalEquipment = folder.GetEquipmentType();
			eqtCombo.SelectedItem = _originalEquipment;

			if (_newFolder)
			{
				cancel.Visibility = Visibility.Collapsed;
			}

			// Options are added in the order 1, 2, 5, 3, 4, 0, which is the order the tree shows
			// them and the order the checks below disable them.
			var key = new AttrGroup { Key = "FOLDERTYPE", Name = Privilix.Portable.Properties.Resources.Object };
			key.Children.Add(new Attr(key, "1"));
			key.Children.Add(new Attr(key, "2"));
			key.Children.Add(new Attr(key, "5"));
			key.Children.Add(new Attr(key, "3"));
			key.Children.Add(new Attr(key, "4"));
			key.Children.Add(new Attr(key, "0"));
			_groups.Add(key);

			var folderType = folder.GetAttributeUp("FOLDERTYPE");
			// Each value disables its own option and those added before it, then checks the next
			// one. For example "2" disables 1 and 2 and checks 5. Values "3" and "4" give the same
			// result, checking 4. Option 0 is never disabled.
			if (!String.IsNullOrEmpty(folderType))
			{
				if (folderType == "1")
				{
					key["1"].IsEnabled = false;
					key["2"].IsChecked = true;
				}
				else if (folderType == "2")
				{
					key["1"].IsEnabled = key["2"].IsEnabled = false;
					key["5"].IsChecked = true;
				}
				else if (folderType == "5")
				{
					key["1"].IsEnabled = key["2"].IsEnabled = key["5"].IsEnabled = false;
					key["3"].IsChecked = true;
				}
				else if (folderType == "3")
				{
					key["1"].IsEnabled = key["2"].IsEnabled = key["5"].IsEnabled = key["3"].IsEnabled = false;
					key["4"].IsChecked = true;
				}
				else if (folderType == "4")
				{
					key["1"].IsEnabled = key["2"].IsEnabled = key["5"].IsEnabled = key["3"].IsEnabled = false;
					key["4"].IsChecked = true;
				}
			}

			// Runs after the preselection, so a folder type stored on the folder itself replaces
			// the preselected one. Keys with no matching group, and values with no matching
			// option, are ignored.
			if (folder.Attributes != null)
				foreach (var av in folder.Attributes.Items)
				{
					var g = _groups.FirstOrDefault(i => i.Key == av.Key);
					if (g != null)
					{
						var ag = g.Children.FirstOrDefault(c => c.Value == av.Value);
						if (ag != null)
						{
							ag.IsChecked = true;
						}
					}
				}
			tree.ItemsSource = _groups;

			var chName = folder.GetAttributeUp("CHANNELNAME");
			if (!String.IsNullOrEmpty(chName))
			{
				// Falls back to an empty collection when the attribute is missing or deserializes
				// to null.
				_channelNames = chName.StringDeserializeAs<ChannelNameCollection>();
			}
			if (_channelNames == null)
			{
				_channelNames = new ChannelNameCollection();
			}
			channelNameGrid.DataContext = _channelNames;
		}

		private void done_Click(object sender, RoutedEventArgs e)
		{
			Done();
		}

		/// <summary>
		/// With close false, Done saves without setting DialogResult; Window_Closed uses this. Any
		/// exception is shown in a message box and the window stays open.
		/// </summary>
		private void Done(bool close = true)
		{
			try
			{
				// Creates the collection first so that Set, Remove and the emptiness check below
				// can run on a folder that had none.
				if (_folder.Attributes == null)
				{
					_folder.Attributes = new FolderAttributeCollection
					{
						Owner = _folder
					};
				}

				var eqt = eqtCombo.SelectedItem;
				if (eqt is GeneralEquipmentType)
				{
					var et = (GeneralEquipmentType) eqt;
					if (et != _originalEquipment)
					{
						_folder.Attributes.Set("EQType", ((Int32) et).ToString());
					}
				}

				foreach (var i in _groups)
				{
					// Only one child per group can be checked because the IsChecked setter
					// unchecks its siblings. A group with nothing checked has its key removed.
					var chk = i.Children.FirstOrDefault(c => c.IsChecked);
					if (chk == null)
					{
						_folder.Attributes.Remove(i.Key);
					}
					else
					{
						_folder.AddAttribute(i.Key, chk.Value);
					}
				}

				// The CHANNELNAME attribute is written only when at least one channel exists.
				if (_channelNames.Items.Count > 0)
				{
					_folder.AddAttribute("CHANNELNAME", _channelNames.StringSerializeAs());
				}

				// A collection left with no items is replaced by null before SaveAttributes is
				// called.
				if (!_folder.Attributes.Items.Any())
				{
					_folder.Attributes = null;
				}
				_folder.SaveAttributes();

				if(close)
				{
					DialogResult = true;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			Rollback();
		}

		private void Rollback()
		{
			try
			{
				if (_folder.Attributes != null && !_folder.Attributes.IsEquals(_current))
				{
					_folder.Attributes.SetRange(_current);
					_folder.SaveAttributes();
				}
				DialogResult = false;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Rollback();
			}
			else if (e.Key == Key.Return)
			{
				Done();
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// A new folder closed any way other than a successful Done, such as the window's close
			// button, is still saved. Done is called with close false so DialogResult is not set.
			if (_newFolder && DialogResult != true)
			{
				Done(false);
			}
		}

		private void addChannel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The new index is one more than the highest existing index, or 0 for an empty
				// list. For example, indices 0, 1 and 4 give 5, so gaps are not reused.
				uint idx = 0;
				var ch = new ChannelName();
				if (_channelNames.Items.Count > 0)
				{
					idx = _channelNames.Items.Max(c => c.Index) + 1;
				}
				ch.Index = idx;
				ch.Name = String.Format("{0} {1}", Privilix.Portable.Properties.Resources.Channel, ch.Num);
				_channelNames.Items.Add(ch);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}

	/// <summary>
	/// One attribute key shown as a tree node whose children are its possible values. The indexer
	/// returns the first child with the given value, or null.
	/// </summary>
	class AttrGroup : INotifyPropertyChanged
	{
		private readonly ObservableCollection<Attr> _children = new ObservableCollection<Attr>();
		private String _key;
		private String _name;

		public String Key
		{
			get { return _key; }
			set
			{
				_key = value;
				OnPropertyChanged("Key");
			}
		}

		public String Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged("Name");
			}
		}

		public Attr this[String value]
		{
			get { return _children.FirstOrDefault(c => c.Value == value); }
		}

		public ObservableCollection<Attr> Children
		{
			get { return _children; }
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}

	/// <summary>
	/// One possible value of an AttrGroup. Name and Image show FOLDERTYPE codes as resource text
	/// and pictures, and IsChecked behaves like a radio button within the parent group.
	/// </summary>
	class Attr : INotifyPropertyChanged
	{
		private String _value;
		private Boolean _isChecked;
		private Boolean _isEnabled = true;

		public Attr(AttrGroup parent, String value)
		{
			Parent = parent;
			_value = value;
		}

		public AttrGroup Parent { get; private set; }

		public String Value
		{
			get { return _value; }
			set
			{
				_value = value;
				OnPropertyChanged("Value");
			}
		}

		public String Name
		{
			get
			{
				if (Parent.Key == "FOLDERTYPE")
				{
					switch (_value)
					{
						case "0":
							return Resources.RegularFolder;
						case "1":
							return Resources.Subdivision;
						case "2":
							return Resources.Workshop;
						case "5":
							return Resources.EquipmentGroup;
						case "3":
							return Resources.Aggregate;
						case "4":
							return Resources.Point;
					}
				}
				// Codes outside 0 to 5, and all values of other groups, are shown as the raw
				// value.
				return Value;
			}
		}

		public String Image
		{
			get
			{
				if (Parent.Key == "FOLDERTYPE")
				{
					return GetFolderImage(_value);
				}
				return Value;
			}
		}

		/// <summary>
		/// Returns a relative image path for a folder-type code, or null for any unknown code.
		/// </summary>
		public static String GetFolderImage(string key)
		{
			switch (key)
			{
				case "0":
					return "Images/folder.png";
				case "1":
					return "Images/company.png";
				case "2":
					return "Images/subdivision_x32.png";
				case "5":
					return "Images/shop.png";
				case "3":
					return "Images/g_gears.png";
				case "4":
					return "Images/point.png";
			}
			return null;
		}

		public Boolean IsEnabled
		{
			get { return _isEnabled; }
			set
			{
				_isEnabled = value;
				OnPropertyChanged("IsEnabled");
			}
		}

		public Boolean IsChecked
		{
			get { return _isChecked; }
			set
			{
				_isChecked = value;
				OnPropertyChanged("IsChecked");
				// Only setting true cascades: each sibling is set to false, and those calls do not
				// cascade again. The change is reported for this item before the siblings are
				// cleared.
				if (value)
				{
					foreach (var child in Parent.Children.Where(c => c != this))
					{
						child.IsChecked = false;
					}
				}
			}
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
