using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// The 3-D pulse cloud of a device: one Cloud3DControl tab per enabled channel, or one tab
    /// with every channel when IsJoined, each pulse with a waveform placed by its phase,
    /// equivalent time length (ns) and bandwidth (MHz). With IsFiltered only pulses that pass the
    /// filters are drawn. With IntermeasureSelection the channel last chosen in any cloud is
    /// selected again.
    /// </summary>
    public partial class PDCloudComplex : UserControl
    {
        private static int lastSelectedChannel = -1;

        private IPdDevice<IComplexPulse> _itemsSource;

        public PDCloudComplex()
        {
            InitializeComponent();
        }

        public bool IsJoined { get; set; }

        public bool IntermeasureSelection { get; set; }

        public bool Force120Shift { get; set; }

        public Dictionary<int, string> ChannelNames { get; set; }

        public long DeviceId { get; set; }

        public IPdExpertResultProvider PdExpertResultProvider { get; set; }

        public bool IsFiltered { get; set; }

        public bool IsAmpInNc { get; set; }

        public IPdDevice<IComplexPulse> ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                Reset();
            }
        }

        /// <summary>
        /// Rebuilds the tabs from ItemsSource with the current settings.
        /// </summary>
        public void Reset()
        {
            mainTab.Items.Clear();
            if (_itemsSource == null)
                return;
            var channels = _itemsSource.Where(c => c.IsEnabled).OrderBy(c => c.Number).ToList();
            if (IsJoined)
                AddTab(-1, string.Join(", ", channels.Select(GetName)), channels.SelectMany(c => c));
            else
                foreach (var channel in channels)
                    AddTab(channel.Number, GetName(channel), channel);
            var selected = mainTab.Items.OfType<TabItem>().FirstOrDefault(t => IntermeasureSelection && (int)t.Tag == lastSelectedChannel);
            mainTab.SelectedItem = selected ?? mainTab.Items.OfType<TabItem>().FirstOrDefault();
        }

        internal static List<Plot3DInput> GetCloud(IEnumerable<IComplexPulse> pulses, bool filtered)
        {
            var data = new List<Plot3DInput>();
            foreach (var pulse in pulses.Where(p => !filtered || p.CanUsePulse()))
                if (PulseTimeFrequency.TryGet(pulse, out var t, out var f))
                    data.Add(new Plot3DInput { Period = pulse.Phase, Phase = t, Amp = f });
            return data;
        }

        private string GetName(PdChannel<IComplexPulse> channel)
        {
            return ChannelNames != null && ChannelNames.TryGetValue(channel.Number, out var name)
                ? name : $"{Properties.Resources.Channel} {channel.Number + 1}";
        }

        private void AddTab(int channel, string name, IEnumerable<IComplexPulse> pulses)
        {
            var cloud = new Cloud3DControl { Text = name };
            mainTab.Items.Add(new TabItem { Header = name, Tag = channel, Content = cloud });
            cloud.Append(GetCloud(pulses, IsFiltered), 0, 360, null, null, null, null);
        }

        private void mainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mainTab.SelectedItem is TabItem tab && (int)tab.Tag >= 0)
                lastSelectedChannel = (int)tab.Tag;
        }
    }
}
