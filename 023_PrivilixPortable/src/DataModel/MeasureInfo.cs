/*
 * Models one measurement in a device folder tree, identified by Time, whose tick count names its
 * sibling files (.ms, .msrt, .msot, .txt) in the parent folder's directory. Properties read by UI
 * bindings start background tasks to load extra data: the highlight colour, the header-derived
 * type, the description text and the tag channels. Those tasks send their PropertyChanged
 * notifications through the parent device's Dispatcher. Header loading checks FileCacheManager
 * first and otherwise scans the measurement XML. _ioLock keeps LoadHeader's and LoadMsTags' reads
 * of that file from running at the same time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.IO;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.Properties;
using TR60.Core;
using netExtensionLib.Xml;
namespace Privilix.Portable.DataModel
{
	public class MeasureInfo : IComparable, System.ComponentModel.INotifyPropertyChanged, IDeviceType, IDataSet
	{
		/// <summary>
		/// Runtime picks .msrt over .ms in FileName, and makes header loading and tag loading skip
		/// the file.
		/// </summary>
		private MeasureAttribute _attribute;
		/// <summary>
		/// Null means not looked up yet; GetHighlight stores Black when no highlight matches, so a
		/// null value only lasts until the first lookup ends.
		/// </summary>
		private Color? _highlight;
		/// <summary>
		/// Starts Collapsed, so the first switch to Visible is what triggers the lazy type and
		/// comment loading.
		/// </summary>
		private Visibility _isVisible = Visibility.Collapsed;
		private MeasureHeaderParameters _headerParameters;
		private readonly object _ioLock = new object();
		private string _description;
		private bool _isExpanded;
		private bool _isSelected;
		private bool _isAdded;
		private TagCgannel[] _tagCannels;
		/// <summary>
		/// Creation time, refreshed whenever non-null header parameters are assigned.
		/// </summary>
		private DateTime _cached = DateTime.Now;

		/// <summary>
		/// Parent and Time must be assigned before CheckIsTest runs, because it builds the .msot
		/// path from both; a runtime instance without that file stays Rec.
		/// </summary>
		public MeasureInfo(DeviceFolder parent, DateTime time, bool isRuntime)
			: base()
		{
			if (isRuntime)
			{
				_attribute = MeasureAttribute.Runtime;
				_type = MeasureType.Rec;
			}

			Parent = parent;
			Time = time;
			MeasureType test;

			if (CheckIsTest(out test))
			{
				_type = test;
			}

		}

		/// <summary>
		/// A stored measurement (not a recording).
		/// </summary>
		public MeasureInfo(DeviceFolder parent, DateTime time)
			: this(parent, time, false)
		{
		}

		/// <summary>
		/// Only a runtime measurement with a parent and an existing .msot sibling counts as Test;
		/// in every other case type is left as Default and the result is false.
		/// </summary>
		private bool CheckIsTest(out MeasureType type)
		{
			type = MeasureType.Default;
			string path;

			if (Attribute == MeasureAttribute.Runtime && Parent != null
				&& HasOnlineTestInfo(out path))
			{
				type = MeasureType.Test;
				return true;
			}

			return false;
		}

		/// <summary>
		/// None means the type is not known yet; IsVisible uses this to start TryGetType.
		/// </summary>
		private MeasureType _type = MeasureType.None;

		public bool IsRecOrTest()
		{
			return Type == MeasureType.Rec || Type == MeasureType.Test;
		}

		public bool HasOnlineTestInfo(out string path)
		{
			// path is set even when the file is missing; if GetFileName returns null,
			// File.Exists(null) returns false.
			path = GetFileName("msot");
			return File.Exists(path);
		}

		public MeasureAttribute Attribute
		{
			get
			{
				return _attribute;
			}
			set
			{
				_attribute = value;
				OnPropertyChanged("Attribute");
			}
		}

		public Color? Highlight
		{
			get
			{
				if (!_highlight.HasValue)
				{
					// The first read returns null while the task fills in the value; each read
					// that still sees null starts another task, and GetHighlight returns early
					// once a value exists.
					System.Threading.Tasks.Task.Factory.StartNew(GetHighlight);
				}

				return _highlight;
			}
			set
			{
				// Assigning null when nothing is loaded is ignored and raises nothing; assigning
				// null over a colour clears it, so the next read looks it up again.
				if (!_highlight.HasValue && value == null)
				{
					return;
				}

				_highlight = value;
				OnPropertyChanged("Highlight");
			}
		}

		/// <summary>
		/// Looks for an item in the parent's "HL" collection whose Time equals Time.Ticks, and
		/// raises Highlight on the device dispatcher at Background priority. Whether nothing
		/// matches or an exception occurs, the finally block stores Black, and that fallback raises
		/// no notification.
		/// </summary>
		private void GetHighlight()
		{
			try
			{
				if (_highlight.HasValue)
				{
					return;
				}

				var hls = Parent.GetAttributeDownAs<HighlightCollection>("HL");

				if (hls == null)
				{
					return;
				}

				var hl = hls.Items.FirstOrDefault(a => a.Time == Time.Ticks);

				if (hl == null)
				{
					return;
				}

				_highlight = hl.ToColor();
				Parent.ParentDevice.Dispatcher.BeginInvoke(
					new Action(() =>
					{
						OnPropertyChanged("Highlight");
					}), DispatcherPriority.Background);
			}
			catch
			{
			}
			finally
			{
				if (!_highlight.HasValue)
				{
					_highlight = Colors.Black;
				}
			}
		}

		/// <summary>
		/// Exposes the same lock object used around this measurement's file reads, so callers can
		/// serialize their own access with it.
		/// </summary>
		public object IoLock
		{
			get
			{
				return _ioLock;
			}
		}

		public Visibility IsVisible
		{
			get
			{
				return _isVisible;
			}
			set
			{
				if (_isVisible == value)
				{
					return;
				}

				_isVisible = value;
				OnPropertyChanged("IsVisible");

				// Type is moved to Default right away, so hiding and showing the item again does
				// not start a second TryGetType.
				if (Type == MeasureType.None && IsVisible == Visibility.Visible)
				{
					Type = MeasureType.Default;
					System.Threading.Tasks.Task.Factory.StartNew(TryGetType);
				}


				// A null description means the comment has not been read; TryGetComment leaves at
				// least an empty string, so this stops firing once that task has finished.
				if (_description == null)
				{
					System.Threading.Tasks.Task.Factory.StartNew(TryGetComment);
				}
			}
		}

		/// <summary>
		/// Reads the sibling .txt file and raises Description and InfoVisible only when the text is
		/// non-empty; errors are swallowed.
		/// </summary>
		private void TryGetComment()
		{
			try
			{
				var fn = GetFileName("txt");

				if (!File.Exists(fn))
				{
					return;
				}

				_description = File.ReadAllText(fn);

				if (string.IsNullOrEmpty(_description))
				{
					return;
				}

				Parent.ParentDevice.Dispatcher.BeginInvoke(
					new Action(() =>
					{
						OnDescriptionChanged();
					}));
			}
			catch
			{

			}
			finally
			{
				if (_description == null)
				{
					_description = string.Empty;
				}
			}
		}


		/// <summary>
		/// Assigning HeaderParameters already sets Type and raises notifications on this worker
		/// thread; the dispatched callback then sets Type again and re-raises IsTriggeredByWatch on
		/// the UI thread.
		/// </summary>
		private void TryGetType()
		{
			try
			{
				HeaderParameters = LoadHeaderParameters();

				if (HeaderParameters != null)
				{
					Parent.ParentDevice.Dispatcher.BeginInvoke(new Action<MeasureType>(type =>
					{
						Type = type;
						OnPropertyChanged("IsTriggeredByWatch");
					}), HeaderParameters.MeasureType);
				}
			}
			catch
			{
			}
		}

		public DateTime Cached
		{
			get
			{
				return _cached;
			}
		}

		public bool RegularDisplay
		{
			get
			{
				if (Attribute == MeasureAttribute.Runtime || Type == MeasureType.Settings || IsRecOrTest())
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// For runtime measurements no file is read: Type becomes Test or Rec from the .msot check
		/// and is wrapped in new parameters. Otherwise it returns null if the .ms file, the device
		/// plugin or the header is missing, and the plugin parses the header with Time.
		/// </summary>
		public MeasureHeaderParameters LoadHeaderParameters()
		{
			if (Attribute == MeasureAttribute.Runtime)
			{
				MeasureType test;

				if (CheckIsTest(out test))
				{
					Type = test;
				}
				else
				{
					Type = MeasureType.Rec;
				}

				return new MeasureHeaderParameters { MeasureType = Type };
			}

			if (!File.Exists(FileName))
			{
				return null;
			}

			var browser = DeviceBrowserManager.GetPlugin(Parent.ParentDevice.Type);

			if (browser == null)
			{
				return null;
			}

			var msheader = LoadHeader();

			if (msheader == null)
			{
				return null;
			}

			return browser.ParseHeader(msheader, Time);
		}

		/// <summary>
		/// Tries the file cache first. On a miss it scans the XML under _ioLock for Type elements
		/// and skips values 1 to 65534. The first value at or below 0, or at or above 65535,
		/// becomes a single block. Only type 0 reads Data and IsArchived. For example, Types 5 then
		/// 0 skip 5 and read the data of block 0. If no Type qualifies, the result is null and
		/// nothing is cached.
		/// </summary>
		public DeviceMeasurement LoadHeader()
		{
			string path = FileName;

			if (!File.Exists(path))
			{
				return null;
			}

			var browser = DeviceBrowserManager.GetPlugin(Parent.ParentDevice.Type);


			if (browser == null)
			{
				return null;
			}

			var device = FileCacheManager.Factory.Get(path, Time, this);

			if (device == null)
			{
				lock (_ioLock)
				{
					using (var xr = XmlReader.Create(path))
					{
						while (xr.ReadToFollowing("Type"))
						{
							var type = xr.ReadElementContentAsInt();

							if (type <= 0 || type >= 65535)
							{
								device = new DeviceMeasurement(Parent.ParentDevice, Parent)
								{
									Time = Time
								};

								var data = new DeviceMeasurement.Block { Type = type, IsArchived = false };

								if (type == 0 && xr.ReadToFollowing("Data"))
								{
									byte[] buffer = new byte[4096];
									int count = 0;

									using (var ms = new MemoryStream())
									{
										// ReadElementContentAsBase64 decodes in 4096-byte chunks
										// and returns 0 at the end of the element content, which
										// ends the loop.
										while ((count = xr.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
										{
											ms.Write(buffer, 0, count);
										}

										data.Data = ms.ToArray();
									}

									if (xr.ReadToFollowing("IsArchived"))
									{
										data.IsArchived = xr.ReadElementContentAsBoolean();
									}
								}

								device.Blocks.Add(data);

								break;
							}
						}
					}

					if (device != null)
					{
						// Only a built measurement is cached, keyed by path and Time.
						FileCacheManager.Factory.Insert(device, path, Time);
					}
				}
			}

			return device;
		}

		public MeasureHeaderParameters HeaderParameters
		{
			get
			{
				return _headerParameters;
			}
			set
			{
				// Assigning null only clears the field; Type and Cached keep their values.
				_headerParameters = value;

				if (_headerParameters != null)
				{
					_cached = DateTime.Now;
					Type = HeaderParameters.MeasureType;
					OnPropertyChanged("IsTriggeredByWatch");
				}
			}
		}

		public bool IsTriggeredByWatch
		{
			get
			{
				// The comparison with true treats a null IsTriggeredByWatch as false.
				return HeaderParameters != null && HeaderParameters.IsTriggeredByWatch == true;
			}
		}

		public MeasureType Type
		{
			get
			{
				return _type;
			}
			set
			{
				if (_type == value)
				{
					return;
				}

				_type = value;
				OnPropertyChanged("Type");
				OnPropertyChanged("CanParseConfig");
			}
		}

		public bool CanParseConfig
		{
			get
			{
				// Only Settings measurements whose device plugin implements IConfigParser can be
				// parsed; the Type setter re-raises this property.
				if (_type != MeasureType.Settings)
				{
					return false;
				}

				var browser = DeviceBrowserManager.GetPlugin(Parent.ParentDevice.Type);
				return (browser is IConfigParser);
			}
		}

		public DateTime LocalTime
		{
			get
			{
				// Runtime times are shown as they are; stored times are converted only when the
				// parent's connection marks dates as UTC, and any exception falls back to the raw
				// Time.
				try
				{
					if (Attribute == MeasureAttribute.Runtime)
					{
						return Time;
					}

					var settings = Parent.ValdConnection;

					if (settings == null || !settings.Date.Utc)
					{
						return Time;
					}

					return settings.Date.ConvertTime(Time);
				}
				catch
				{
					return Time;
				}
			}
		}

		/// <summary>
		/// Refreshes bindings of LocalTime and of Name, which is built from it, for example after
		/// the connection's date settings change.
		/// </summary>
		public void UpdateTime()
		{
			OnPropertyChanged("LocalTime");
			OnPropertyChanged("Name");
		}

		public string Name
		{
			get
			{
				return string.Format(
					"{0} {1}", this.LocalTime.ToLongDateString(), this.LocalTime.ToLongTimeString());
			}
		}

		public string FileName
		{
			get
			{
				return GetFileName(_attribute == MeasureAttribute.Runtime ? "msrt" : "ms");
			}
		}

		[XmlIgnore]
		public string ExplorerPath
		{
			get
			{
				return FileName;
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
				// Setting a new value raises notifications and writes the .txt file at once; a
				// null or empty value deletes that file instead.
				if (_description == value)
				{
					return;
				}

				_description = value;
				OnDescriptionChanged();
				TrySaveDescription();
			}
		}

		private void OnDescriptionChanged()
		{
			OnPropertyChanged("Description");
			OnPropertyChanged("InfoVisible");
		}

		public Visibility InfoVisible
		{
			get
			{
				if (string.IsNullOrEmpty(_description))
				{
					return Visibility.Collapsed;
				}

				return Visibility.Visible;
			}
		}

		private void TrySaveDescription()
		{
			try
			{
				var fn = GetFileName("txt");

				if (string.IsNullOrEmpty(_description))
				{
					if (File.Exists(fn))
					{
						File.Delete(fn);
					}
				}
				else
				{
					File.WriteAllText(fn, _description);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Builds only the file name, without a directory; for example, Ticks 5000 with "txt" gives
		/// "5000.txt".
		/// </summary>
		public string GetShortFileName(string extension = "ms")
		{
			return string.Format("{0}.{1}", this.Time.Ticks, extension);
		}

		/// <summary>
		/// Joins the parent's full path with "&lt;ticks&gt;.&lt;extension&gt;", or returns null
		/// when the parent path is empty; BlankMeasure overrides this to return its fixed path.
		/// </summary>
		protected virtual string GetFileName(string extension = "ms")
		{
			string pr = Parent.GetFullPath();

			if (!string.IsNullOrEmpty(pr))
			{
				return Path.Combine(new DirectoryInfo(pr).FullName, string.Format("{0}.{1}", this.Time.Ticks, extension));
			}

			return null;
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
		public bool IsAdded
		{
			get
			{
				return _isAdded;
			}
			set
			{
				if (_isAdded == value)
				{
					return;
				}

				_isAdded = value;
				OnPropertyChanged("IsAdded");
			}
		}

		[XmlIgnore]
		public TagCgannel[] TagCannels
		{
			get
			{
				return _tagCannels;
			}
		}

		/// <summary>
		/// Loads the tags on the calling thread when they are not loaded yet; the result can still
		/// be null if CheckHasTags failed before assigning the array.
		/// </summary>
		public TagCgannel[] GetTagCannelsSync()
		{
			if (_tagCannels == null)
			{
				CheckHasTags();
			}

			return _tagCannels;
		}

		[XmlIgnore]
		public bool? HasTags
		{
			get
			{
				// Reports false, not null, until the background scan ends and raises HasTags;
				// after that it is true when at least one #CLASS channel was found.
				if (_tagCannels == null)
				{
					StartCheckTags();
					return false;
				}

				return _tagCannels.Length > 0;
			}
		}

		public void StartCheckTags()
		{
			System.Threading.Tasks.Task.Factory.StartNew(CheckHasTags);
		}

		/// <summary>
		/// Runtime measurements yield an empty list. Each ReadToFollowing searches forward from the
		/// current reader position, so every field is taken from the next matching element after
		/// it. Any error returns an empty list.
		/// </summary>
		private List<MSTag> LoadMsTags()
		{
			lock (_ioLock)
			{
				try
				{
					List<MSTag> tags = new List<MSTag>();

					if (Attribute == MeasureAttribute.Runtime)
					{
						return tags;
					}

					using (var xr = XmlReader.Create(FileName))
					{
						if (xr.ReadToFollowing("Tags"))
						{
							while (xr.ReadToFollowing("MSTag"))
							{
								MSTag mst = new MSTag();

								if (xr.ReadToFollowing("Tag"))
								{
									mst.Tag = xr.ReadElementContentAsString();
								}

								if (xr.ReadToFollowing("Key"))
								{
									mst.Key = xr.ReadElementContentAsInt();
								}

								if (xr.ReadToFollowing("Val"))
								{
									mst.Val = xr.ReadElementContentAsString();
								}

								if (xr.ReadToFollowing("Mod"))
								{
									mst.Mod = xr.ReadElementContentAsInt();
								}

								tags.Add(mst);
							}
						}
					}

					return tags;
				}
				catch
				{
					return new List<MSTag>();
				}
			}
		}

		/// <summary>
		/// Keeps only #CLASS tags. Val is matched against ClassTag.All's second item to get the
		/// byte code, or 255 when nothing matches. Key and Mod are cast to byte as channel and
		/// subchannel.
		/// </summary>
		public void CheckHasTags()
		{
			try
			{
				var tags = LoadMsTags();

				List<TagCgannel> tg = new List<TagCgannel>();

				for (int i = 0; i < tags.Count; i++)
				{
					if (tags[i].Tag == "#CLASS")
					{
						var sf = MSTag.ClassTag.All.FirstOrDefault(j => j.Item2 == tags[i].Val);

						byte tgv = sf == null ? (byte)255 : sf.Item1;
						byte ch = (byte)tags[i].Key;
						byte chsub = (byte)tags[i].Mod;

						tg.Add(new TagCgannel(ch, chsub, tgv));
					}
				}

				_tagCannels = tg.ToArray();

				Parent.ParentDevice.Dispatcher.BeginInvoke(new Action(() =>
				{
					OnPropertyChanged("HasTags");
				}));
			}
			catch
			{
			}
		}


		/// <summary>
		/// The owning folder, used for file paths, attribute lookups and reaching the device's
		/// Dispatcher and plugin type.
		/// </summary>
		public DeviceFolder Parent
		{
			get;
			set;
		}

		public DateTime Time
		{
			// Time is fixed after construction, so the tick-based file names stay stable.
			get;
			private set;
		}


		/// <summary>
		/// Sorts newest first: for this at 10:00 and the other at 09:00, Time.CompareTo gives 1,
		/// negated to -1. Anything that is not a MeasureInfo also returns -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			var mi = obj as MeasureInfo;

			if (mi == null)
			{
				return -1;
			}

			return this.Time.CompareTo(mi.Time) * -1;
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;

			if (handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		public string DeviceType
		{
			get
			{
				return Parent.DeviceType;
			}
		}

		public DeviceTypeOwner DeviceTypeOwner
		{
			get
			{
				return DeviceTypeOwner.Msrm;
			}
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", Type, Time);
		}

		/// <summary>
		/// Returns null when DeviceMeasurement.Load finds nothing.
		/// </summary>
		public IEnumerable<IDataBlock> GetDataBlocks()
		{
			var dev = DeviceMeasurement.Load(this);

			if (dev == null)
			{
				return null;
			}

			return dev.Blocks;
		}

		public IFolder Folder
		{
			get
			{
				return Parent;
			}
		}

		/// <summary>
		/// Runs the highlight lookup on the calling thread, so a measurement with no matching
		/// highlight item reports Black.
		/// </summary>
		public DataSetHighlight GetHighLight()
		{
			GetHighlight();

			if (_highlight == null)
			{
				return null;
			}

			return new DataSetHighlight { Color = Privilix.Portable.DataModel.Highlight.FromColor(_highlight.Value) };
		}
	}
}
