/*
 * Holds the configured subsystems, attaches a processor plugin to each one and runs them for a
 * single caller. Initialize needs a DataAdapter. It disposes every subsystem, then creates a
 * processor for each subsystem whose ProcessorType matches the full name of a loaded
 * ISubsystemProcessor type, and resets expression values. Execute runs subsystems in dependency
 * waves. A subsystem runs only after every subsystem it binds to has an entry in the shared output
 * dictionary, and its own output is then added to that dictionary. Stored state locks are applied
 * to the report and to channel states afterwards. The whole collection is saved and loaded as XML
 * text through the serialization helpers.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using JalvaRel.Reporting;
using netExtensionLib.Xml;
using netExtensionLib.Plugin;
using System.Text;
using System.Globalization;
using System.ComponentModel;
using System.IO;

namespace Jalvarel.Expert.Kernel
{
	public class SubsystemCollection : IDisposable, INotifyPropertyChanged
	{
        public const string SUBSYSTEMCOLLECTIONKEY = "SUBSYSTEMSETTINGS";

        ObservableCollection<Subsystem> _subsystems = new ObservableCollection<Subsystem>();
        ExternalDeviceSignalBindingCollection _externalBindings = new ExternalDeviceSignalBindingCollection();

        /// <summary>
        /// The same encoding is used by ToByteArray and FromByteArray, so bytes written by one
        /// decode in the other.
        /// </summary>
        static readonly Encoding ENCODING = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        /// <summary>
        /// A culture name that InitializeExpressions() applies to every subsystem's expressions.
        /// Null or empty leaves each subsystem's own culture unchanged.
        /// </summary>
        private string _forceUseCulture;
        private ISubsysyemDataAdapter _dataAdapter;

        public string Version { get; set; }

        public ObservableCollection<Subsystem> Subsystems
        {
            get { return _subsystems; }
            set { _subsystems = value; }
        }

        public string ForceUseCulture
        {
            get
            {
                return _forceUseCulture;
            }
            set
            {
                _forceUseCulture = value;
                OnPropertyChanged("ForceUseCulture");
            }
        }

        /// <summary>
        /// Kept out of XML serialization, so it must be set after loading. Initialize throws
        /// without it, and Execute hands it to every processor input.
        /// </summary>
        [XmlIgnore]
        public ISubsysyemDataAdapter DataAdapter
        {
            get
            {
                return _dataAdapter;
            }
            set
            {
                _dataAdapter = value;
            }
        }

        /// <summary>
        /// Not serialized; it is assigned at run time.
        /// </summary>
        [XmlIgnore]
        public ExternalDeviceSignalBindingCollection ExternalBindings
        {
            get
            {
                return _externalBindings;
            }
            set
            {
                _externalBindings = value;
                OnPropertyChanged("ExternalBindings");
            }
        }

        /// <summary>
        /// Turns ForceUseCulture into a CultureInfo and then resets every subsystem's expressions.
        /// For an unknown culture name the CultureInfo constructor throws, and the catch ends the
        /// call before any values are reset.
        /// </summary>
        public void InitializeExpressions()
        {
            try
            {
                CultureInfo culture = null;
                if (!string.IsNullOrEmpty(_forceUseCulture))
                {
                    culture = new System.Globalization.CultureInfo(_forceUseCulture);
                }

                InitializeExpressions(culture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null culture keeps each subsystem's current expression culture but still resets its
        /// values. Each subsystem has its own try block, so one failing subsystem does not stop the
        /// others from being reset.
        /// </summary>
        public void InitializeExpressions(CultureInfo culture)
        {
            try
            {
                foreach (Subsystem s in _subsystems)
                {
                    try
                    {
                        if (culture != null)
                        {
                            s.Expressions.Culture = culture;
                        }

                        s.Expressions.ResetValues();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds all processors from the plugin types found in the top directory only.
        /// Subsystems are disposed first, so processors from an earlier call are released before
        /// new ones are attached.
        /// </summary>
        public void Initialize()
        {
            if (_dataAdapter == null)
            {
                throw new Exception("Data adapter is NULL");
            }

            foreach (Subsystem s in _subsystems)
            {
                s.Dispose();
            }

            var types = PluginLoader.Current.LoadTypes(typeof(ISubsystemProcessor), SearchOption.TopDirectoryOnly);
            foreach (Subsystem s in _subsystems)
            {
                try
                {
                    // Matching uses the exact full type name. A subsystem with no matching type is
                    // skipped and gets no new processor here.
                    var e = types.FirstOrDefault(t => t.FullName == s.ProcessorType);
                    if (e == null)
                    {
                        continue;
                    }

                    s.Processor = Activator.CreateInstance(e) as ISubsystemProcessor;
                    s.Processor.Initialize(s);
                    s.Expressions.ResetValues();
                }
                catch
                {
                    // A failure while creating or initializing a processor disposes only that
                    // subsystem, and the loop moves on to the next one.
                    s.Dispose();
                }
            }
            // Runs last, so the forced culture is applied after processor initialization, followed
            // by one more value reset.
            InitializeExpressions();
        }

        /// <summary>
        /// The first wave is every subsystem with no unresolved subsystem bindings. The used list
        /// records each executed subsystem, so none runs twice in one call.
        /// </summary>
        public SubsystemCollectionOutput Execute(CallerInfo info)
        {
            SubsystemCollectionOutput result = new SubsystemCollectionOutput(info);
            // Also exposes the adapter through the caller info, which processors receive as
            // MInput.CallerInformation.
            info.DataAdapter = DataAdapter;
            var used = new List<Subsystem>();
            ExecuteRecursive(info, result.Result,
                SubsystemsThatCanBeResolved(info, result.Result, used), used, info.EnabledSubsysyemKeys);

            var locks = DataAdapter.GetStateLocks(info.DeviceUniqueKey, info.EnabledChannels);
            // The report is reordered before OverrideChannelStates runs. The group header state
            // therefore comes from processor states and lock states, not from the overridden
            // channel values.
            result.ReorderReport(this, locks, info);

            if ((locks != null) && (locks.Count > 0))
            {
                OverrideChannelStates(result, locks);
            }

            return result;
        }

        /// <summary>
        /// Writes locked channel states into outputs. Non-empty outputs of State-type subsystems
        /// are preferred; only when there are none are all non-empty outputs patched. A lock with
        /// State 0 or below changes nothing here. Example: a lock on channel 3 with State 2 sets
        /// ChannelStates[3] to 2 on each selected output that has channel 3, and SetState is then
        /// called on every selected output.
        /// </summary>
        private static void OverrideChannelStates(SubsystemCollectionOutput output, List<ExpertStateLock> stateLocks)
        {
            try
            {
                List<MOutput> outputItems = new List<MOutput>(output.Result.Values.Where(v => (!v.IsEmpty) && (v.Input.Subsystem.Type == SubsystemType.State)));
                if (outputItems.Count == 0)
                {
                    outputItems.AddRange(output.Result.Values.Where(v => !v.IsEmpty));
                }

                foreach (var val in outputItems)
                {
                    foreach (var l in stateLocks)
                    {
                        if ((l.State > 0) && (val.ChannelStates.ContainsKey(l.Channel)))
                        {
                            val.ChannelStates[l.Channel] = l.State;
                        }
                    }
                    val.SetState();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lazily yields subsystems that are not in used, have a processor, and whose prerequisites
        /// are met. Every distinct Subsystem binding value must already be a key in output.
        /// Intersect yields distinct values, so the count test means all of them are present.
        /// Example: bindings A and B with output keys {A} give 1 &lt; 2, so the subsystem waits for
        /// a later wave.
        /// </summary>
        IEnumerable<Subsystem> SubsystemsThatCanBeResolved(
            CallerInfo info, Dictionary<string, MOutput> output, List<Subsystem> used)
        {
            var subsystems = output.Select(o => o.Key).ToArray();
            foreach (var r in _subsystems.Except(used))
            {
                if (r.Processor == null)
                {
                    continue;
                }

                var s = r.Bindings.Items.Where(i => i.Type == DataBindingType.Subsystem).
                    Select(b => b.Value).Distinct().ToArray();
                if ((s.Length == 0) || (subsystems.Intersect(s).Count() >= s.Length))
                {
                    // A subsystem with Device bindings also needs at least one bound device item
                    // whose DeviceType equals the caller's, or it is never yielded.
                    if (r.Bindings.Items.Any(i => i.Type == DataBindingType.Device))
                    {
                        if (!r.Bindings.Items.Where(i => i.Type == DataBindingType.Device).
                            SelectMany(d => d.Items).Any(i => i.DeviceType == info.DeviceType))
                        {
                            continue;
                        }
                    }

                    yield return r;
                }
            }
        }

        /// <summary>
        /// Executes one wave in ReportOrder, then recurses on whatever the new outputs unlock, and
        /// stops when a wave unlocks nothing. OrderBy buffers all candidates before the loop body
        /// runs, so adding to used inside the loop does not change the current wave.
        /// </summary>
        void ExecuteRecursive(CallerInfo info, Dictionary<string, MOutput> output,
                                IEnumerable<Subsystem> subsystems, List<Subsystem> used, IEnumerable<string> enabled)
        {
            foreach (var s in subsystems.OrderBy(s => s.ReportOrder))
            {
                used.Add(s);
                MInput i = new MInput() { CallerInformation = info, DataAdapter = _dataAdapter, Output = output,
                                                                        Subsystem = s, SubsystemCollection=this };
                MOutput op;
                // Subsystems that are disabled or not requested still get an empty output entry,
                // so subsystems bound to them can still resolve.
                if (enabled.Contains(s.Key) && s.IsEnabled)
                {
                    op = s.Processor.Execute(i);
                }
                else
                {
                    op = new MOutput(i) { IsEmpty = true };
                }

                // A processor that returns null is treated like a disabled subsystem.
                if (op == null)
                {
                    op = new MOutput(i) {IsEmpty = true };
                }
                // When two subsystems share a key, the first output is kept.
                if (!output.ContainsKey(s.Key))
                {
                    output.Add(s.Key, op);
                }
            }


            var other = SubsystemsThatCanBeResolved(info, output, used);
            if (other.Any())
            {
                ExecuteRecursive(info, output, other, used, enabled);
            }
        }

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

        public void Dispose()
        {
            foreach (Subsystem s in _subsystems)
            {
                s.Dispose();
            }
        }

        public byte[] ToByteArray()
        {
            return ENCODING.GetBytes(this.StringSerializeAs<SubsystemCollection>());
        }

        public static SubsystemCollection FromByteArray(byte[] data)
        {
            return ENCODING.GetString(data).StringDeserializeAs<SubsystemCollection>();
        }

        public static SubsystemCollection FromFile(string path)
        {
            return path.FileDeserializeAs<SubsystemCollection>();
        }
    }
}
