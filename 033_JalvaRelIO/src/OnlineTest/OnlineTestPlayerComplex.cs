using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using JalvaRel.IO.F73;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// An online test recording: the live frames (&lt;ticks&gt;.msrt, RuntimePlayer) and beside them the test (&lt;ticks&gt;.msot):
    /// XML &lt;OnlineTest created="ticks"&gt; holding the OnlineTestSettings and, per frame time, the values of the test
    /// (&lt;values time="ticks"&gt;&lt;value key=".." value=".."/&gt;...&lt;/values&gt;).
    /// Recording: made over the live storage in a temporary folder, AppendAsync takes each frame and the values that came
    /// new with it, SaveToAsync puts both files into a folder, named by CreationTime. Playback: made over the two
    /// files, LoadAsync starts PdPlayer; as its frames come, the values recorded up to them go into Storage
    /// (NewStorageValues); FillStorageAsync puts all of them there at once.
    /// </summary>
    public class OnlineTestPlayerComplex : IDisposable
    {
        private readonly string _testFile;
        private readonly string _recordingFile;
        private readonly RuntimePlayer _recorder;
        private readonly Dictionary<int, DateTime> _recorded = new Dictionary<int, DateTime>();
        private SortedList<DateTime, List<OnlineTestStoredValue>> _values = new SortedList<DateTime, List<OnlineTestStoredValue>>();
        private DateTime _fed = DateTime.MinValue;
        private bool _saved;

        /// <summary>
        /// A recording over the live storage, kept in folder until SaveToAsync.
        /// </summary>
        public OnlineTestPlayerComplex(OnlineTestSettings settings, OnlineTestValueStorage storage, string folder)
        {
            Settings = settings;
            Storage = storage;
            CreationTime = DateTime.Now;
            _recorder = new RuntimePlayer(folder, CreationTime);
            _recordingFile = _recorder.Filename;
        }

        /// <summary>
        /// The playback of a recording and its test file.
        /// </summary>
        public OnlineTestPlayerComplex(string recordingFile, string testFile)
        {
            _recordingFile = recordingFile;
            _testFile = testFile;
        }

        public OnlineTestSettings Settings { get; private set; }

        public OnlineTestValueStorage Storage { get; } = new OnlineTestValueStorage();

        public DateTime CreationTime { get; private set; }

        public RuntimePlayer PdPlayer { get; private set; }

        /// <summary>
        /// The values recorded at a time, handed on as the playback passes it.
        /// </summary>
        public event EventHandler<(DateTime timestamp, List<OnlineTestStoredValue> values)> NewStorageValues;

        public Task LoadAsync()
        {
            return Task.Run(() =>
            {
                var test = XElement.Load(_testFile);
                CreationTime = new DateTime(long.Parse(test.Attribute("created").Value, CultureInfo.InvariantCulture));
                using (var reader = test.Element(nameof(OnlineTestSettings)).CreateReader())
                    Settings = (OnlineTestSettings)new XmlSerializer(typeof(OnlineTestSettings)).Deserialize(reader);
                _values = new SortedList<DateTime, List<OnlineTestStoredValue>>();
                foreach (var values in test.Elements("values"))
                {
                    _values[new DateTime(long.Parse(values.Attribute("time").Value, CultureInfo.InvariantCulture))] = values.Elements("value")
                        .Select(v => new OnlineTestStoredValue { Type = (int)v.Attribute("key"), Value = (double)v.Attribute("value") })
                        .ToList();
                }
                PdPlayer = new RuntimePlayer(_recordingFile, true);
                PdPlayer.NewDataObtained += Feed;
            });
        }

        /// <summary>
        /// Every recorded value into Storage.
        /// </summary>
        public Task FillStorageAsync()
        {
            return Task.Run(() =>
            {
                foreach (var entry in _values)
                {
                    foreach (var value in entry.Value)
                        Storage.Append(value.Value, entry.Key, value.Type);
                }
            });
        }

        /// <summary>
        /// Records the frame and the values of the storage that are newer than the ones recorded.
        /// </summary>
        public Task AppendAsync(MonitorDataObtainedEventArgs e)
        {
            return Task.Run(() =>
            {
                lock (_values)
                {
                    _recorder.Append(e);
                    foreach (var value in Storage.Values.Values)
                    {
                        if (value.Trend.IsEmpty)
                            continue;
                        var time = value.Trend.Keys.Max();
                        if (_recorded.TryGetValue(value.Key, out var last) && last >= time || !value.Trend.TryGetValue(time, out var point))
                            continue;
                        _recorded[value.Key] = time;
                        if (!_values.TryGetValue(time, out var values))
                            _values[time] = values = new List<OnlineTestStoredValue>();
                        values.Add(new OnlineTestStoredValue { Type = value.Key, Value = point });
                    }
                }
            });
        }

        /// <summary>
        /// Puts the recording (indexed) and its test file into folder.
        /// </summary>
        public Task SaveToAsync(string folder)
        {
            return Task.Run(() =>
            {
                lock (_values)
                {
                    _recorder.Convert();
                    _recorder.Dispose();
                    var name = Path.Combine(folder, CreationTime.Ticks.ToString(CultureInfo.InvariantCulture));
                    File.Move(_recordingFile, name + ".msrt");
                    var settings = new XDocument();
                    using (var writer = settings.CreateWriter())
                        new XmlSerializer(typeof(OnlineTestSettings)).Serialize(writer, Settings);
                    new XElement("OnlineTest",
                        new XAttribute("created", CreationTime.Ticks),
                        settings.Root,
                        _values.Select(entry => new XElement("values",
                            new XAttribute("time", entry.Key.Ticks),
                            entry.Value.Select(v => new XElement("value", new XAttribute("key", v.Type), new XAttribute("value", v.Value))))))
                        .Save(name + ".msot");
                    _saved = true;
                }
            });
        }

        /// <summary>
        /// The values recorded up to the frame go into Storage; after a jump back they go on from the frame.
        /// </summary>
        private void Feed(object sender, MonitorDataObtainedEventArgs e)
        {
            var time = e.Descriptor.Time;
            if (time < _fed)
                _fed = time.AddTicks(-1);
            foreach (var entry in _values.Where(v => v.Key > _fed && v.Key <= time).ToList())
            {
                foreach (var value in entry.Value)
                    Storage.Append(value.Value, entry.Key, value.Type);
                NewStorageValues?.Invoke(this, (entry.Key, entry.Value));
            }
            _fed = time;
        }

        public void Dispose()
        {
            PdPlayer?.Dispose();
            if (_recorder != null)
            {
                _recorder.Dispose();
                if (!_saved && File.Exists(_recordingFile))
                    File.Delete(_recordingFile);
            }
        }
    }
}
