/*
 * Opens the detail signal browser for a device type. Show displays a modal loading window while
 * StartLoadData reads the raw data on a background task. The header item is deserialized into
 * device parameters, which turn the ordered data cycles into an AcousticDevice. On success
 * ShowWindow closes the loading window and opens LM6SignalBrowser modally. When there is no header
 * or no cycles, ShowNoData closes it and reports missing data. LM6Browser reads LM6 parameters;
 * ADMBrowser overrides the type name and reads ADM9 parameters instead.
 */
using Novacode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using System.Windows.Controls;
using System.Windows;
using JalvaRel.Data.LM6;
using JalvaRel.Data;
using System.Windows.Threading;
using JalvaRel.Data.ADM9;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Charts;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class LM6Browser : IIndependantSignalDetailsBrowser
    {
        public void Show(object caller, SignalBrowserContext context)
        {
            // Callers that are not DependencyObjects get nothing shown. The owner is the caller
            // itself when it is a window, otherwise the window containing it. ShowDialog blocks
            // here until the background path closes the loading window.
            if (caller is DependencyObject dep)
            {
                var owner = caller as Window ?? Window.GetWindow(dep);
                var w = new LoadingWindow() { Owner = owner };
                Task.Factory.StartNew(StartLoadData, new Tuple<DependencyObject, SignalBrowserContext, Window>(dep, context, w));
                w.ShowDialog();
            }
        }

        /// <summary>
        /// Data items with Type above 1 are treated as cycles and passed as (Type, Data) pairs in
        /// Id order. Returns null when there are none, which StartLoadData reports as no data.
        /// </summary>
        protected virtual AcousticDevice GetData(IEnumerable<RawDataItem> data, byte[] header, string deviceType)
        {
            var h = header.Deserialize<JalvaRel.Data.LM6.stParameters>();
            var cycles = data.Where(i => i.Type > 1).OrderBy(i => i.Id).Select(i => new Tuple<int, byte[]>(i.Type, i.Data));
            if (cycles.Any())
                return h.GetData(cycles);
            return null;
        }

        /// <summary>
        /// Runs synchronously on the caller's UI thread; the message box is titled with the
        /// caller's window title.
        /// </summary>
        private void ShowNoData(DependencyObject parent, Window window)
        {
            parent.Dispatcher.Invoke(new Action<DependencyObject, Window>((DependencyObject p, Window w) =>
            {
                w.Close();
                MessageBox.Show(Properties.Resources.NoPDData, Window.GetWindow(p).Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }), parent, window);
        }

        /// <summary>
        /// Item4 is the loading window, closed first; the browser then opens modally with the
        /// caller's window as owner. Any failure while opening it is ignored.
        /// </summary>
        private void ShowWindow(Tuple<DependencyObject, SignalBrowserContext, AcousticDevice, Window> args)
        {
            try
            {
                args.Item4.Close();
                var owner = (args.Item1 as Window) ?? Window.GetWindow(args.Item1);
                new LM6SignalBrowser(args.Item2.DeviceId, args.Item2.Time, DeviceType, args.Item3) { Owner = owner }.ShowDialog();
            }
            catch
            {

            }
        }

        /// <summary>
        /// State is the caller, the browser context and the loading window, in that order.
        /// Exceptions only close the loading window.
        /// </summary>
        private void StartLoadData(object state)
        {
            try
            {
                if (state is Tuple<DependencyObject, SignalBrowserContext, Window> args)
                {
                    var data = DataSourceAdapter.Current.GetRawDataItem(args.Item2.DeviceId, args.Item2.Time, true, RawDataMode.Detail);
                    var header = data.Where(b => b.Type == (int)RawDataType.Header).Select(b => b.Data).FirstOrDefault();
                    if (header == null)
                    {
                        ShowNoData(args.Item1, args.Item3);
                        return;
                    }
                    else
                    {
                        var dev = GetData(data, header, DeviceType);
                        if (dev == null)
                        {
                            ShowNoData(args.Item1, args.Item3);
                            return;
                        }
                        // The result is posted to the caller's dispatcher because windows must be
                        // created and closed on the UI thread.
                        args.Item1.Dispatcher.BeginInvoke(new Action<Tuple<DependencyObject, SignalBrowserContext, AcousticDevice, Window>>(ShowWindow), new Tuple<DependencyObject, SignalBrowserContext, AcousticDevice, Window>(args.Item1, args.Item2, dev, args.Item3));
                    }
                }
            }
            catch
            {
                if (state is Tuple<DependencyObject, SignalBrowserContext, Window> a)
                    a.Item1.Dispatcher.BeginInvoke(new Action(() => { if (a.Item3.IsVisible) a.Item3.Close(); }));
            }
        }

        public bool IsTypeBased => true;

        /// <summary>
        /// Type name passed to the browser window; ADMBrowser overrides it together with GetData.
        /// </summary>
        public virtual string DeviceType => "TDMM6LOC";
    }
    public class ADMBrowser : LM6Browser
    {
        public override string DeviceType => "ADM9";

        protected override AcousticDevice GetData(IEnumerable<RawDataItem> data, byte[] header, string deviceType)
        {
            var h = header.Deserialize<JalvaRel.Data.ADM9.stParameters>();
            var cycles = data.Where(i => i.Type > 1).OrderBy(i => i.Id).Select(i => new Tuple<int, byte[]>(i.Type, i.Data));
            if (cycles.Any())
                return h.GetData(cycles);
            return null;
        }
    }
}
