using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// The settings of online tests (online-test-settings.xml in the working directory): the values shown as trends,
    /// the test instruments, the templates and the selected one, the PD channel tested, how many seconds the trends
    /// keep, and the device register holding the winding temperature.
    /// </summary>
    public class OnlineTestSettings
    {
        public List<int> AvailableTrends { get; set; } = new List<int>();

        public List<OnlineTestDevice> Deices { get; set; } = new List<OnlineTestDevice>();

        public ObservableCollection<OnlineTestTemplate> Templates { get; set; } = new ObservableCollection<OnlineTestTemplate>();

        public Guid SelectedTemplate { get; set; }

        public int SelectedPdChannel { get; set; }

        public int TrendSpanSec { get; set; } = 600;

        public ushort WindingTemperatureAddress { get; set; }
    }
}
