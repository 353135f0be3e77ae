using System.Linq;
using System.Threading.Tasks;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// 3-D time-of-arrival location of a PD source in a part: the arrival times of a pulse on
    /// the sensors of the sensor pack are solved for the source point (LocationUnit3D), and the
    /// points are drawn in the part's cube with the sensors; the PRPD shows the channel of the
    /// first sensor. Without a device the data provider measures again and again (Loop) until
    /// IsAborted.
    /// </summary>
    internal class TOA3DWindowViewModel
    {
        private readonly PRPDControl _prpd;
        private PDSensorPack _sensorPack;
        private bool _isAborted;

        public TOA3DWindowViewModel(IPdDevice<IComplexPulse> device, PRPDControl prpd, ILocationPdDataProvider dataProvider)
        {
            Device = device;
            DataProvider = dataProvider;
            _prpd = prpd;
            SensorPack = new PDSensorPack();
        }

        public IPdDevice<IComplexPulse> Device { get; private set; }

        public ILocationPdDataProvider DataProvider { get; }

        public LocationUnit3D LocationUnit { get; private set; }

        public PDSensorPack SensorPack
        {
            get { return _sensorPack; }
            set
            {
                _sensorPack = value;
                LocationUnit = new LocationUnit3D(value);
            }
        }

        public bool IsBusy { get; set; }

        public bool CanStart { get; set; } = true;

        /// <summary>
        /// Setting it stops a measurement in progress through the data provider.
        /// </summary>
        public bool IsAborted
        {
            get { return _isAborted; }
            set
            {
                _isAborted = value;
                if (value)
                    DataProvider?.Abort();
            }
        }

        public async Task Calculate(Cube3D cube)
        {
            if (Device == null)
                return;
            var device = Device;
            var unit = LocationUnit;
            var result = await Task.Run(() => unit.Locate(device));
            cube.ModelSettings.Pack = unit.Pack;
            cube.Draw(unit.Pack.ToLocationData(), result.Result);
            var first = unit.Pack.Sensors.FirstOrDefault(s => s.IsChecked);
            var channel = first == null ? null : device.FirstOrDefault(c => c.Number == first.Channel);
            _prpd.SourceChannel = channel;
            _prpd.ItemsSource = channel;
        }

        public async Task Loop(Cube3D cube)
        {
            _isAborted = false;
            try
            {
                while (!IsAborted && DataProvider != null)
                {
                    var device = await DataProvider.StartMeasurement();
                    if (device == null || IsAborted)
                        break;
                    Device = device;
                    await Calculate(cube);
                }
            }
            finally
            {
                IsBusy = false;
                CanStart = true;
            }
        }

        public Task Export(string path)
        {
            var pack = SensorPack;
            return Task.Run(() => pack.FileSerializeAs(path));
        }
    }
}
