/*
 * Loads a report from the provider on a thread-pool task, lays it out as an A4 flow document with
 * header/footer pagination, writes it into an in-memory XPS package registered in PackageStore,
 * and shows it in the document viewer. Every refresh path (selection, F5, toolbar button, date
 * change, filter dialog) goes through RefreshAsync, then LoadReport under _asyncLock, then Fill,
 * AddAsFlow and AddAsFlowAsync; _isGenerating stops a second build from starting while one runs.
 * The first Fill adds toolbar buttons that render the same report content again to DOCX or PDF,
 * open it, or email it. The Description object carries the device keys, filters and optional
 * report date to every provider call. Temp files are tracked in a static collection that is
 * deleted when the host window closes.
 */
using CustomControls.WPF.Theme.Silver;
using JalvaRel.CommonObjects;
using JalvaRel.PdExpert;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools.Reports;
using Microsoft.Win32;
using netExtensionLib.net4.Wpf;
using netExtensionLib.Xps;
using PdfSharp.Pdf;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Interaction logic for DiagnosticReportViewer.xaml
    /// </summary>
    public partial class DiagnosticReportViewer : UserControl
    {
        #region fields
        /// <summary>
        /// Its change callback refreshes the report each time the value becomes true.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool),
            typeof(DiagnosticReportViewer), new FrameworkPropertyMetadata(false, IsSelectedChanged));
        /// <summary>
        /// Storage key under which loadMaster_Click saves the chosen Word master page.
        /// </summary>
        private const string MASTERPAGE = "MASTERPAGE";
        /// <summary>
        /// Shared by every instance. Files are added with keepFile false, so tempFiles.Delete
        /// removes them, which happens when the host window closes.
        /// </summary>
        private static readonly TempFileCollection tempFiles = new TempFileCollection(Path.GetTempPath());
        /// <summary>
        /// Makes sure the viewer toolbar is extended only on the first Fill.
        /// </summary>
        private bool _isBarLoaded = false;
        private ImageSourceConverter _converter = new ImageSourceConverter();
        private ReportDescriprion _description = new ReportDescriprion();
        private IReport _report;
        /// <summary>
        /// Captured in the constructor so report content built on another thread uses the UI
        /// thread's cultures.
        /// </summary>
        private Thread _uiThread;
        /// <summary>
        /// Set by AddAsFlow and cleared in AddAsFlowAsync's finally block; while it is true,
        /// further Fill calls skip rebuilding the document.
        /// </summary>
        private bool _isGenerating;
        /// <summary>
        /// The package behind this document lives in a MemoryStream, so it is disposed before each
        /// replacement.
        /// </summary>
        private XpsDocument _currentDocument = null;
        /// <summary>
        /// Names the PackageStore entry of the displayed XPS package. ConvertDocument gives it a
        /// new value on every build, and CloseAll sets it to Guid.Empty.
        /// </summary>
        private Guid _reportId = Guid.NewGuid();
        private DateTime _dateToCreateReport = DateTime.Now;
        #endregion

        #region ctor
        public DiagnosticReportViewer()
        {
            InitializeComponent();
            // The constructor runs on the dispatcher thread that owns the control.
            _uiThread = Thread.CurrentThread;
        }
        #endregion

        #region properties
        /// <summary>
        /// While this is null, Refresh and RefreshAsync load nothing, and EditToolbar adds no date
        /// or culture controls.
        /// </summary>
        public IReportProvider Provider { get; set; }

        public ReportDescriprion Description
        {
            get { return _description; }
            internal set { _description = value; }
        }

        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        /// <summary>
        /// Static, so every viewer shares one wait window.
        /// </summary>
        private static AsyncWindow<WaitWindow> WaitWindow { get; } = new AsyncWindow<WaitWindow>();
        #endregion

        #region public
        /// <summary>
        /// Holds _asyncLock so the document is not built while a background LoadReport is querying
        /// the provider. The lock is a Monitor, so re-entry from the same thread does not block.
        /// Errors are shown in a message box and are not rethrown.
        /// </summary>
        public void Fill(IReport report)
        {
            lock (_asyncLock)
            {
                _report = report;

                try
                {
                    if (!_isBarLoaded)
                    {
                        _isBarLoaded = true;
                        // The toolbar is built from the Provider set at the first Fill; a provider
                        // assigned later does not add the date or culture controls.
                        EditToolbar();
                    }
                    AddAsFlow(report);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Finds the lowest object whose internal devices include every permitted device in
        /// Description. The search starts at the first device's owner and climbs owners, at most 64
        /// levels. Example: devices A (owner X) and B (owner Y), where X and Y sit under P. X holds
        /// only A, so 1 of 2 matches and the search moves up. P holds both, so 2 of 2 match and P
        /// is returned. With no permitted devices, both counts are 0 and the first root is returned
        /// at once.
        /// </summary>
        public GeoObject GetCommonAncestor()
        {
            var l_devices = new List<Device>();
            var roots = DataSourceAdapter.Current.GetRootObjects();

            var l_ancestor = roots.FirstOrDefault();

            var owners = new List<GeoObject>();
            foreach (var key in Description.DeviceKeys)
            {
                // Unknown keys and devices the local role manager does not permit are left out of
                // the search.
                var dev = roots.LocateDevice(key);
                if (dev != null && LocalRoleManager.Current.IsDeviceIdPermitted(dev.Id))
                {
                    l_devices.Add(dev);
                    var owner = dev.Owner;
                    if (owner != null)
                        owners.Add(owner);
                }
            }

            if (l_devices.Count > 0)
            {
                if(l_devices[0].Owner!=null)
                    l_ancestor = l_devices[0].Owner;
            }

            var ids = l_devices.Select(i => i.Id);
            for (int i = 0; i < 64; i++)
            {
                var deids = l_ancestor.GetInternalDevices().Select(d => d.Id).Intersect(ids);
                if (deids.Count() == ids.Count())
                    break;

                // A top-level object ends the climb even when not every device was found beneath
                // it.
                if (l_ancestor.Owner == null)
                    break;

                l_ancestor = l_ancestor.Owner;
            }

            return l_ancestor;
        }

        /// <summary>
        /// Falls back to the first root object, or null when there are none.
        /// </summary>
        public GeoObject GetDeviceOwner(uint deviceKey)
        {
            var roots = DataSourceAdapter.Current.GetRootObjects();

            var device = roots.LocateDevice(deviceKey);
            if (device != null && device.Owner != null)
                return device.Owner;

            return roots.FirstOrDefault();
        }

        /// <summary>
        /// Shows the wait window centred on the host window and reloads. Errors from the load are
        /// caught inside RefreshAsync; the catch here handles failures such as ShowWaitWindow.
        /// </summary>
        public async Task Refresh()
        {
            try
            {
                // The wait window is closed in AddAsFlowAsync's finally block after the document
                // is built, and again here for paths that never reach it. Without a provider
                // nothing loads, so none is shown.
                if (Provider != null)
                    ShowWaitWindow();
                await RefreshAsync();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                WaitWindow.Close();
            }
        }
        #endregion

        #region private
        /// <summary>
        /// The image is loaded from the component resources of the named assembly, for example
        /// "Images/word.png" from JalvaRel.Server.Diagnostic.Tools.
        /// </summary>
        internal static ImageSource GetImageSourceFromResource(string psAssemblyName, string psResourceName)
        {
            var lsUri = "pack://application:,,,/" + psAssemblyName
                                                      + ";component/" + psResourceName;
            return BitmapFrame.Create(new Uri(lsUri, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Runs as async void from the property callback, so every exception is caught here and
        /// none reaches the dispatcher.
        /// </summary>
        internal async void IsSelectedChanged()
        {
            try
            {
                if (IsSelected)
                {
                    await Refresh();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A GUID file name keeps names unique in the shared temp folder. Registering the file puts
        /// it in the cleanup done on window close.
        /// </summary>
        private static string GetTempFileName(string extension)
        {
            var filename = Path.Combine(tempFiles.TempDir, $"{Guid.NewGuid()}.{extension}");
            tempFiles.AddFile(filename, false);
            return filename;
        }

        /// <summary>
        /// Unlike GetTempFileName, the caller picks the name, so the same name twice gives the same
        /// path.
        /// </summary>
        private static string GetTempFullFileName(string filename)
        {
            var fname = Path.Combine(tempFiles.TempDir, filename);
            tempFiles.AddFile(fname, false);
            return fname;
        }

        /// <summary>
        /// Static DependencyProperty callback that forwards to the instance method of the same
        /// name.
        /// </summary>
        private static void IsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var nUi = d as DiagnosticReportViewer;
            if (nUi != null)
                nUi.IsSelectedChanged();
        }

        /// <summary>
        /// Returns without work while a build is running. A throw here clears the flag; otherwise
        /// AddAsFlowAsync clears it.
        /// </summary>
        private void AddAsFlow(IReport report)
        {
            try
            {
                if (_isGenerating)
                    return;

                _isGenerating = true;

                // Detaches the viewer before AddAsFlowAsync disposes the previous XpsDocument. The
                // viewer stays empty if no new document is built.
                xpsDocumentViewer.Document = null;

                AddAsFlowAsync(report);
            }
            catch
            {
                _isGenerating = false;
            }
        }

        /// <summary>
        /// Centres the wait window on the host window. When the window is maximized, Left and Top
        /// hold the restored position, so the screen working area is used instead. Example: a
        /// maximized 1920-wide window on a screen whose working area starts at x=1920 gives left =
        /// 1920 + 960 = 2880.
        /// </summary>
        private void ShowWaitWindow()
        {
            var w = Window.GetWindow(this);
            double left, top;
            if(w.WindowState == WindowState.Maximized)
            {
                var screen = WpfScreen.GetScreenFrom(w);
                left = screen.WorkingArea.Left + w.ActualWidth * 0.5;
                top = screen.WorkingArea.Top + w.ActualHeight * 0.5;
            }
            else
            {
                left = w.Left + w.ActualWidth * 0.5;
                top = w.Top + w.ActualHeight * 0.5;
            }

            WaitWindow.ShowWindow(left, top);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, the UI thread when reached from Fill. Without
        /// a report or without any device key in Description, nothing is built. The finally block
        /// always clears _isGenerating and closes the wait window.
        /// </summary>
        private void AddAsFlowAsync(IReport report)
        {
            try
            {
                if (report != null && Description.DeviceKeys.Count > 0)
                {
                    DisposeCurrentDocument();
                    DocumentPaginator paginator;
                    _currentDocument = SaveXps(report, out paginator);
                    xpsDocumentViewer.Document = _currentDocument.GetFixedDocumentSequence();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK);
            }
            finally
            {
                _isGenerating = false;
                WaitWindow.Close();
            }
        }

        /// <summary>
        /// Casts to IDisposable and clears the field, so a second call does nothing.
        /// </summary>
        private void DisposeCurrentDocument()
        {
            IDisposable doc = _currentDocument;
            if (doc != null)
            {
                doc.Dispose();
                _currentDocument = null;
            }
        }

        /// <summary>
        /// The memorystream URI is both the PackageStore key and the XpsDocument Uri, so the
        /// viewer's pack URIs resolve to the in-memory package.
        /// </summary>
        private static Uri GetPackageName(Guid id)
        {
            return new Uri($"memorystream://{id}.xps");
        }

        /// <summary>
        /// False before InitializeComponent has created the viewer and whenever no document is
        /// attached.
        /// </summary>
        public bool HasDocument { get { return xpsDocumentViewer != null && xpsDocumentViewer.Document != null; } }

        /// <summary>
        /// With _reportId set to Guid.Empty, the next ConvertDocument finds no earlier package to
        /// remove.
        /// </summary>
        public void CloseAll()
        {
            xpsDocumentViewer.Document = null;
            CloseDocument();
            _reportId = Guid.Empty;
        }

        /// <summary>
        /// Disposes the document and closes and unregisters its package. Any failure is swallowed,
        /// so it can be called repeatedly.
        /// </summary>
        public void CloseDocument()
        {
            try
            {
                DisposeCurrentDocument();
                var uri = GetPackageName(_reportId);

                Package package = PackageStore.GetPackage(uri);
                if (package != null)
                {
                    package.Close();
                }
                PackageStore.RemovePackage(uri);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Order matters. The package left by the previous build is closed and removed under the
        /// old id, then a fresh id is registered with the new package before the XPS writer runs.
        /// The new id keeps the URI from matching one the viewer cached for an older document. The
        /// MemoryStream stays alive as long as the package is registered.
        /// </summary>
        private XpsDocument ConvertDocument(DocumentPaginator paginator)
        {
            var stream = new MemoryStream();
            Uri uri = GetPackageName(_reportId);

            Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite);
            Package p = PackageStore.GetPackage(uri);
            if (p != null)
            {
                p.Close();
            }
            PackageStore.RemovePackage(uri);

            _reportId = Guid.NewGuid();
            uri = GetPackageName(_reportId);
            PackageStore.AddPackage(uri, package);

            var doc = new XpsDocument(package, CompressionOption.NotCompressed);

            XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(doc);
            writer.Write(paginator);

            doc.Uri = uri;
            return doc;
        }

        /// <summary>
        /// The paginator is also returned to the caller, but only the XPS document is shown.
        /// </summary>
        private XpsDocument SaveXps(IReport report, out DocumentPaginator paginator)
        {
            paginator = GetPaginator(report);
            return ConvertDocument(paginator);
        }

        /// <summary>
        /// Builds an A4 flow document from PrintLayout.A4_1 and wraps it in the header/footer
        /// paginator before the provider writes into it. Content is added through a
        /// FlowExportDocument that holds both the document and the paginator.
        /// </summary>
        private DocumentPaginator GetPaginator(IReport report)
        {
            DocumentPaginator paginator;

            var doc = new FlowDocument
            {
                PageWidth = PrintLayout.A4_1.Size.Width,
                PageHeight = PrintLayout.A4_1.Size.Height,
                PagePadding = PrintLayout.A4_1.Margin,
                ColumnWidth = PrintLayout.A4_1.ColumnWidth
            };

            paginator = new HeaderFooterPaginator<BaseHeaderModel, BaseFooterModel>(1, doc, this);
            AddReportContent(report, new FlowExportDocument(doc, paginator));

            return paginator;
        }

        private delegate void ReportInvoker(IReport report);
        /// <summary>
        /// Writes nothing when the provider, the report, the common ancestor or its root is
        /// missing, so the export stays empty. The thread's cultures are copied from the UI thread
        /// so numbers and dates match the UI whatever thread calls this. Without a subdivision
        /// below the ancestor, the ancestor itself is passed as the model.
        /// </summary>
        private void AddReportContent(IReport state, IExportDocument doc)
        {
            if (Provider != null && state != null)
            {
                Thread.CurrentThread.CurrentCulture = _uiThread.CurrentCulture;
                Thread.CurrentThread.CurrentUICulture = _uiThread.CurrentUICulture;

                var l_ancestor = GetCommonAncestor();
                if (l_ancestor != null)
                {
                    var l_model = l_ancestor.FirstSubdivisionFromThis();
                    var l_region = l_ancestor.GetRoot(l_ancestor);

                    if (l_region != null)
                    {
                        Provider.Write(doc, state, l_region, l_model ?? l_ancestor, _description);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes Provider.LoadReport in LoadReport with document building in Fill.
        /// </summary>
        private readonly object _asyncLock = new object();

        /// <summary>
        /// Extends the viewer's built-in toolbar. Each Insert(0) puts the button in front, so the
        /// final order is Email, Save, Open, Refresh, then the viewer's own items, then a separator
        /// and the filter button. The date controls depend on Provider.CanCreateReportOnDate, and
        /// the culture button is added later from a background check.
        /// </summary>
        private void EditToolbar()
        {
            var toolbar = xpsDocumentViewer.FindVisualChild<ToolBar>();  //find xpsDocumentViewer top toolbar

            if (toolbar != null)
            {
                var bntRefresh = new Button
                {
                    Content = new Image
                    {
                        Height = 16,
                        Source = GetImageSourceFromResource("JalvaRel.Server.Diagnostic.Tools", "Images/Refresh-icon.png")
                    },
                    ToolTip = Properties.Resources.Refresh
                };

                var bntOpen = new Button
                {
                    Content = new Image
                    {
                        Margin = new Thickness(5, 0, 0, 0),
                        Height = 16,
                        Source = GetImageSourceFromResource("JalvaRel.Server.Diagnostic.Tools", "Images/word.png")
                    },
                    ToolTip = Properties.Resources.Show
                };

                var bntSave = new Button
                {
                    Content = new Image
                    {
                        Height = 16,
                        Source = GetImageSourceFromResource("JalvaRel.Server.Diagnostic.Tools", "Images/Save-icon.png")
                    },
                    ToolTip = Properties.Resources.Save
                };

                var bntEmail = new Button
                {
                    Content = new Image
                    {
                        Height = 16,
                        Source = GetImageSourceFromResource("JalvaRel.Server.Diagnostic.Tools", "Images/email.png")
                    },
                    ToolTip = Properties.Resources.Email
                };

                bntRefresh.Click += refresh_Click;
                bntOpen.Click += open_Click;
                bntSave.Click += export_Click;
                bntEmail.Click += Email_Click;

                toolbar.Items.Insert(0, bntRefresh);
                toolbar.Items.Insert(0, bntOpen);
                toolbar.Items.Insert(0, bntSave);
                toolbar.Items.Insert(0, bntEmail);

                toolbar.Items.Add(new Separator());

                var bntFilters = new Button
                {
                    Content = new Image
                    {
                        Height = 16,
                        Source = GetImageSourceFromResource("JalvaRel.Server.Diagnostic.Tools", "Images/filterOn.png")
                    },
                    ToolTip = Properties.Resources.Filters
                };

                bntFilters.Click += filter_Click;
                toolbar.Items.Add(bntFilters);

                if (Provider != null)
                {
                    if (Provider.CanCreateReportOnDate)
                    {
                        toolbar.Items.Add(new Separator());

                        var lblOnTime = new CheckBox
                        {
                            Content = Properties.Resources.ValuesOnDate
                        };

                        lblOnTime.Unchecked += Check_Unchecked;

                        // CanCreateReportOnDate has no change notification, so in practice only
                        // checkbox-to-property updates happen. Unchecking clears the report date
                        // and refreshes.
                        lblOnTime.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CanCreateReportOnDate))
                        {
                            Source = this,
                            Mode = BindingMode.TwoWay
                        });

                        toolbar.Items.Add(lblOnTime);

                        var datetime = new DatePicker
                        {
                            Margin = new Thickness(5, 0, 0, 0),
                            SelectedDate = DateTime.Now,
                            BorderThickness = new Thickness(0),
                            VerticalAlignment = VerticalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                        };

                        // The date picker is enabled only while the checkbox is checked.
                        datetime.SetBinding(IsEnabledProperty, new Binding(nameof(CheckBox.IsChecked))
                        {
                            Source = lblOnTime,
                        });

                        // A TwoWay binding sets the target from the source at first, so
                        // SelectedDate shows DateToCreateReport (set when the control was
                        // constructed) in place of the value given above.
                        datetime.SetBinding(DatePicker.SelectedDateProperty, new Binding(nameof(DateToCreateReport))
                        {
                            Source = this,
                            Mode = BindingMode.TwoWay,
                        });

                        // The picker refreshes only when the checkbox is checked; otherwise the
                        // chosen date is just kept.
                        datetime.SelectedDateChanged += Time_SelectedDateChanged;

                        toolbar.Items.Add(datetime);
                    }

                    if (Provider is IReportProviderCulture provider && provider.CanCreateForCulture)
                    {
                        // The culture collection is counted on a thread-pool task. The button is
                        // then added through the Dispatcher because the toolbar belongs to the UI
                        // thread. It appears only when more than one culture exists.
                        Task.Factory.StartNew((state) =>
                        {
                            if (Provider is IReportProviderCulture p && p.CanCreateForCulture && ReportCultureCollection.Items.Count > 1)
                            {
                                Dispatcher.BeginInvoke(new Action<ToolBar>(CreateBtn), toolbar);
                            }
                        }, toolbar);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the report to a timestamped DOCX in the temp folder and opens the modal email
        /// window with it. The file is deleted in the finally block once the dialog closes, even on
        /// error, so the window must be done with it before returning.
        /// </summary>
        private void Email_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fname = Path.Combine(Path.GetTempPath(), Properties.Resources.EmailSubjectDefault + " " + DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss") + ".docx");
                try
                {
                    SaveDocx(fname);

                    var w = new EmailWindow(fname)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    w.ShowDialog();
                }
                finally
                {
                    if (File.Exists(fname))
                        File.Delete(fname);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. Errors are swallowed, so a failure just
        /// leaves the button out.
        /// </summary>
        private void CreateBtn(ToolBar bar)
        {
            try
            {
                bar.Items.Add(new Separator());

                var bntCulture = new Button
                {
                    Content = Properties.Resources.ReportForCulture
                };

                bntCulture.Click+=Culture_Click;

                bar.Items.Add(bntCulture);
            }
            catch { }
        }

        /// <summary>
        /// Sets the busy indicator and hands the current culture and the chosen culture to a
        /// background task that builds the report for that culture.
        /// </summary>
        private void Culture_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = new ReportCultureWindow()
                {
                    Owner = Window.GetWindow(this),
                };

                if (w.ShowDialog() == true)
                {
                    indicator.IsBusy = true;
                    Task.Factory.StartNew(CreateReportForCultureAsync, new Tuple<System.Globalization.CultureInfo, System.Globalization.CultureInfo>(Thread.CurrentThread.CurrentCulture, w.SelectedCulture));
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The report is loaded and prepared on the background thread. The window is then shown on
        /// the UI thread with both cultures switched to the chosen one, and the finally block
        /// restores the original culture and calls PdExpert.SetDefaultName. The busy-indicator
        /// reset is queued after the window operation and runs through the dialog's message loop.
        /// </summary>
        private void CreateReportForCultureAsync(object state)
        {
            try
            {
                var values = state as Tuple<System.Globalization.CultureInfo, System.Globalization.CultureInfo>;
                if (values != null)
                {
                    if (Provider is IReportProviderCulture p)
                    {
                        var k = p.GetReportProviderForCulture(values.Item1, values.Item2, p.LoadReport(Description));
                        k.PrepareReport(Description);

                        Dispatcher.BeginInvoke(new Action<IReportProviderCulture, CultureInfo>((pr, c) =>
                        {
                            try
                            {
                                Thread.CurrentThread.CurrentCulture = values.Item2;
                                Thread.CurrentThread.CurrentUICulture = values.Item2;

                                var w = new CulrureReportWindow(pr, c, Description)
                                {
                                    Owner = Window.GetWindow(this),
                                };

                                w.ShowDialog();
                            }
                            catch (Exception exc)
                            {
                                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                Thread.CurrentThread.CurrentCulture = values.Item1;
                                Thread.CurrentThread.CurrentUICulture = values.Item1;
                                JalvaRel.PdExpert.PdExpert.SetDefaultName();
                            }
                        }), k, values.Item2);
                    }
                }
            }
            catch (Exception exc)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// Clears the report date and reloads.
        /// </summary>
        private async void Check_Unchecked(object sender, RoutedEventArgs e)
        {
            _description.TimeToGenerate = null;
            await Refresh();
        }

        /// <summary>
        /// Copies the picked date into the description before reloading.
        /// </summary>
        private async void Time_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CanCreateReportOnDate)
            {
                _description.TimeToGenerate = DateToCreateReport;
                await Refresh();
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; the toolbar checkbox writes to it
        /// through its binding.
        /// </summary>
        public bool CanCreateReportOnDate { get; set; }
        public DateTime DateToCreateReport { get => _dateToCreateReport; set => _dateToCreateReport = value; }

        /// <summary>
        /// The filter window edits _description directly. After OK, RefreshAsync reloads without
        /// showing the wait window.
        /// </summary>
        private async void filter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = new ReportFilterWindow(_description)
                {
                    Owner = Window.GetWindow(this)
                };

                if (w.ShowDialog() == true)
                {
                    await RefreshAsync();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for a target file, with the timestamp as the default name. A .docx extension writes
        /// a Word document; any other extension writes a PDF.
        /// </summary>
        private void export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_report != null)
                {
                    var fd = new SaveFileDialog()
                    {
                        FileName = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
                        DefaultExt = ".pdf",
                        AddExtension = true,
                        Filter = "PDF|*.pdf|Word Document|*.docx"
                    };

                    if (fd.ShowDialog() == true)
                    {
                        var ext = Path.GetExtension(fd.FileName);
                        if (ext == ".docx")
                        {
                            SaveDocx(fd.FileName);
                        }
                        else
                        {
                            if (_report != null)
                            {
                                SavePdf(fd.FileName);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renders a fresh paginator into a maximally compressed XPS package in memory. After the
        /// package is disposed, PdfSharp reads the same stream back and renders page by page. The
        /// counter moves only for non-null pages, so page indexes stay consecutive.
        /// </summary>
        private void SavePdf(string filename)
        {
            var paginator = GetPaginator(_report);

            using (var stram = new MemoryStream())
            {
                using (var package = Package.Open(stram, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (var doc = new XpsDocument(package, CompressionOption.Maximum))
                    {
                        var writer = new XpsSerializationManager(new XpsPackagingPolicy(doc), false);

                        writer.SaveAsXaml(paginator);
                        writer.Commit();
                    }
                }

                using (var doc = PdfSharp.Xps.XpsModel.XpsDocument.Open(stram))
                {
                    using (var output = new PdfDocument())
                    {
                        var converter = new PdfSharp.Xps.XpsConverter(output, doc);
                        var docm = doc.GetDocument();
                        int i = 0;
                        foreach (var page in docm.Pages)
                        {
                            if (page != null)
                            {
                                var pdfPage = converter.CreatePage(i);
                                converter.RenderPage(pdfPage, i);

                                i++;
                            }
                        }

                        // Document-info metadata is set before saving.
                        output.Info.Elements.SetString("/Producer", "JALVAREL");
                        output.Info.Elements.SetString("/Creator", string.Format("{0} ({1})", "Jalvarel", "1.0"));

                        output.Save(filename);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the chosen Word file's bytes under MASTERPAGE, then rebuilds the displayed report
        /// through Fill if one is loaded.
        /// </summary>
        private void loadMaster_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fd = new OpenFileDialog()
                {
                    DefaultExt = ".docx",
                    Filter = string.Format("{0} (.docx)|*.docx", Properties.Resources.MSWordDocument)
                };

                if (fd.ShowDialog() == true)
                {
                    DataSourceAdapter.Current.SetStoredData(new StoredData
                    {
                        Key = MASTERPAGE,
                        Data = File.ReadAllBytes(fd.FileName),
                        Name = "blank.docx"
                    });

                    if (_report != null)
                    {
                        Fill(_report);
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The file name comes from a resource format with a timestamp. The file is written to the
        /// temp folder and started so the system opens it with its associated program. It is not
        /// registered in tempFiles, so window-close cleanup leaves it in place.
        /// </summary>
        private void open_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fname = string.Format(Properties.Resources.DiagnosticResultFilename, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));
                fname = Path.Combine(Path.GetTempPath(), fname);

                SaveDocx(fname);

                var process = new Process
                {
                    StartInfo = { FileName = fname }
                };
                process.Start();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void refresh_Click(object sender, RoutedEventArgs e)
        {
            await Refresh();
        }

        /// <summary>
        /// Runs the provider load on the thread pool, then resumes on the caller's context, so Fill
        /// runs on the UI thread. Load errors are shown in a message box; without a provider
        /// nothing happens.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (Provider != null)
            {
                try
                {
                    var task = Task.Run(() =>
                    {
                        return LoadReport();
                    });

                    var report = await task;
                    Fill(report);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Properties.Resources.ReportLoadingError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Holds _asyncLock so provider loading does not overlap Fill.
        /// </summary>
        private IReport LoadReport()
        {
            lock (_asyncLock)
            {
                return Provider.LoadReport(_description);
            }
        }

        /// <summary>
        /// Writes the last loaded report into a new Word export document through the same
        /// AddReportContent path as the viewer, then saves it. The export is disposed even when
        /// writing fails.
        /// </summary>
        private void SaveDocx(string filename)
        {
            using (var doc = new DocXExportDocumentcs(string.Empty, filename, null))
            {
                AddReportContent(_report, doc);
                doc.Save();
            }
        }

        /// <summary>
        /// Deletes every file registered in the shared collection and ignores any failure.
        /// </summary>
        private void TryCleanupTemp()
        {
            try
            {
                tempFiles.Delete();
            }
            catch { }
        }

        /// <summary>
        /// F5 gives the same reload as the toolbar Refresh button.
        /// </summary>
        private async void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
                await Refresh();
        }

        /// <summary>
        /// Ties temp-file cleanup to the host window's closing. Without a host window, nothing is
        /// subscribed.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var parent = Window.GetWindow(this);
            if (parent != null)
            {
                parent.Closing += window_Closing;
            }
        }

        /// <summary>
        /// Unsubscribes itself before cleanup and swallows all errors, so closing the window is
        /// never blocked.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                var w = sender as Window;
                if (w != null)
                {
                    w.Closing -= window_Closing;
                }

                TryCleanupTemp();
            }
            catch { }
        }

        #endregion
    }
}
