/*
 * Builds a model of which subsystems apply to each device of each geographic object, for a report.
 * Load works on a copy of the static subsystem list. It walks every non-blank object with devices
 * and joins each device's stand-alone rules to subsystems by external id. Each matching
 * subsystem's threshold settings are collected, with values replaced by stored stand-alone
 * settings where one matches. Subsystems that could fit a device but have no bound rule are added
 * as disabled entries, giving a tree of SubObject, SubDevice, SubObjectItem and SubsystemThreshold
 * whose children keep a reference to their owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalvaRel.CommonObjects;
using JalvaRel.Data.Standard;
using JalvaRel.Reporting;
using Jalvarel.Expert.Kernel;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class SubsystemReport : IReport
    {
        /// <summary>
        /// Filled by Load; an object is kept only if it ends up with at least one device.
        /// </summary>
        private readonly List<SubObject> _objects = new List<SubObject>();
        private SubsystemCollection _collection;

        public SubsystemCollection Collection
        {
            get { return _collection; }
            set { _collection = value; }
        }

        internal List<SubObject> Objects
        {
            get { return _objects; }
        }

        public void Load(CultureInfo culture)
        {
            // Without a static list Load returns early, leaving Collection and Objects as they
            // were.
            if (StaticSubsystemList.Items == null)
                return;
            // The serialize and deserialize round trip yields a separate instance, so initializing
            // expressions for this culture works on that instance rather than on the static list
            // object.
            _collection = StaticSubsystemList.Items.StringSerializeAs().StringDeserializeAs<SubsystemCollection>();
            _collection.InitializeExpressions(culture);
           
            var roots = DataSourceAdapter.Current.GetRootObjects();

            // Read once and reused for every device and rule below.
            var standAloneSettings = SqlCommands.GetStandAloneSettings();

            // Flattens each root into its internal objects with devices; blank ones are skipped.
            foreach (var o in roots.SelectMany(i=> i.GetInternalObjectWithDevices()))
            {
                if (o.IsBlank)
                    continue;
                var item = new SubObject
                {
                    Source = o
                };

                foreach (var device in o.Devices)
                {
                    // Only stand-alones with an external rule id take part; each pairs with every
                    // subsystem of equal ExternalId, so one subsystem can yield an item per
                    // matching stand-alone.
                    var query = from s in SqlCommands.GetStandAlones(device.DeviceUniqueNumber, o.Id).Where(s => s.ExternalRuleId != null)
                                join subSystem in _collection.Subsystems on s.ExternalRuleId.Value equals subSystem.ExternalId
                                select new {Binding = s, Subsystem = subSystem};

                    var subDevice = new SubDevice(item)
                    {
                        Source = device
                    };

                    // The device is added even when no rule matches, so any object with a device
                    // passes the Items.Count check at the end.
                    item.Items.Add(subDevice);

                    foreach (var s in query)
                    {
                        var subItem = new SubObjectItem(subDevice)
                        {
                            Source = s.Subsystem
                        };

                        // Only settings in Threshold mode become thresholds; each starts from the
                        // setting's own value as text, with null becoming an empty string.
                        foreach (SettingsItem st in s.Subsystem.Settings.Items.Where(i => i.Mode == SettingMode.Threshold))
                        {
                            var subsystemThreshold = new SubsystemThreshold(st)
                            {
                                Name = s.Subsystem.Expressions.ParseGet(st.Name),
                                Value = st.Value + ""
                            };

                            subItem.Threshoplds.Add(subsystemThreshold);
                        }

                        // Pairs each threshold with stored settings of the same Key, then keeps
                        // only those stored for this stand-alone and this device.
                        var joinedTresholds =
                            subItem.Threshoplds.Join(standAloneSettings, a => a.Owner.Key, b => b.Key,
                                (a, b) => new {a, b})
                                .Where(
                                    a => a.b.IdStandAlone == s.Binding.Id && a.b.DeviceKey == device.DeviceUniqueNumber)
                                .Select(a => new { T = a.a, O = a.b });

                        foreach (var pair in joinedTresholds)
                        {
                            try
                            {
                                // The stored value is converted through the setting; if that
                                // throws, the default set above stays.
                                pair.T.Value = pair.T.Owner.GetValue(pair.O.Value) + "";
                            }
                            catch
                            {
                            }
                        }


                        subDevice.Items.Add(subItem);
                    }

                    // Subsystems selectable for the device's DeviceType are compared with items
                    // already built by reference to the same Subsystem object.
                    var subSystems = _collection.Subsystems.Where(i => i.Bindings.CanSelectForDevice(device.DeviceType));

                    foreach (var subsystem in subSystems)
                    {
                        if (subDevice.Items.Any(i => i.Source == subsystem))
                            continue;

                        // An unbound subsystem is added, marked disabled, only when one of its
                        // Condition or Range bindings has an item whose DeviceType equals the
                        // device's Type.
                        if (subsystem.Bindings.Items.Where(
                            i => i.Type == DataBindingType.Condition || i.Type == DataBindingType.Range)
                            .SelectMany(i => i.Items)
                            .Any(i =>
                                 i.DeviceType == device.Type))
                        {
                            subDevice.Items.Add(new SubObjectItem(subDevice)
                            {
                                IsDisebled = true,
                                Source = subsystem
                            });
                        }
                    }

                }

                // Objects without devices get no SubDevice and are dropped here.
                if(item.Items.Count > 0)
                {
                    _objects.Add(item);
                }
            }
        }

        /// <summary>
        /// The report always claims content and is never dynamic; Time returns the current time on
        /// each read.
        /// </summary>
        public bool HasContent { get { return true; } }
        public DateTime Time { get { return DateTime.Now; } }
        public bool IsDynamic { get { return false; } }

        internal class SubObject
        {
            public GeoObject Source { get; set; }
            public List<SubDevice> Items { get { return _items; } }

            private readonly List<SubDevice> _items = new List<SubDevice>();
        }

        /// <summary>
        /// One device under a SubObject, holding both its rule-bound and its disabled subsystem
        /// items.
        /// </summary>
        internal class SubDevice
        {
            private readonly List<SubObjectItem> _items = new List<SubObjectItem>();

            public SubDevice(SubObject owner)
            {
                Owner = owner;
            }

            public Device Source { get; set; }

            public SubObject Owner { get; private set; }

            public List<SubObjectItem> Items { get { return _items; } }

            /// <summary>
            /// True as soon as any item's subsystem Group equals the argument; false for an empty
            /// list.
            /// </summary>
            public bool ContansSubGroup(string group)
            {
                foreach (var item in Items)
                {
                    if (item.Source.Group == group)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// One subsystem on one device; IsDisebled is set for entries added from device-type
        /// bindings, not from a stand-alone rule.
        /// </summary>
        internal class SubObjectItem
        {
            private bool _isDisebled;

            private readonly List<SubsystemThreshold> _threshoplds = new List<SubsystemThreshold>();

            public SubObjectItem(SubDevice owner)
            {
                Owner = owner;
            }

            public SubDevice Owner { get; private set; }
            public Subsystem Source { get; set; }
            public bool IsDisebled 
            {
                get
                {
                    return _isDisebled;
                }
                set
                {
                    _isDisebled = value; 
                }
            }
            public List<SubsystemThreshold> Threshoplds
            {
                get
                {
                    return _threshoplds;
                }
            }
        }

        /// <summary>
        /// A threshold setting with a display name parsed through the subsystem's expressions and
        /// its value as text.
        /// </summary>
        internal class SubsystemThreshold
        {
            public SubsystemThreshold(SettingsItem owner)
            {
                Owner = owner;
            }

            public SettingsItem Owner { get; private set; }

            public string Name { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// A threshold named Limit with value 5 renders as Limit: 5.
            /// </summary>
            public override string ToString()
            {
                return Name + ": " + Value;
            }
        }


    }
}
