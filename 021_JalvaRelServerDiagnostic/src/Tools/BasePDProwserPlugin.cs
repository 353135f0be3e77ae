/*
 * Opens a signal browser window for one device measurement and fills it from stored raw data items
 * that are loaded in the background. Show builds the window and a PDBrowserContext, starts
 * StartLoadData on a thread-pool task, and shows the still-empty window at once. StartLoadData
 * fetches channel names, the signals through the virtual GetPdDevice, and the line objects, then
 * posts ShowWindow or ShowError to the owner's dispatcher. Raw items are sorted by their Type
 * codes into a custom block, pulse blocks, a source block, a matrix block and a descriptor;
 * subclasses change these codes through the virtual properties and hooks. The Done event is raised
 * at the end of each of the success, no-data and exception paths, and PDBrowserContext carries the
 * state between those steps.
 */
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Data;
using static JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using static JalvaRel.Data.DefaultHandlers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Subclasses adjust behaviour through the virtual members: DeviceType, the block-type codes,
    /// SetupNeeded, IsMaximized, IsLocationEnabled, Toa3dAllowed and the GetCustomBlocks,
    /// ValidatePulseBlocks, GetPdDevice and GetDistObjects hooks.
    /// </summary>
    public class BasePDProwserPlugin : IIndependantSignalDetailsBrowser
    {
        /// <summary>
        /// Fraction of the primary screen's width and height used for a window that is not
        /// maximized; for example, 1920 x 1080 gives 1344 x 756.
        /// </summary>
        const double DEFAULTSCALE = 0.7;
        /// <summary>
        /// Splits a packed item's Data into blocks with BlockCompressor.GetBlocks and wraps each
        /// block as a separate item marked decompressed. Each item copies the device id and times
        /// from the source and takes its Type from the block. Ids run 0, 1, 2 and so on in block
        /// order, which is the order the pulse-block selector later sorts by.
        /// </summary>
        public static List<RawDataItem> GetRawDataItems(RawDataItem source)
        {
            List<RawDataItem> l = new List<RawDataItem>();
            uint n = 0;
            foreach (Block b in BlockCompressor.GetBlocks(source.Data))
            {
               l.Add(new RawDataItem()
                {
                    Id = n++,
                    Data = b.Data,
                    DeviceId = source.DeviceId,
                    IsDecompressed = true,
                    Savetime = source.Savetime,
                    Starttime = source.Starttime,
                    Type = b.Type
                });
            }
            return l;
        }

        /// <summary>
        /// Builds signals the same way as GetPdDevice, but for the device types in the switch it
        /// first unpacks a packed type-3 item. Unlike GetPdDevice, it does not require a pulse
        /// block or a matrix block before calling Items.GetSignals. It returns null when there is
        /// no non-empty type-0 block or when ValidatePulseBlocks rejects the pulse blocks.
        /// </summary>
        public IPdDevice<IComplexPulse> LoadDeviceData(long deviceId, DateTime savetime)
        {
            // Device settings are requested only when the subclass sets SetupNeeded.
            RawDataMode tt = SetupNeeded ? RawDataMode.SettingsIncluded : RawDataMode.DataOnly;
            IEnumerable<RawDataItem> items = DataSourceAdapter.Current.GetRawDataItem(deviceId, savetime, true, tt);
            switch (DeviceType)
            {
                case "PDAnalyzer":
                case "GIS-DM":
                case "TDMM3F":
                case "CDR":
                case "MDR":
                    {
                        // When a type-3 item exists, the whole item set is replaced by the blocks
                        // unpacked from it, so the other loaded items are no longer considered;
                        // when there is none, the items stay as loaded.
                        var ucdata = items.
                            FirstOrDefault(b => b.Type == 3);
                        if (ucdata != null)
                        {
                            items = GetRawDataItems(ucdata);
                        }
                    }
                    break;
            }
            // The first type-0 item with data is the required custom block; type-0 items with null
            // or empty data are skipped.
            var CustomBlock = items.
                FirstOrDefault(b => b.Type == 0 && b.Data != null && b.Data.Length > 0);
            // Pulse blocks are items of type 1 or of the OldPulseBlock code (3 by default), sorted
            // by Id so the data list passed on keeps that order.
            var PxBlocks = items.
                Where(b => b.Type == 1 || b.Type == OldPulseBlock).
                OrderBy(b => b.Id);
            // The this. prefix selects the block-type property, because the bare name here would
            // refer to the local variable being declared.
            var SourceBlock = items.
                Where(b => b.Type == this.SourceBlock).
                Select(b => b.Data).
                FirstOrDefault();

            // The descriptor is the first item whose Type is above 65535, or null if there is
            // none.
            var PdDescriptor = items.
                Where(b => b.Type > 65535).
                Select(d => d.Data).
                FirstOrDefault();
            var MatrixBlock = items.
                Where(b => b.Type == this.MatrixBlock).
                Select(d => d.Data).
                FirstOrDefault();
            if (CustomBlock != null && PxBlocks != null && ValidatePulseBlocks(PxBlocks))
            {
                return Items.GetSignals(
                DeviceType,
                CustomBlock.Data,
                PxBlocks.Select(b => b.Data).ToList(),
                PdDescriptor,
                SourceBlock,
                MatrixBlock,
                GetCustomBlocks(items));
            }
            return null;
        }

        /// <summary>
        /// Нужнали загружать настройки устройства
        /// </summary>
        public virtual bool SetupNeeded
        {
            get
            {
                return false;
            }
        }

        public bool IsTypeBased => true;

        /// <summary>
        /// Copied onto the browser window in Show; several subclasses turn it off.
        /// </summary>
        public virtual bool IsLocationEnabled => true;

        /// <summary>
        /// Показ сигнала
        /// </summary>
        public void Show(object caller, SignalBrowserContext context)
        {

            // Nothing opens unless the caller is a DependencyObject; the caller becomes the anchor
            // for the window owner and the owner in the context, whose dispatcher later receives
            // the results.
            DependencyObject source = caller as DependencyObject;
            if (source != null)
            {
                // The title joins a resource text, the measurement time and the device name, using
                // "~" when the name is null or empty.
                PdBrowser browser = new PdBrowser(null, context, null)
                {
                    Title = string.Format("{0} {1} ({2})", Properties.Resources.MeasureFrom, context.Time, string.IsNullOrEmpty(context.DeviceName) ? "~" : context.DeviceName),
                    IsLocationEnabled=IsLocationEnabled,
                };
                Window owner = source as Window;
                // The owner is the caller itself if it is a window; otherwise it is the window
                // that contains the caller.
                browser.Owner = (owner == null) ? Window.GetWindow(source) : owner;
                browser.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // For plugins that do not open maximized, and a context with no saved WindowScale,
                // the window starts in the normal state at DEFAULTSCALE of the primary screen, and
                // the context records IsMaximized as false.
                if (!IsMaximized)
                {
                    if ((context != null) && (!context.WindowScale.HasValue))
                    {
                        browser.WindowState = WindowState.Normal;
                        browser.Width = SystemParameters.PrimaryScreenWidth * DEFAULTSCALE;
                        browser.Height = SystemParameters.PrimaryScreenHeight * DEFAULTSCALE;
                        context.IsMaximized = IsMaximized;
                    }
                }
                PDBrowserContext c = new PDBrowserContext(source, context, null) { Window = browser ,Plugin=this};
                // Loading runs on a thread-pool task with c as its state. The window is shown
                // right away and receives its data only when StartLoadData posts ShowWindow back
                // to the owner's dispatcher.
                System.Threading.Tasks.Task.Factory.StartNew((s) => StartLoadData(s), c);
                browser.Show();
            }
        }

        public virtual bool Toa3dAllowed => false;

        public virtual bool IsMaximized => true;

        /// <summary>
        /// Получение объектов делиниации
        /// </summary>
        protected virtual List<DistObject> GetDistObjects(SignalBrowserContext context)
        {
            try
            {
                // Switches on the context's device type, not on this plugin's DeviceType. For the
                // listed types it fetches all line objects and keeps those with at least one
                // segment on this device. Any other type, and any exception, gives null.
                switch (context.DeviceType)
                {
                    case "PDAnalyzer":
                    case "DIMLOC":
                    case "GIS-DM":
                    case "CDR":
                        {
                            var l = DataSourceAdapter.Current.GetDistObjects(null);
                            if (l != null)
                            {
                                l = l.Where(o => o.Segments.Any(s => s.DeviceId == context.DeviceId)).ToList();
                            }
                            return l;
                        }
                    default:
                        {
                            return null;
                        }
                }

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Type codes matched by the block selectors; overriding one changes which items each
        /// selector picks up.
        /// </summary>
        public virtual int SourceBlock => 2;

        public virtual int MatrixBlock => 4;

        public virtual int OldPulseBlock => 3;
        /// <summary>
        /// Hook for extra blocks, passed as the last argument to Items.GetSignals; the base returns
        /// null.
        /// </summary>
        public virtual List<SignalHandlerDataBlock> GetCustomBlocks(
            IEnumerable<RawDataItem> items)
        {
            return null;
        }

        /// <summary>
        /// Hook that can reject the ordered pulse blocks, which makes loading return null; the base
        /// accepts every set.
        /// </summary>
        public virtual bool ValidatePulseBlocks(IEnumerable<RawDataItem> items)
        {
            return true;
        }
        /// <summary>
        /// Default loader, called by StartLoadData on the background thread. It fetches items for
        /// the context's device and time, including settings when SetupNeeded is set, and selects
        /// blocks as LoadDeviceData does but without unpacking. It returns null unless there is a
        /// non-empty type-0 block, at least one pulse block or a matrix block, and
        /// ValidatePulseBlocks accepts the pulse blocks.
        /// </summary>
        public virtual IPdDevice<IComplexPulse> GetPdDevice(SignalBrowserContext context)
        {
            IEnumerable<RawDataItem> items;
            if (SetupNeeded)
            {
                items = DataSourceAdapter.Current.GetRawDataItem(context.DeviceId, context.Time, true,
                    RawDataMode.SettingsIncluded);
            }
            else
            {
                items = DataSourceAdapter.Current.GetRawDataItem(context.DeviceId, context.Time, true,
                    RawDataMode.DataOnly);
            }
            var CustomBlock = items.
                FirstOrDefault(b => b.Type == 0 && b.Data != null && b.Data.Length > 0);
            var PxBlocks = items.
                Where(b => b.Type == 1 || b.Type == OldPulseBlock).
                OrderBy(b => b.Id);
            var SourceBlock = items.
                Where(b => b.Type == this.SourceBlock).
                Select(b => b.Data).
                FirstOrDefault();
            var PdDescriptor = items.
                Where(b => b.Type > 65535).
                Select(d => d.Data).
                FirstOrDefault();
            var MatrixBlock = items.
                Where(b => b.Type == this.MatrixBlock).
                Select(d => d.Data).
                FirstOrDefault();
            if (CustomBlock != null && PxBlocks != null)
            {
                // With neither pulse blocks nor a matrix block, null is returned, and
                // StartLoadData then leads to the no-data message in ShowError.
                if(PxBlocks.Any()||MatrixBlock!=null)
                {
                    if (ValidatePulseBlocks(PxBlocks))
                    {
                        return Items.GetSignals(
                        DeviceType,
                        CustomBlock.Data,
                        PxBlocks.Select(b => b.Data).ToList(),
                        PdDescriptor,
                        SourceBlock,
                        MatrixBlock,
                        GetCustomBlocks(items));
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Raised when a load attempt ends: on the UI thread from ShowWindow and ShowError, or on
        /// the loader's task thread when loading throws.
        /// </summary>
        public event EventHandler Done;

        /// <summary>
        /// Закгрузка данных сигнала
        /// </summary>
        private void StartLoadData(object state)
        {
            // Runs on the task thread; every window update is posted to the owner's dispatcher
            // instead of being done here.
            PDBrowserContext c = state as PDBrowserContext;
            if (c != null)
            {
                try
                {
                    c.ChannelNames = GetChannelNames(c.Context);
                    var el = GetPdDevice(c.Context);
                    // Line objects are loaded only after signals were found.
                    if (el != null)
                    {
                        c.Pulses = el;
                        c.LineInfo = GetDistObjects(c.Context);
                        c.Owner.Dispatcher.BeginInvoke(new Action<object>((s) => ShowWindow(s)), c);
                    }
                    else
                    {
                        c.Owner.Dispatcher.BeginInvoke(new Action<object>((s) => ShowError(s)), c);
                    }
                }
                catch (Exception ex)
                {
                    // Done is raised before the message appears. The blocking Invoke makes this
                    // thread wait until the user closes the message box.
                    OnDone();
                    c.Owner.Dispatcher.Invoke(new Action<Exception>(
                        (error) =>
                        {
                            MessageBox.Show(error.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        }), ex);
                }
            }
        }


        /// <summary>
        /// Builds an id-to-name map of the device's channels from SqlCommands.GetChannelNamesById,
        /// casting keys to int, keeping the first name for a repeated id and skipping empty names.
        /// For example, (1,"A"), (1,"B"), (2,"") gives {1:"A"}. Any exception yields an empty map,
        /// so the result is never null.
        /// </summary>
        public static Dictionary<int,string> GetChannelNames(SignalBrowserContext args)
        {
            try
            {
                Dictionary<int, string> dic = new Dictionary<int, string>();
                foreach (var pair in SqlCommands.GetChannelNamesById(args.DeviceId))
                {
                    if (!dic.ContainsKey((int)pair.Key) && !string.IsNullOrEmpty(pair.Value))
                    {
                        dic.Add((int)pair.Key,pair.Value);
                    }
                }
                return dic;
            }
            catch
            {
                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Показ ошибки
        /// </summary>
        private void ShowError(object state)
        {
            PDBrowserContext context = state as PDBrowserContext;
            if (context != null)
            {
                try
                {
                    // Runs on the UI thread: the empty browser opened by Show is closed before the
                    // no-data message, which takes its title from the owner's window.
                    context.Window.Close();
                    MessageBox.Show(Properties.Resources.NoPDData, Window.GetWindow(context.Owner).Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, Window.GetWindow(context.Owner).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    OnDone();
                }
            }
        }

        /// <summary>
        /// Показ 
        /// </summary>
        private void ShowWindow(object state)
        {
            PDBrowserContext context = state as PDBrowserContext;
            if (context != null)
            {
                try
                {
                    // Hands the window the source object, the loaded signals and the whole context
                    // (channel names, line objects and plugin), then calls TryShow(false); Done
                    // follows whether or not this succeeds.
                    context.Window.SourceObject = context.Context.SourceObject;
                    context.Window.Pulses = context.Pulses;
                    context.Window.SourceData = context;
                    context.Window.TryShow(false);
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, Window.GetWindow(context.Owner).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    OnDone();
                }
            }
        }

        private void OnDone()
        {
            if (Done != null)
            {
                Done(this, new EventArgs());
            }
        }

        /// <summary>
        /// Default device type; it decides the unpacking branch in LoadDeviceData and is passed to
        /// Items.GetSignals.
        /// </summary>
        public virtual string DeviceType => "TDMM3F";
    }



    /// <summary>
    /// State carried from Show to the loader task and back to the UI-thread handlers. Pulses starts
    /// as null and is set by the loader, which also sets ChannelNames and LineInfo.
    /// </summary>
    public class PDBrowserContext
    {
        public DependencyObject Owner;
        public IPdDevice<IComplexPulse> Pulses;
        private List<RawDataItem> _blocks = new List<RawDataItem>();
        public PDBrowserContext(DependencyObject owner, SignalBrowserContext context, IPdDevice<IComplexPulse> pulses)
        {
            Owner = owner;
            Context = context;
            Pulses = pulses;
        }
        public SignalBrowserContext Context { get; }
        public List<DistObject> LineInfo { get; set; }
        public PdBrowser Window { get; set; }
        public Dictionary<int, string> ChannelNames { get; set; }
        public List<RawDataItem> Blocks
        {
            get
            {
                return _blocks;
            }
            set
            {
                _blocks = value;
            }
        }

        public BasePDProwserPlugin Plugin { get; set; }
    }

}
