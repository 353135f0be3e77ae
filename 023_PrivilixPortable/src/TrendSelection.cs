/*
 * Builds a three-level selection tree for trend channels. A ChannelGroupGroup holds ChannelGroups,
 * and each ChannelGroup holds ValueGroups that carry their own enabled flag, colour and parameter
 * list. A ChannelGroup's check state is derived from its children, and setting it pushes the new
 * value down to every child. Only some setters raise PropertyChanged, so bound views refresh only
 * for those properties.
 */
using Privilix.Portable.DataModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;

namespace Privilix.Portable
{
	public class ValueGroup : INotifyPropertyChanged
	{
		private readonly List<NamedParameter> _values = new List<NamedParameter>();

		public ValueGroup(ChannelGroup parent)
		{
			Parent = parent;
		}

		public ChannelGroup Parent { get; private set; }
		public uint Id { get; set; }
		private NamedParameterUnit _units;
		public NamedParameterUnit Units
		{
			get
			{
				return _units;
			}
			set
			{
				_units = value;
			}
		}

		private string _channel = string.Empty;
		public string Channel
		{
			get
			{
				return _channel;
			}
			set
			{
				_channel = value;
			}
		}
		public Color Color { get; set; }
		/// <summary>
		/// Builds a new brush from the current Color on every read. Color raises no change
		/// notification, so a bound brush does not update by itself.
		/// </summary>
		public SolidColorBrush Brush
		{
			get
			{
				return new SolidColorBrush(Color);
			}
		}
		bool _isEnabled;
		public bool IsEnabled
		{
			get
			{
				return _isEnabled;
			}
			set
			{
				// Notifies on every assignment, even when the value is unchanged.
				_isEnabled = value;
				OnPropertyChanged("IsEnabled");
			}
		}
		/// <summary>
		/// Mirrors Name, but raises no notification of its own when Name changes.
		/// </summary>
		public string Title
		{
			get
			{
				return Name;
			}
		}
		string _name;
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
		public List<NamedParameter> Values
		{
			get
			{
				return _values;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// Copying the handler first avoids a null call if the last subscriber leaves between
			// the check and the call.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		public override string ToString()
		{
			return Title;
		}
	}

	public class ChannelGroup : INotifyPropertyChanged
	{
		public ChannelGroupGroup Parent { get; set; }
		public short Channel { get; set; }
		public string GroupName { get; set; }
		private readonly List<ValueGroup> _groups = new List<ValueGroup>();
		public List<ValueGroup> Groups
		{
			get
			{
				return _groups;
			}
		}
		public string Name
		{
			get
			{
				return GroupName;
			}
		}
		/// <summary>
		/// Starts expanded. Unlike ChannelGroupGroup, it raises no notification when it changes.
		/// </summary>
		private bool _isExpanded = true;
		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				_isExpanded = value;
			}
		}
		/// <summary>
		/// True only when every child is enabled, and also true for an empty group. With three
		/// children of which two are enabled, IsChecked is false: setting it to true enables all
		/// three, but setting it to false returns at once and changes nothing. Changes made
		/// directly to a child do not raise IsChecked.
		/// </summary>
		public bool IsChecked
		{
			get
			{
				return _groups.All(g => g.IsEnabled);
			}
			set
			{
				if (IsChecked == value)
				{
					return;
				}
				foreach (var item in _groups)
				{
					item.IsEnabled = value;
				}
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

	public class ChannelGroupGroup : INotifyPropertyChanged
	{
		private readonly List<ChannelGroup> _groups = new List<ChannelGroup>();
		private bool _isExpanded = false;

		public List<ChannelGroup> Groups
		{
			get
			{
				return _groups;
			}
		}
		public string Name { get; set; }
		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				_isExpanded = value;
				OnPropertyChanged("IsExpanded");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
