/*
 * A WPF window for binding diagnostic subsystems (rules) to devices. The user picks a subsystem
 * group, and the window builds a tree of objects holding devices of the types that group's
 * subsystems bind to. A change to a device's check state restarts a short timer, and when it fires
 * HandleSelection rebuilds the rule list from the checked devices and their stored bindings.
 * Checking a rule writes the checked rules into each checked device's Rules and sets HasChanges.
 * SaveStandAlones then turns the difference between each device's stored bindings and its Rules
 * into database drops and inserts through SqlCommands. The window shares _subsystemCollection, the
 * three observable collections and the _canUpdateSelection flag across all of this.
 */
using AvalonDock;
using CustomControls.WPF.Theme.Silver;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using Jalvarel.Expert.Kernel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Serialization;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Tools
{
	/// <summary>
	/// Окно настройки привязок подсистемы к объектам
	/// </summary>
	public partial class SubsystemBindingWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Subsystem definitions read from the stored "SUBSYSTEMSETTINGS" data, from an uploaded
		/// file or from an imported configuration. It stays null until one of these succeeds.
		/// </summary>
		private Jalvarel.Expert.Kernel.SubsystemCollection _subsystemCollection;
		/// <summary>
		/// Maps a device type code to its display name. Types missing from the map are left out of
		/// rule descriptions and keep no name in TypeSelection.
		/// </summary>
		private readonly Dictionary<string, string> _deviceTypes;

		/// <summary>
		/// bindingSelector is kept and passed to every SubsystemSettingsWindow opened from here. It
		/// is cleared when the window closes.
		/// </summary>
		public SubsystemBindingWindow(Dictionary<string, string> deviceTypes, Func<SCBinding, SCBinding> bindingSelector)
		{
			_deviceTypes = deviceTypes;
			ThemeFactory.ChangeColors(Colors.Gray);
			InitializeComponent();
			BindingSelectionCallback = bindingSelector;
			// The lists are bound to observable collections, so the Clear and Add calls made later
			// show in the UI without rebinding.
			subList.ItemsSource = _groups;
			ruleList.ItemsSource = _rules;
			objectTree.ItemsSource = _objects;
			ruleList.ItemsSource = _rules;

			// The window is sized to 90% of the primary screen. If that throws, the constructor
			// returns here, before data loading, the Save command binding and the timer handler
			// are set up.
			try
			{
				Width = SystemParameters.PrimaryScreenWidth * 0.9;
				Height = SystemParameters.PrimaryScreenHeight * 0.9;
			}
			catch
			{
				return;
			}

			// FromDatabase is async void, so the constructor goes on as soon as its first await is
			// reached, while the data is still loading.
			FromDatabase();
			// The Save command is enabled through CanSaveAll, which compares each changed device's
			// rules with its stored bindings.
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, Save_Executed, CanSaveAll));
			_checkedTimer.Tick += _checkedTimer_Tick;
		}

		private readonly ObservableCollection<SubGroup> _groups = new ObservableCollection<SubGroup>();
		private readonly ObservableCollection<SubRule> _rules = new ObservableCollection<SubRule>();
		private ObservableCollection<SubObject> _objects = new ObservableCollection<SubObject>();
		/// <summary>
		/// A 50 ms debounce timer. Each device IsChecked change stops and restarts it, so a burst
		/// of changes, such as SelectAllByType touching many devices, leads to a single
		/// HandleSelection once the changes stop.
		/// </summary>
		private readonly DispatcherTimer _checkedTimer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(50)};
		/// <summary>
		/// While false, subSelected_Checked returns at once. This lets the handler uncheck the
		/// other groups without those uncheck events rebuilding the tree.
		/// </summary>
		private bool _canCheckSubsystem = true;
		public Func<SCBinding, SCBinding> BindingSelectionCallback { get; private set; }

		private bool _selectAllRules;

		/// <summary>
		/// The setter pushes the new value to every enabled rule whose IsChecked differs. Disabled
		/// rules are left as they are.
		/// </summary>
		public bool SelectAllRules
		{
			get => _selectAllRules;
			set
			{
				if (SelectAllRules == value) return;
				_selectAllRules = value;
				OnPropertyChanged(nameof(SelectAllRules));
				try
				{
					foreach (var i in _rules.Where(r => r.IsEnabled))
					{
						if (i.IsChecked != value) i.IsChecked = value;
					}
				}
				catch (Exception e)
				{
					System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Updates only the header state and its notification, without writing to the rules. It is
		/// used when the header is derived from the rules themselves.
		/// </summary>
		private void SetSelectAllRules(bool value)
		{
			_selectAllRules = value;
			OnPropertyChanged("SelectAllRules");
		}

		/// <summary>
		/// The callback is released here, so no settings window can call it after close.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			BindingSelectionCallback = null;
			base.OnClosed(e);
		}

		/// <summary>
		/// Stopping the timer first makes each tick a one-shot run of HandleSelection. Any
		/// exception is swallowed.
		/// </summary>
		private void _checkedTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				_checkedTimer.Stop();
				HandleSelection();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Attached to every SubDevice in the tree. Only IsChecked changes restart the debounce
		/// timer.
		/// </summary>
		private void D_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (e.PropertyName == "IsChecked")
				{
					_checkedTimer.Stop();
					_checkedTimer.Start();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Clears the check on every group. It is used before uploading rules and before importing
		/// a configuration.
		/// </summary>
		private void UncheckAll()
		{
			foreach (var i in _groups) i.IsChecked = false;
		}

		/// <summary>
		/// Handlers are removed from the old devices before the lists are cleared, so discarded
		/// devices can no longer restart the timer. An empty type list leaves the tree and the
		/// rules empty. Root objects are read on a worker thread, and handlers are attached only
		/// once the whole tree is built.
		/// </summary>
		private async Task BuildSubObjectList(string[] deviceTypes, string sourceGroup)
		{
			foreach (var d in _objects.SelectMany(o => o.EnumerateDevices())) d.PropertyChanged -= D_PropertyChanged;
			_rules.Clear();
			_objects.Clear();
			if (deviceTypes.Length == 0) return;
			var sources = await Task.Run(() => JalvaRel.CommonObjects.DataSourceAdapter.Current.GetRootObjects());
			foreach (var baseObject in sources)
			{
				var sub = new SubObject {Type = baseObject.Type};
				await SyncObjects(baseObject, sub, deviceTypes, sourceGroup);
				_objects.Add(sub);
			}
			foreach (var d in _objects.SelectMany(o => o.EnumerateDevices())) d.PropertyChanged += D_PropertyChanged;
		}

		/// <summary>
		/// Builds the same tree as BuildSubObjectList without touching the UI. The device types
		/// come from the DeviceType and DatabaseValue bindings of all subsystems, not one group,
		/// and InitialGroup is left empty. Import and export use this list.
		/// </summary>
		internal static async Task<List<SubObject>> GetAllObjects(SubsystemCollection subsystemCollection)
		{
			var deviceTypes = subsystemCollection.Subsystems.SelectMany(s => s.Bindings.Items).Where(i => i.Type == DataBindingType.DeviceType || i.Type == DataBindingType.DatabaseValue).SelectMany(b => b.Items).Select(i => i.DeviceType).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
			var report = new List<SubObject>();
			var sources = await Task.Run(() => JalvaRel.CommonObjects.DataSourceAdapter.Current.GetRootObjects());
			foreach (var baseObject in sources)
			{
				var sub = new SubObject {Type = baseObject.Type};
				await SyncObjects(baseObject, sub, deviceTypes, string.Empty);
				report.Add(sub);
			}
			return report;
		}

		/// <summary>
		/// Recursively mirrors a GeoObject into a SubObject. Its own devices of a wanted type
		/// become SubDevice entries owned by sub, tagged with sourceGroup. A child is included,
		/// with its whole subtree, only if its internal devices contain a wanted type. For example,
		/// with deviceTypes [B], a child whose internal devices are A and B is kept, and one with
		/// only C is skipped.
		/// </summary>
		internal static async Task SyncObjects(GeoObject baseObject, SubObject sub, string[] deviceTypes, string sourceGroup)
		{
			sub.Name = baseObject.Name;
			sub.Id = baseObject.Id;
			foreach (var temp in await Task.Run(() => baseObject.Devices.Where(i => deviceTypes.Contains(i.DeviceType)).ToArray()))
			{
				sub.Devices.Add(new SubDevice(sub) {Id = temp.Id, DeviceType = temp.DeviceType, DeviceUniqueNumber = temp.DeviceUniqueNumber, InitialGroup = sourceGroup, IsVirtual = temp.IsVirtual, Name = temp.Name});
			}
			foreach (var o in await Task.Run(() => baseObject.Children.ToArray()))
			{
				if (await Task.Run(() => o.GetInternalDevices().Select(d => d.DeviceType).Intersect(deviceTypes).Any()))
				{
					var obj = new SubObject {Type = o.Type};
					var s = o.Settings.FirstOrDefault(i => i.Key == "EQUIPMENT_TYPE");
					if (s != null)
					{
						// The EQUIPMENT_TYPE setting is converted to an int and cast to the enum.
						// A non-numeric value throws, and the exception reaches the caller.
						obj.EquipmentType = (GeneralEquipmentType) Convert.ToInt32(s.Value);
					}
					sub.Objects.Add(obj);
					await SyncObjects(o, obj, deviceTypes, sourceGroup);
				}
			}
		}

		/// <summary>
		/// The nested try makes sure the busy indicator is reset after an error message or an early
		/// return. When no stored data exists, Init is not called and the group list stays empty.
		/// </summary>
		private async void FromDatabase()
		{
			try
			{
				try
				{
					indicator.IsBusy = true;
					var data = await Task.Run(() => JalvaRel.CommonObjects.DataSourceAdapter.Current.GetStoredData("SUBSYSTEMSETTINGS"));
					if (data == null) return;
					_subsystemCollection = await Task.Run(() => SubsystemCollection.FromByteArray(data.Data));
					Init();
				}
				catch (Exception e)
				{
					System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			finally
			{
				indicator.IsBusy = false;
			}
		}

		/// <summary>
		/// Creates one SubGroup for each distinct Group value, reads versions on a pool thread and
		/// rebuilds the rule list. With no device checked, the rule list ends up empty and the
		/// header is set to true, since All over no rules holds.
		/// </summary>
		public void Init()
		{
			_groups.Clear();
			if (_subsystemCollection != null)
			{
				foreach (var i in _subsystemCollection.Subsystems.GroupBy(s => s.Group))
				{
					var sub = new SubGroup {Name = i.Key};
					_groups.Add(sub);
				}
			}
			Task.Factory.StartNew(GetVersion);
			HandleSelection();
		}

		/// <summary>
		/// Runs on a pool thread and reads both stored rule versions. The text update is marshalled
		/// to the UI thread with BeginInvoke because versionBox belongs to it. Each part reads
		/// label:version, joined with "; ". With neither version known, the box is left unchanged,
		/// and any exception is ignored.
		/// </summary>
		private void GetVersion()
		{
			try
			{
				string c = null;
				string pdVersion = null;
				if (_subsystemCollection != null)
				{
					c = _subsystemCollection.Version;
				}
				var b = DataSourceAdapter.Current.GetStoredData("PDEXPERTSETTINGS");
				if (b != null)
				{
					pdVersion = PdExpertSettings.LoadBinary(b.Data).Version;
				}
				Dispatcher.BeginInvoke(new Action<string, string>((m, p) =>
				{
					var l = new List<string>();
					if (!string.IsNullOrEmpty(m)) l.Add(Properties.Resources.DiagnosticRulesVersion + ":" + m);
					if (!string.IsNullOrEmpty(p)) l.Add(Properties.Resources.PDExpertRulesVersion + ":" + p);
					if (l.Count > 0)
					{
						versionBox.Text = string.Join("; ", l);
					}
				}), c, pdVersion);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs on both check and uncheck. On check, every other group is unchecked while
		/// _canCheckSubsystem is false, so at most one group stays checked. The device tree is then
		/// rebuilt for whatever is checked, one group or none.
		/// </summary>
		private async void subSelected_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				var g = (sender as FrameworkElement).Tag as SubGroup;
				if (g == null || !_canCheckSubsystem) return;
				if (g.IsChecked)
				{
					indicator.IsBusy = true;
					_canCheckSubsystem = false;
					foreach (var i in _groups) if (i != g) i.IsChecked = false;
					_canCheckSubsystem = true;
				}
				await BuildDeviceList();
			}
			catch (Exception o)
			{
				System.Windows.MessageBox.Show(o.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				indicator.IsBusy = false;
			}
		}

		/// <summary>
		/// While false, UpdateSelection returns at once. This keeps code that rewrites the rule
		/// checkboxes from overwriting device rule lists or setting HasChanges.
		/// </summary>
		private bool _canUpdateSelection = true;

		/// <summary>
		/// Pending changes are saved first, which may prompt the user, because the rebuild below
		/// resets HasChanges and reloads the stored bindings. Only enabled subsystems of the
		/// checked groups are considered.
		/// </summary>
		private async void HandleSelection()
		{
			try
			{
				await SaveStandAlones();
				_rules.Clear();
				_canUpdateSelection = false;
				// Clearing HasChanges makes the freshly loaded database state the baseline for
				// CanSaveAll and SaveStandAlones.
				foreach (var i in _objects.SelectMany(o => o.EnumerateDevices())) i.HasChanges = false;
				var deviceList = _objects.SelectMany(o => o.EnumerateDevices()).Where(d => d.IsChecked).ToArray();
				var selectedGrpups = _groups.Where(g => g.IsChecked);
				var subsystemList = _subsystemCollection.Subsystems.Where(s => s.IsEnabled && selectedGrpups.Any(g => g.Name == s.Group)).ToArray();
				var deviceTypes = subsystemList.Select(s => s.Key).ToArray();

				var directSubs = new List<Jalvarel.Expert.Kernel.Subsystem>();
				foreach (var d in deviceList)
				{
					d.Rules.Clear();
					var childs = new List<Jalvarel.Expert.Kernel.Subsystem>();
					// Reads each checked device's stored bindings from the database, keeping only
					// entries that have an ExternalRuleId. These become InitialBindings, the
					// baseline that later saves compare against.
					var curSubIds = SqlCommands.GetStandAlones(d.DeviceUniqueNumber, d.Owner.Id).Where(s => s.ExternalRuleId.HasValue).ToArray();
					d.InitialBindings.Clear();
					foreach (var i in curSubIds) d.InitialBindings.Add(i);
					// A subsystem is collected into directSubs if any of its bindings is
					// selectable for the device's type. It goes into that device's Rules only when
					// a stored binding carries its ExternalId.
					foreach (var i in subsystemList.Concat(childs).Where(i => i.Bindings.Items.Any(j => j.IsSelectableForDevice(d.DeviceType))))
					{
						i.IsVisibleEnabled = i.Bindings.Items.Any(j => j.IsSelectableForDevice(d.DeviceType));
						if (!directSubs.Any(r => r == i)) directSubs.Add(i);
						if (curSubIds.Any(s => s.ExternalRuleId.Value == i.ExternalId))
						{
							d.Rules.Add(i);
						}
					}
				}

				var devTypes = deviceList.Select(d => d.Owner.EquipmentType).Distinct().Where(e => e != GeneralEquipmentType.Unknown).ToArray();

				var rulesTemp = new List<SubRule>();
				var inactiveExuals = false;
				// Candidates are ordered by their number of SubRule bindings and then by title.
				// The final list is re-sorted by ReportOrder, and because OrderBy is stable this
				// order only breaks ties there.
				foreach (var initial in directSubs.OrderByDescending(i => i.Bindings.Items.Count(j => j.Type == DataBindingType.SubRule)).ThenBy(i => i.Title))
				{
					// A subsystem that lists equipment types, none of them Unknown, is shown only
					// if every checked device's owner is Unknown or listed. For example, with
					// types {X}, owners X and Unknown pass, while a third owner Y drops the
					// subsystem.
					if (initial.EquipmentTypes.Count > 0 && !initial.EquipmentTypes.Contains(GeneralEquipmentType.Unknown))
					{
						if (!deviceList.All(d => d.Owner.EquipmentType == GeneralEquipmentType.Unknown || initial.EquipmentTypes.Contains(d.Owner.EquipmentType))) continue;
					}
					// A subsystem bound to device types must cover every distinct checked device
					// type. For example, if it binds A and B and the checked types are A and C,
					// the intersection is 1, which is less than 2, so it is skipped and
					// inactiveExuals is set.
					var bindedTypes = initial.Bindings.Items.Where(b => b.Type == DataBindingType.DeviceType || b.Type == DataBindingType.DatabaseValue).SelectMany(b => b.Items).Select(i => i.DeviceType).Where(t => !string.IsNullOrEmpty(t)).Distinct();
					if (bindedTypes.Any())
					{
						var deviceTypeArray = deviceList.Select(d => d.DeviceType).Distinct().ToArray();
						if (bindedTypes.Intersect(deviceTypeArray).Count() < deviceTypeArray.Length)
						{
							inactiveExuals = true;
							continue;
						}
					}
					var rule = new SubRule();
					// Local subsystems get a hint that they affect state. Settings are offered
					// only when the subsystem has any.
					if (initial.Type == SubsystemType.Local) rule.Hint = Properties.Resources.AffectsState;
					rule.IsEnabled = true;
					rule.Sub = initial;
					rule.SettingsEnabled = initial.Settings.Items.Count > 0;
					rule.Title = initial.Title;
					rule.ExternalId = initial.ExternalId;
					rule.Key = initial.Key;

					rulesTemp.Add(rule);
				}

				// The description is built from the common Desc text, then one entry per type
				// description. An entry is written only if its type has a display name, is among
				// the checked types and has non-empty expression text. The type name prefix is
				// added only when more than one type is checked.
				var types = deviceList.Select(d => d.DeviceType).Distinct().ToArray();
				foreach (var rule in rulesTemp)
				{
					if (!string.IsNullOrEmpty(rule.Sub.Desc) || rule.Sub.TypeDescriptions.Items.Any())
					{
						var sb = new StringBuilder();
						var common = !string.IsNullOrEmpty(rule.Sub.Desc) ? rule.Sub.Description : null;
						if (!string.IsNullOrEmpty(common))
						{
							sb.Append(common);
							if (rule.Sub.TypeDescriptions.Items.Any()) sb.Append(Environment.NewLine);
						}
						for (var i = 0; i < rule.Sub.TypeDescriptions.Items.Count; i++)
						{
							var u = rule.Sub.TypeDescriptions.Items[i];
							string name;
							if (!_deviceTypes.TryGetValue(u.DeviceType, out name))
							{
								continue;
							}
							if (!types.Contains(u.DeviceType)) continue;
							var text = rule.Sub.Expressions.Get(u.ExpressionKey);
							if (string.IsNullOrEmpty(text)) continue;
							if (types.Length > 1)
							{
								sb.Append(name);
								sb.Append(": ");
							}
							sb.Append(text);
							if (i != rule.Sub.TypeDescriptions.Items.Count - 1) sb.Append(Environment.NewLine);
						}
						rule.Description = sb.ToString();
					}
				}
				// The accepted rules are listed in ReportOrder.
				foreach (var i in rulesTemp.OrderBy(r => r.Sub.ReportOrder)) _rules.Add(i);
				// This runs only when some device is checked. With several types checked and a
				// subsystem rejected for type coverage, the accepted rules are cleared. Every
				// remaining group subsystem that passes the equipment filter and is not yet listed
				// is then added as a disabled rule, with text chosen by inactiveExuals.
				if (types.Length > 0)
				{
					if (types.Length > 1 & inactiveExuals)
					{
						_rules.Clear();
					}
					foreach (var initial in subsystemList.OrderBy(b => b.ReportOrder))
					{
						if (initial.EquipmentTypes.Count > 0 && !initial.EquipmentTypes.Contains(GeneralEquipmentType.Unknown))
						{
							if (!deviceList.All(d => d.Owner.EquipmentType == GeneralEquipmentType.Unknown || initial.EquipmentTypes.Contains(d.Owner.EquipmentType))) continue;
						}
						if (_rules.Any(r => r.ExternalId == initial.ExternalId)) continue;
						else
						{
							var rule = new SubRule {IsEnabled = false, Sub = initial, SettingsEnabled = false, Title = initial.Title, ExternalId = initial.ExternalId, Key = initial.Key, Description = inactiveExuals ? Properties.Resources.RW_RuleInactiveText : Properties.Resources.RW_SingleRuleInactiveText};
							_rules.Add(rule);
						}
					}
				}
				// An enabled rule is shown checked only if every checked device has a subsystem
				// with that Key in its Rules. For example, if only one of two checked devices has
				// rule K, K stays unchecked.
				foreach (var checkedRule in _rules.Where(r => r.IsEnabled).Distinct())
				{
					checkedRule.IsChecked = _objects.SelectMany(o => o.EnumerateDevices()).Where(d => d.IsChecked).All(d => d.Rules.Select(j => j.Key).Contains(checkedRule.Key));
				}
				// The header is derived from the rules, so it is set through SetSelectAllRules,
				// which does not write back to them.
				var allChecked = _rules.Where(r => r.IsEnabled).Distinct().All(r => r.IsChecked);
				if (SelectAllRules != allChecked) SetSelectAllRules(allChecked);
			}
			catch (Exception i)
			{
				System.Windows.MessageBox.Show(i.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				// Restored even after an error, so later rule clicks reach the devices again.
				_canUpdateSelection = true;
			}
		}

		/// <summary>
		/// The device type used by SelectAllByType. BuildDeviceList defaults it to the type with
		/// the most devices.
		/// </summary>
		private DeviceTypeSelection _selectedType;

		public DeviceTypeSelection SelectedType
		{
			get => _selectedType;
			set
			{
				_selectedType = value;
				OnPropertyChanged("SelectedType");
			}
		}

		/// <summary>
		/// Pending changes are saved before the tree is rebuilt, because the rebuild throws away
		/// devices holding unsaved rules. The checked group's name, or null, becomes each device's
		/// InitialGroup. The device types come from the subsystems of the checked groups, joined on
		/// the Group name.
		/// </summary>
		private async Task BuildDeviceList()
		{
			try
			{
				var sourceGroup = _groups.Where(g => g.IsChecked).Select(g => g.Name).FirstOrDefault();
				await SaveStandAlones();
				indicator.IsBusy = true;
				string[] deviceTypes = _groups.Where(g => g.IsChecked).Join(_subsystemCollection.Subsystems, a => a.Name, b => b.Group, (a, b) => b).SelectMany(s => s.Bindings.Items).Where(i => i.Type == DataBindingType.DeviceType || i.Type == DataBindingType.DatabaseValue).SelectMany(b => b.Items).Select(i => i.DeviceType).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
				await BuildSubObjectList(deviceTypes, sourceGroup);
				TypeSelection.Clear();
				// One entry per device type, with its count. For example, 3 devices of type A and
				// 1 of type B give A=3 and B=1, and A becomes SelectedType.
				foreach (var i in _objects.SelectMany(o => o.EnumerateDevices()).Distinct().GroupBy(d => d.DeviceType))
				{
					var t = new DeviceTypeSelection {Type = i.Key, Count = i.Count()};
					if (_deviceTypes.TryGetValue(i.Key, out var name)) t.Name = name;
					TypeSelection.Add(t);
				}
				SelectedType = TypeSelection.OrderByDescending(i => i.Count).FirstOrDefault();
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		public ObservableCollection<DeviceTypeSelection> TypeSelection { get; } = new ObservableCollection<DeviceTypeSelection>();

		/// <summary>
		/// Leaves exactly the devices of the selected type checked. The first pass unchecks devices
		/// of other types, and the second sets each device's check to match. Each change restarts
		/// the debounce timer, so HandleSelection runs once afterwards.
		/// </summary>
		private void SelectAllByType(object sender, RoutedEventArgs e)
		{
			try
			{
				if (SelectedType == null) return;
				foreach (var i in _objects.SelectMany(o => o.EnumerateDevices()).Where(d => d.IsChecked).ToArray())
				{
					if (i.DeviceType != SelectedType.Type)
					{
						i.IsChecked = false;
					}
				}
				foreach (var d in _objects.SelectMany(o => o.EnumerateDevices()))
				{
					var s = d.DeviceType == SelectedType.Type;
					if (d.IsChecked != s) d.IsChecked = s;
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Replaces every checked device's Rules with the subsystems of the currently checked
		/// enabled rules, matched by Key. It sets HasChanges so that save and CanSaveAll look at
		/// the device.
		/// </summary>
		private void UpdateSelection()
		{
			try
			{
				if (!_canUpdateSelection) return;
				foreach (var d in _objects.SelectMany(o => o.EnumerateDevices()).Where(i => i.IsChecked))
				{
					d.Rules.Clear();
					foreach (var i in _rules.Where(r => r.IsEnabled).Where(r => r.IsChecked).Join(_subsystemCollection.Subsystems, a => a.Key, b => b.Key, (a, b) => b))
					{
						d.Rules.Add(i);
					}
					d.HasChanges = true;
				}
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The command is enabled at the first changed device whose sorted, distinct stored
		/// ExternalRuleIds differ from its rules' ExternalIds. For example, stored {5,7} against
		/// rules {7,5,5} counts as equal. If an exception occurs, CanExecute keeps its default.
		/// </summary>
		internal void CanSaveAll(object sender, CanExecuteRoutedEventArgs e)
		{
			try
			{
				foreach (var d in _objects.SelectMany(o => o.EnumerateDevices()).Where(i => i.HasChanges))
				{
					var curSubIds = d.InitialBindings.Where(b => b.ExternalRuleId.HasValue).Select(b => b.ExternalRuleId.Value).Distinct().OrderBy(i => i);
					var newSubIds = d.Rules.Select(r => r.ExternalId).Distinct().OrderBy(i => i);
					if (!curSubIds.SequenceEqual(newSubIds))
					{
						e.CanExecute = true;
						return;
					}
				}
				e.CanExecute = false;
			}
			catch
			{
			}
		}

		/// <summary>
		/// The Save command saves without asking and then reloads the rules from the database.
		/// </summary>
		internal async void Save_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (await SaveStandAlones(false)) HandleSelection();
		}

		/// <summary>
		/// Returns true when there was nothing to save or the save finished. It returns false when
		/// the user answers No or an error occurs. The question is asked once, at the first device
		/// whose stored and current rule ids differ, and only if questionNeeded is set.
		/// </summary>
		private async Task<bool> SaveStandAlones(bool questionNeeded = true)
		{
			try
			{
				indicator.IsBusy = true;
				var question = false;
				var devicesToCleanup = new List<long>();
				List<StandAloneSetting> overrided = null;
				// Stored setting overrides are read only when some device has changes. Otherwise
				// overrided stays null, which the ?. lookup below allows for.
				if (_objects.SelectMany(o => o.EnumerateDevices()).Any(i => i.HasChanges))
				{
					overrided = SqlCommands.GetStandAloneSettings();
				}
				var mandatorySettingsNeeded = new List<Jalvarel.Expert.Kernel.Subsystem>();
				foreach (var d in _objects.SelectMany(o => o.EnumerateDevices()).Where(i => i.HasChanges))
				{
					var curSubIds = d.InitialBindings.Where(b => b.ExternalRuleId.HasValue).Select(b => b.ExternalRuleId.Value).Distinct().OrderBy(i => i);
					var newSubIds = d.Rules.Select(r => r.ExternalId).Distinct().OrderBy(i => i);
					if (!curSubIds.SequenceEqual(newSubIds))
					{
						if (!question & questionNeeded)
						{
							question = true;
							if (System.Windows.MessageBox.Show(Properties.Resources.RW_SaveChanges, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return false;
						}
						var objectsToCleanup = new List<long>();
						// When the device came from a group, stored bindings of subsystems in
						// another group (compared case-insensitively) are kept. Saving one group
						// therefore leaves other groups' bindings in place, while bindings with no
						// matching subsystem are dropped.
						foreach (var r in d.InitialBindings)
						{
							if (!string.IsNullOrEmpty(d.InitialGroup))
							{
								var sub = _subsystemCollection.Subsystems.FirstOrDefault(s => s.ExternalId == r.ExternalRuleId);
								if (sub != null && !d.InitialGroup.Equals(sub.Group, StringComparison.InvariantCultureIgnoreCase))
								{
									continue;
								}
							}
							await Task.Run(() => SqlCommands.DropStandAloneByExternalRule(r.ExternalRuleId.Value, d.DeviceUniqueNumber, d.Owner.Id));
							if (!objectsToCleanup.Contains(d.Owner.Id)) objectsToCleanup.Add(d.Owner.Id);
							devicesToCleanup.Add(d.DeviceUniqueNumber);
						}
						foreach (var r in d.Rules)
						{
							// Each current rule is stored again as a new binding, and its new id
							// is used to carry over overridden settings.
							var insertedId = await Task.Run(() => SqlCommands.InsertStandAloneWithExternalRule(r.ExternalId, d.DeviceUniqueNumber, new uint[0], d.Owner.Id));
							// For each setting with mandatory bindings, an existing override is
							// looked up for the same device, object and key. With none, the
							// setting counts as unset. When the override differs from the default,
							// ignoring case, it is rewritten to point at the new binding id and
							// inserted.
							if (r.Settings.Items.Any(s => s.HasMondatoryBindings))
							{
								var unset = 0;
								var s = await Task.Run(() => r.Settings.StringSerializeAs<SubsystemSettings>().StringDeserializeAs<SubsystemSettings>());
								var insert = new List<StandAloneSetting>();
								foreach (var i in s.Items.Where(j => j.HasMondatoryBindings))
								{
									var o = overrided?.FirstOrDefault(m => m.DeviceKey == d.DeviceUniqueNumber && m.Key == i.Key && m.ObjectId == d.Owner.Id);
									if (o == null)
									{
										unset++;
										continue;
									}
									var t = s.Items.FirstOrDefault(u => u.Key == i.Key);
									if (t != null)
									{
										if (!t.Val.Equals(o.Value, StringComparison.InvariantCultureIgnoreCase))
										{
											o.IdStandAlone = insertedId;
											insert.Add(o);
										}
									}
								}
								if (insert.Count > 0)
								{
									await Task.Run(() => SqlCommands.SetStandAloneSettings(insert));
								}
								// Subsystems left with unset mandatory settings are collected.
								// Their settings window is opened once all devices are saved.
								if (unset > 0)
								{
									mandatorySettingsNeeded.Add(r);
								}
							}
							if (!objectsToCleanup.Contains(d.Owner.Id)) objectsToCleanup.Add(d.Owner.Id);
							devicesToCleanup.Add(d.DeviceUniqueNumber);
						}
						// With both lists empty, the device no longer differs, so CanSaveAll and
						// later saves skip it until HandleSelection reloads it.
						d.InitialBindings.Clear();
						d.Rules.Clear();
						await CleanupObjects(objectsToCleanup);
					}
				}
				// Result states are cleaned once for each distinct device number that was touched.
				var distinctDevices = devicesToCleanup.Distinct();
				if (distinctDevices.Any()) await Task.Run(() => SqlCommands.CleanupRsultStateByDevices(distinctDevices));
				foreach (var i in mandatorySettingsNeeded)
				{
					// ShowSubsystemSettings calls SaveStandAlones again. The saved devices now
					// have empty lists, so that call finds no difference and does not ask again.
					await ShowSubsystemSettings(i, Properties.Resources.MandatoryNeedToSave);
				}
				return true;
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			finally
			{
				indicator.IsBusy = false;
			}
		}

		/// <summary>
		/// Errors while cleaning object report states are ignored, so the save goes on.
		/// </summary>
		private async Task CleanupObjects(List<long> objects)
		{
			try
			{
				await Task.Run(() => SqlCommands.CleanupReportSndStatesByObjects(objects));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Escape closes the window, which raises the Closing handler and its save.
		/// </summary>
		private void this_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}

		private void uploadRules_Click(object sender, RoutedEventArgs e)
		{
			UploadRules();
		}

		/// <summary>
		/// The groups are unchecked before the file dialog opens. A chosen file is parsed, stored
		/// under the SUBSYSTEMSETTINGS key, made the current collection and shown through Init.
		/// </summary>
		public void UploadRules()
		{
			try
			{
				var ofDialog = new OpenFileDialog {Title = Properties.Resources.RW_UploadSubsystemRules.TrimEnd('.'), DefaultExt = ".xml", Filter = "Sql file (.xml)|*.xml"};
				UncheckAll();
				if (ofDialog.ShowDialog() == true)
				{
					var doc = SubsystemCollection.FromFile(ofDialog.FileName);
					var sourceMetadata = new StoredData {Data = doc.ToByteArray(), Key = "SUBSYSTEMSETTINGS", Name = "SUBSYSTEMSETTINGS"};
					DataSourceAdapter.Current.SetStoredData(sourceMetadata);
					_subsystemCollection = doc;
					Init();
					System.Windows.MessageBox.Show(Properties.Resources.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void uploadPdExpertRules_Click(object sender, RoutedEventArgs e)
		{
			UploadPdExpertRules();
		}

		private void uploadPdExpertRulesCulture_Click(object sender, RoutedEventArgs e)
		{
			UploadPdExpertRules(true);
		}

		/// <summary>
		/// Stores PD expert settings under PDEXPERTSETTINGS. With forCulture, the file's Culture
		/// must match an installed specific culture, first by full name and then by two-letter ISO
		/// name. The key then becomes PDEXPERTSETTINGS_ plus the culture upper-cased, and the
		/// language is reported in the confirmation.
		/// </summary>
		private void UploadPdExpertRules(bool forCulture = false)
		{
			try
			{
				var ofDialog = new OpenFileDialog {Title = Properties.Resources.RW_UploadPdExpertRules.TrimEnd('.'), DefaultExt = ".pdes", Filter = "Pd expert settings (.pdes)|*.pdes"};
				if (ofDialog.ShowDialog() == true)
				{
					var collection = PdExpertSettings.FromFile(ofDialog.FileName);
					var key = "PDEXPERTSETTINGS";
					CultureInfo ci = null;
					if (forCulture)
					{
						if (string.IsNullOrEmpty(collection.Culture)) throw new Exception(Properties.Resources.CultureIsUndefined);

						var cl = CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures);

						ci = cl.FirstOrDefault(c => c.Name.Equals(collection.Culture, StringComparison.OrdinalIgnoreCase));
						if (ci == null)
							ci = cl.FirstOrDefault(c => c.TwoLetterISOLanguageName.Equals(collection.Culture, StringComparison.OrdinalIgnoreCase));
						if (ci == null)
						{
							throw new Exception(Properties.Resources.CultureIsUndefined);
						}
						if (ci != null)
						{
							key += "_" + collection.Culture.ToUpperInvariant();
						}
					}
					var sourceMetadata = new StoredData {Data = collection.SaveBinary(), Key = key, Name = key};
					DataSourceAdapter.Current.SetStoredData(sourceMetadata);
					Task.Factory.StartNew(GetVersion);
					if (ci == null)
						System.Windows.MessageBox.Show(Properties.Resources.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
					else
						System.Windows.MessageBox.Show(Properties.Resources.Done + " " + Properties.Resources.Language + ": " + ci.NativeName + ".", Title, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Runs on both check and uncheck of an enabled rule. It updates the header, cascades to
		/// exclusions and dependencies on check, or to dependent rules on uncheck, and then pushes
		/// the result to the checked devices through UpdateSelection.
		/// </summary>
		private void rule_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				var rule = (sender as FrameworkElement).Tag as SubRule;
				if (rule == null || !rule.IsEnabled) return;
				_canUpdateSelection = false;
				var all = _rules.Where(r => r.IsEnabled).Distinct().All(r => r.IsChecked);
				if (SelectAllRules != all) SetSelectAllRules(all);
				if (rule.IsChecked)
				{
					CheckRecursive(_subsystemCollection.Subsystems.FirstOrDefault(s => s.Key == rule.Key));
				}
				else
				{
					UncheckRecursive(_subsystemCollection.Subsystems.FirstOrDefault(s => s.Key == rule.Key), rule.Sub.Type == SubsystemType.Local);
				}
				_canUpdateSelection = true;
				UpdateSelection();
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Unchecks the listed rules named in the subsystem's exclusions. It then checks each
		/// listed rule whose subsystem is named by a SubRule binding value and recurses into it.
		/// Dependencies with no listed rule are not followed.
		/// </summary>
		private void CheckRecursive(Jalvarel.Expert.Kernel.Subsystem sub)
		{
			if (sub == null) return;
			if (!string.IsNullOrEmpty(sub.Exclude))
			{
				var arr = sub.AllExclude().ToArray();
				foreach (var r in _rules.Where(r => arr.Contains(r.Key)))
				{
					if (r.IsChecked)
					{
						r.IsChecked = false;
					}
				}
			}
			foreach (var binding in sub.Bindings.Items.Where(b => b.Type == DataBindingType.SubRule))
			{
				var dependence = _subsystemCollection.Subsystems.FirstOrDefault(s => s.Key == binding.Value);
				if (dependence != null)
				{
					var rule = _rules.FirstOrDefault(r => r.Key == dependence.Key);
					if (rule != null)
					{
						rule.IsChecked = true;
						CheckRecursive(dependence);
					}
				}
			}
		}

		/// <summary>
		/// Unchecks every listed rule whose subsystem depends on sub, then recurses into it, so the
		/// whole dependent chain is cleared.
		/// </summary>
		private void UncheckRecursive(Jalvarel.Expert.Kernel.Subsystem sub, bool cascade)
		{
			if (sub == null) return;
			foreach (var a in _subsystemCollection.Subsystems.Where(s => s.Bindings.DependsOfSubsystem(sub.Key)))
			{
				var d = _rules.FirstOrDefault(r => r.Key == a.Key);
				if (d != null)
				{
					d.IsChecked = false;
					UncheckRecursive(a, cascade);
				}
			}
		}

		/// <summary>
		/// Pending changes are saved on close, asking the user first.
		/// </summary>
		private async void this_Closing(object sender, CancelEventArgs e)
		{
			await SaveStandAlones();
		}

		/// <summary>
		/// After confirmation, the report is dropped on a worker thread.
		/// </summary>
		private async void removeReport_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (System.Windows.MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					await Task.Run(() => SqlCommands.DropReport());
					System.Windows.MessageBox.Show(Properties.Resources.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// True when every item equals the first one; an empty sequence also gives true. For
		/// example, ["1","1"] gives true and ["1","2"] gives false.
		/// </summary>
		private static bool AllExuals(IEnumerable<string> items)
		{
			string val = null;
			foreach (var i in items)
			{
				if (val == null) val = i;
				if (i != val) return false;
			}
			return true;
		}

		/// <summary>
		/// The settings window opens only for a listed subsystem that has settings.
		/// </summary>
		private async void subSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var rule = (sender as FrameworkElement).Tag as SubRule;
				if (rule == null) return;
				var sub = _subsystemCollection.Subsystems.FirstOrDefault(s => s.Key == rule.Key);
				if (sub == null || sub.Settings.Items.Count == 0) return;
				await ShowSubsystemSettings(sub);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Works on a serialized copy of the settings, with titles parsed from the expressions. It
		/// saves and reloads first so that InitialBindings match the database. For each setting,
		/// the stored binding ids of checked devices for this subsystem give one value each, the
		/// override or the default. If the values agree, the setting is editable and marked
		/// overridden when it differs from the default. If they disagree, it is shown as text and
		/// disabled.
		/// </summary>
		private async Task ShowSubsystemSettings(Jalvarel.Expert.Kernel.Subsystem sub, string message = null)
		{
			var clone = sub.Settings.StringSerializeAs<SubsystemSettings>().StringDeserializeAs<SubsystemSettings>();
			foreach (var i in clone.Items)
			{
				i.Title = sub.Expressions.ParseGet(i.Name);
			}
			if (!await SaveStandAlones()) return;
			HandleSelection();
			var overrided = SqlCommands.GetStandAloneSettings();
			var checkedDevices = _objects.SelectMany(o => o.EnumerateDevices()).Where(d => d.IsChecked);
			var initialSubBindingIds = checkedDevices.SelectMany(d => d.InitialBindings).Where(b => b.ExternalRuleId == sub.ExternalId).Select(s => s.Id).Distinct().ToArray();
			if (initialSubBindingIds.Length == 0) return;
			var overrides = overrided.Where(s => initialSubBindingIds.Contains(s.IdStandAlone)).ToArray();
			foreach (var i in clone.Items)
			{
				var vals = new List<string>();
				var specItems = overrides.Where(o => o.Key == i.Key).ToArray();
				foreach (var id in initialSubBindingIds)
				{
					var sas = specItems.FirstOrDefault(j => j.IdStandAlone == id);
					if (sas == null)
					{
						vals.Add(i.Val);
					}
					else
					{
						vals.Add(sas.Value);
					}
				}
				if (AllExuals(vals))
				{
					i.IsEnabled = true;
					var fir = vals.FirstOrDefault();
					if (fir != null)
					{
						i.IsOverriden = i.Val != fir;
						if (i.IsOverriden) i.DefaultValue = i.Val;
						i.Val = fir;
					}
				}
				else
				{
					i.Type = TypeCode.String;
					i.Val = Properties.Resources.DifferentValues;
					i.IsEnabled = false;
				}
			}
			if (new SubsystemSettingsWindow(clone, BindingSelectionCallback, message) {Owner = this, Title = $"{Properties.Resources.Parameters}: {sub.Title}"}.ShowDialog() == true)
			{
				foreach (var i in initialSubBindingIds)
				{
					SqlCommands.DeleteStandAloneSettings(i);
				}
				// After OK, all settings rows of these bindings are deleted. Only enabled settings
				// differing from the default, ignoring case, are written back, one row per
				// binding. For example, 3 bindings and 2 changed settings give 6 rows. Disabled
				// settings get no rows back.
				var delta = clone.Items.Where(i => i.IsEnabled).Join(sub.Settings.Items, a => a.Key, b => b.Key, (a, b) => new {a, b}).Where(a => !a.a.Val.Equals(a.b.Val, StringComparison.InvariantCultureIgnoreCase)).Select(a => a.a);
				var insert = new List<StandAloneSetting>();
				foreach (var d in delta)
				{
					foreach (var i in initialSubBindingIds)
					{
						insert.Add(new StandAloneSetting {IdStandAlone = i, DataType = (int) d.Type, Value = d.Val, Key = d.Key});
					}
				}
				await Task.Run(() => SqlCommands.SetStandAloneSettings(insert));
			}
		}

		/// <summary>
		/// When no stored hash exists for the subsystem or PD expert settings, the matching upload
		/// dialog opens.
		/// </summary>
		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (string.IsNullOrEmpty(DataSourceAdapter.Current.GetStoredDataSHA1("SUBSYSTEMSETTINGS")))
				{
					UploadRules();
				}
				if (string.IsNullOrEmpty(DataSourceAdapter.Current.GetStoredDataSHA1("PDEXPERTSETTINGS")))
				{
					UploadPdExpertRules();
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Every key in the configuration must match a current device by number, type and object
		/// id, or nothing is changed. Otherwise both stored settings are replaced, the bindings of
		/// all current devices are dropped, and each unit is inserted with its settings. The
		/// imported collection then becomes current.
		/// </summary>
		private async void importAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				UncheckAll();
				var ofDialog = new OpenFileDialog {DefaultExt = ".drscs", Filter = "Configuration (.drscs)|*.drscs"};
				if (ofDialog.ShowDialog() == true)
				{
					var configuration = ofDialog.FileName.FileDeserializeAs<SubsystemConfigurationSummary>();
					// The device list comes from the device types of the collection in use before
					// the import.
					var objects = await GetAllObjects(_subsystemCollection);
					var list = objects.SelectMany(o => o.EnumerateDevices()).ToArray();
					var hasWrongKey = false;
					foreach (var i in configuration.Key)
					{
						if (!list.Any(d => d.DeviceUniqueNumber == i.DeviceKey && d.DeviceType == i.DeviceType && d.Owner.Id == i.ObjectId))
						{
							hasWrongKey = true;
							break;
						}
					}
					if (hasWrongKey)
					{
						System.Windows.MessageBox.Show(Properties.Resources.SCS_WrongKey, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
					}
					else
					{
						await Task.Run(() =>
						{
							var sourceMetadata = new StoredData {Data = configuration.SubsystemCollection.ToByteArray(), Key = "SUBSYSTEMSETTINGS", Name = "SUBSYSTEMSETTINGS"};
							DataSourceAdapter.Current.SetStoredData(sourceMetadata);
						});
						await Task.Run(() =>
						{
							var sourceMetadata = new StoredData {Data = configuration.PdExpertSettings.SaveBinary(), Key = "PDEXPERTSETTINGS", Name = "PDEXPERTSETTINGS"};
							DataSourceAdapter.Current.SetStoredData(sourceMetadata);
						});
						foreach (var d in objects.SelectMany(o => o.EnumerateDevices()))
						{
							await Task.Run(() => SqlCommands.DropStandAloneBydevice(d.DeviceUniqueNumber));
						}
						foreach (var i in configuration.Units)
						{
							var insertedId = await Task.Run(() => SqlCommands.InsertStandAloneWithExternalRule(i.SubsystemExternalId, i.DeviceKey, new uint[0], i.ObjectId));
							var insert = new List<StandAloneSetting>();
							foreach (var s in i.Settings.Items)
							{
								insert.Add(new StandAloneSetting {IdStandAlone = insertedId, DataType = (int) s.Type, Value = s.Val, Key = s.Key});
							}
							if (insert.Count > 0)
							{
								await Task.Run(() => SqlCommands.SetStandAloneSettings(insert));
							}
						}
						_subsystemCollection = configuration.SubsystemCollection;
						Init();
						System.Windows.MessageBox.Show(Properties.Resources.Done, Title, MessageBoxButton.OK, MessageBoxImage.Information);
					}
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Both stored rule sets are read before the save dialog. After it, each device becomes a
		/// key entry, and each of its stored bindings becomes a unit holding the overrides matched
		/// by external rule id, device and object.
		/// </summary>
		private async void exportAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var config = new SubsystemConfigurationSummary();
				var data = DataSourceAdapter.Current.GetStoredData("SUBSYSTEMSETTINGS");
				if (data != null)
				{
					config.SubsystemCollection = SubsystemCollection.FromByteArray(data.Data);
				}
				data = DataSourceAdapter.Current.GetStoredData("PDEXPERTSETTINGS");
				if (data != null)
				{
					config.PdExpertSettings = PdExpertSettings.LoadBinary(data.Data);
				}
				var dialog = new SaveFileDialog {DefaultExt = ".drscs", Filter = "Configuration (.drscs)|*.drscs"};
				if (dialog.ShowDialog() == true)
				{
					var settings = SqlCommands.GetStandAloneSettings();
					foreach (var d in (await GetAllObjects(_subsystemCollection)).SelectMany(o => o.EnumerateDevices()))
					{
						config.Key.Add(new SubsystemConfigurationKey {DeviceKey = d.DeviceUniqueNumber, DeviceType = d.DeviceType, ObjectId = d.Owner.Id});
						var inits = SqlCommands.GetStandAlones(d.DeviceUniqueNumber, d.Owner.Id).Where(b => b.ExternalRuleId.HasValue);
						foreach (var i in inits)
						{
							var sub = new SubsystemConfigurationUnit {DeviceKey = d.DeviceUniqueNumber, ObjectId = d.Owner.Id, SubsystemExternalId = i.ExternalRuleId.Value};
							foreach (var s in settings.Where(s => (long) s.IdExternal == i.ExternalRuleId.Value && s.DeviceKey == d.DeviceUniqueNumber && s.ObjectId == d.Owner.Id))
							{
								var sett = new Jalvarel.Expert.Kernel.SettingsItem {Type = (TypeCode) s.DataType};
								sett.Key = s.Key;
								sett.Val = s.Value;
								sub.Settings.Items.Add(sett);
							}
							config.Units.Add(sub);
						}
					}
					config.FileSerializeAs(dialog.FileName);
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Unlike the Save command, this button asks before saving, then reloads the rules.
		/// </summary>
		private async void save_Click(object sender, RoutedEventArgs e)
		{
			if (await SaveStandAlones()) HandleSelection();
		}

		/// <summary>
		/// Opens the dialog that covers the settings of all subsystems in the current collection.
		/// </summary>
		private void allSubsystemSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				new SubsystemSettingsWindowAll(_subsystemCollection) {Owner = this}.ShowDialog();
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

	}
}
