/*
 * Window that shows GPS and GLONASS satellites for a portable device on two skyplot controls. A
 * background task reads satellite info through the device's info handler, and a one-second timer
 * then repeats the read. Results are marshalled to the UI thread and merged into two long-lived
 * group objects bound to the skyplots, which are then reset. Closing disposes the timer on a pool
 * task under the same lock as the reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using JalvaRel.Configuration;
using JalvaRel.Data.Processing;
using JalvaRel.Data.Standard;
using Odyssey;
using System.Management;

namespace Privilix.Portable
{
    public partial class SateliteWindow : Window
    {
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000);
        private readonly object _lock = new object();
        private Battery.IDeviceComplexInfo _handler;
        private readonly Battery.SateliteGroup _gps = new Battery.SateliteGroup { Group = Battery.SateliteGroupType.GPS };
        private readonly Battery.SateliteGroup _glonass = new Battery.SateliteGroup { Group = Battery.SateliteGroupType.GLONASS };
        private DataModel.PortableDevice _device;

        public SateliteWindow(DataModel.PortableDevice device)
        {
            _device = device;
            _handler = Battery.DeviceInfoManager.GetHandler(device);
            // Thrown before InitializeComponent, so no window content is built for device types
            // without an info handler.
            if (_handler == null)
            {
                throw new ArgumentException("Can't read satelite info for this device type!");
            }
            InitializeComponent();

            _timer.Elapsed += _timer_Elapsed;
            System.Threading.Tasks.Task.Factory.StartNew(ReadSateliteInfo);
            this.skyplotGps.Value = _gps;
            this.skyplotGlonass.Value = _glonass;
        }

        public Battery.SateliteGroup Gps
        {
            get { return _gps; }
        }
        public Battery.SateliteGroup Glonass
        {
            get { return _glonass; }
        }

        void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ReadSateliteInfo();
        }

        void ReadSateliteInfo()
        {
            lock (_lock)
            {
                try
                {
                    // The timer is stopped during a read and restarted in finally, so reads never
                    // overlap and the next one starts a second after the previous ends, even a
                    // failed one. The lock also keeps Dispose from running mid-read.
                    _timer.Stop();
                    var info = _handler.GetSateliteInfo(_device);
                    if (info != null)
                    {
                        // The handler call runs off the UI thread; only the merge into the bound
                        // groups runs on the dispatcher.
                        Dispatcher.BeginInvoke(new Action<Battery.SateliteInfo>(this.SyncSateliteInfo), info);
                    }
                }
                catch { }
                finally
                {
                    _timer.Start();
                }
            }
        }

        void SyncSateliteInfo(Battery.SateliteInfo info)
        {
            try
            {
                SyncSateliteGroup(info.Groups.FirstOrDefault(s => s.Group == Battery.SateliteGroupType.GPS), _gps);
                SyncSateliteGroup(info.Groups.FirstOrDefault(s => s.Group == Battery.SateliteGroupType.GLONASS), _glonass);
                this.skyplotGps.Reset();
                this.skyplotGlonass.Reset();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Merges in place so the skyplots keep the same objects. Entries with Id above 0 are added
        /// in Id order or have signal, position and activity updated, then entries whose Id no
        /// longer appears are removed. A missing group leaves the collection unchanged.
        /// </summary>
        void SyncSateliteGroup(Battery.SateliteGroup newItems, Battery.SateliteGroup collection)
        {
            if (newItems == null)
            {
                return;
            }
            collection.UsedSatelites = newItems.UsedSatelites;
            foreach (var i in newItems.Items.Where(j => j.Id > 0).OrderBy(j => j.Id))
            {
                var old = collection.Items.FirstOrDefault(j => j.Id == i.Id);
                if (old == null)
                {
                    collection.Items.Add(i);
                }
                else
                {
                    old.Signal = i.Signal;
                    old.Elevation = i.Elevation;
                    old.Azimuth = i.Azimuth;
                    old.IsActive = i.IsActive;
                }
            }
            foreach (var i in collection.Items.ToArray())
            {
                if (!newItems.Items.Any(j => j.Id == i.Id))
                {
                    collection.Items.Remove(i);
                }
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Dispose runs on a pool task, so closing does not wait for a read that holds the
            // lock.
            System.Threading.Tasks.Task.Factory.StartNew(this.Dispose);
        }
        void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    _timer.Dispose();
                }
                catch
                {

                }

            }
        }
    }
}
