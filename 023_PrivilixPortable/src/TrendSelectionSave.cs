/*
 * Saves trend channel selections for each device folder in an XML file inside that folder, through
 * a single shared instance. Each saved entry is identified by its device type together with the
 * sorted list of all value ids, and for each channel it records which ids are enabled. GetByDevice
 * finds or creates an entry in memory. SetSelected updates an existing entry from the tree and
 * writes the whole collection on a background task. Both calls first reload the collection from
 * disk whenever the folder's file path differs from the one loaded last.
 */
using Privilix.Portable.DataModel;
using netExtensionLib.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Privilix.Portable
{
	public class TtendSelectionSaveCollection
	{
		private static readonly TtendSelectionSaveCollection factory = new TtendSelectionSaveCollection();
		private const string FILENAME = "trendselectioninfo.xml";

		public static TtendSelectionSaveCollection Factory
		{
			get
			{
				return factory;
			}
		}

		private List<TtendSelectionSave> _items = new List<TtendSelectionSave>();
		public List<TtendSelectionSave> Items
		{
			get
			{
				return _items;
			}
			set
			{
				_items = value;
			}
		}

		/// <summary>
		/// Stays empty until CheckPath succeeds. SaveAsync writes nothing while it is empty.
		/// </summary>
		string _currentPath = string.Empty;

		/// <summary>
		/// A missing file or a failed read gives an empty collection rather than an error.
		/// </summary>
		private static TtendSelectionSaveCollection Load(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					return path.FileDeserializeAs<TtendSelectionSaveCollection>();
				}
				return new TtendSelectionSaveCollection();
			}
			catch
			{
				return new TtendSelectionSaveCollection();
			}
		}
		private void CheckPath(DeviceFolder folder)
		{
			// Locks on the folder object, the same lock SaveAsync holds while writing. A reload
			// therefore never reads a half-written file from this class.
			lock (folder)
			{
				try
				{
					var currentPath = Path.Combine(folder.GetFullPath(), FILENAME);
					// For the same path, the in-memory items are kept, including entries
					// GetByDevice added but has not saved yet.
					if (Equals(currentPath, _currentPath))
					{
						return;
					}
					_currentPath = currentPath;
					var loaded = Load(_currentPath);
					// The contents are replaced but the list instance stays the same, so
					// references already handed out to the list remain valid.
					_items.Clear();
					_items.AddRange(loaded.Items);
				}
				catch
				{ }
			}
		}

		public void SetSelected(string deviceType, IEnumerable<ChannelGroup> groups, DeviceFolder folder)
		{
			try
			{
				if (folder == null)
				{
					return;
				}
				CheckPath(folder);
				// When nothing is enabled, the method returns before updating or saving anything.
				if (!groups.SelectMany(g => g.Groups).Any(g => g.IsEnabled))
				{
					return;
				}
				// Ids are made distinct and sorted before matching. For example, ids {5, 3, 5}
				// become [3, 5], which matches an entry whose AllItems is [3, 5].
				var all = groups.SelectMany(g => g.Groups).Select(g => g.Id).Distinct();
				if (!all.Any())
				{
					return;
				}
				var item = _items.FirstOrDefault(i => i.DeviceType == deviceType && i.AllItems.OrderBy(j => j).SequenceEqual(all.OrderBy(j => j)));
				// Without an entry created earlier by GetByDevice, nothing is updated or saved.
				if (item == null)
				{
					return;
				}
				// ChannelGroups that share a channel number are merged. Each channel's list is
				// replaced with the ids of its enabled value groups.
				foreach (var channelGroup in groups.GroupBy(g => g.Channel))
				{
					var cs = item.ChannelSelection.FirstOrDefault(c => c.Channel == channelGroup.Key);
					if (cs == null)
					{
						cs = new TrendSelectionChannel() { Channel = channelGroup.Key };
						item.ChannelSelection.Add(cs);
					}
					cs.Items.Clear();
					cs.Items.AddRange(channelGroup.SelectMany(i => i.Groups).Where(i => i.IsEnabled).Select(i => i.Id));
				}
				Task.Factory.StartNew(SaveAsync, folder);
			}
			catch
			{ }
		}

		private void SaveAsync(object state)
		{
			try
			{
				var folder = state as DeviceFolder;
				if (folder == null || string.IsNullOrEmpty(_currentPath))
				{
					return;
				}
				lock (folder)
				{
					// Serialises the whole collection, covering every device type stored for this
					// folder.
					this.FileSerializeAs<TtendSelectionSaveCollection>(_currentPath);
				}
			}
			catch
			{ }
		}

		public TtendSelectionSave GetByDevice(string deviceType, IEnumerable<uint> all, DeviceFolder folder)
		{
			try
			{
				if (folder == null)
				{
					return null;
				}
				CheckPath(folder);
				if (!all.Any())
				{
					return null;
				}
				// Order is ignored when matching, because both sides are sorted.
				var res = _items.FirstOrDefault(i => i.DeviceType == deviceType && i.AllItems.OrderBy(j => j).SequenceEqual(all.OrderBy(j => j)));
				if (res == null)
				{
					// A new entry is added only in memory. It reaches disk the next time
					// SetSelected saves.
					res = new TtendSelectionSave() { DeviceType = deviceType };
					res.AllItems.AddRange(all.OrderBy(i => i));
					_items.Add(res);
				}
				return res;
			}
			catch
			{
				return null;
			}
		}
	}

	public class TtendSelectionSave
	{
		public string DeviceType { get; set; }
		private List<uint> _allItems = new List<uint>();
		public List<uint> AllItems
		{
			get
			{
				return _allItems;
			}
			set
			{
				_allItems = value;
			}
		}

		private List<TrendSelectionChannel> _channelSelection = new List<TrendSelectionChannel>();
		public List<TrendSelectionChannel> ChannelSelection
		{
			get
			{
				return _channelSelection;
			}
			set
			{
				_channelSelection = value;
			}
		}
	}

	public class TrendSelectionChannel
	{
		/// <summary>
		/// Holds short.MinValue until a real channel number is assigned.
		/// </summary>
		private short _channel = short.MinValue;
		public short Channel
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

		private List<uint> _items = new List<uint>();
		public List<uint> Items
		{
			get
			{
				return _items;
			}
			set
			{
				_items = value;
			}
		}
	}
}
