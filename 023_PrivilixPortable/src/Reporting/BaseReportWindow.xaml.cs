/*
 * Shows a FlowDocument as a paged A4 preview with header and footer, and exports that preview as
 * PDF or .docx. The constructor sets the page geometry and stores the header text. Window_Loaded
 * then wraps the document in a HeaderFooterPaginator and renders it into an in-memory XPS package
 * registered in PackageStore. It shows the resulting fixed document in documentViewer, and only
 * then adds the export buttons to the viewer's toolbar. The PDF path reads whatever the viewer
 * holds, while the .docx path is handed to DocxExporter; Window_Closed unregisters the package
 * under the URI that ConvertDocument used.
 */
using System;
using System.IO;
using System.Linq;

using System.Text.RegularExpressions;
using netExtensionLib.net4.Wpf;
using netExtensionLib.Xps;
namespace Privilix.Portable.Reporting {
    public partial class BaseReportWindow {
        /// <summary>
        /// Read only by Window_Loaded, which paginates it once; the PDF export works from the
        /// converted fixed document in documentViewer, not from this object.
        /// </summary>
        private System.Windows.Documents.FlowDocument _document;

        public BaseReportWindow(System.Windows.Documents.FlowDocument document, string header) {
            this.InitializeComponent();
            this._document = document;
            // Page size, padding and column width all come from the same A4 layout and are set
            // here, before Window_Loaded paginates the document.
            this._document.PageWidth = JalvaRel.Server.Diagnostic.Tools.PrintLayout.A4_1.Size.Width;
            this._document.PageHeight = JalvaRel.Server.Diagnostic.Tools.PrintLayout.A4_1.Size.Height;
            this._document.PagePadding = JalvaRel.Server.Diagnostic.Tools.PrintLayout.A4_1.Margin;
            this._document.ColumnWidth = JalvaRel.Server.Diagnostic.Tools.PrintLayout.A4_1.ColumnWidth;
            // HeaderText is static, so it is shared by every report window and holds the value
            // from the most recently constructed one.
            BaseHeaderModel.HeaderText = header;
        }

        /// <summary>
        /// Writes a .docx to the path it is given. export_Click checks it for null and falls back
        /// to PDF, while doc_Click invokes it without that check, and any exception there ends in
        /// doc_Click's message box.
        /// </summary>
        public Action<string> DocxExporter { get; set; }

        /// <summary>
        /// Adds Save, .docx and PDF buttons to the viewer's built-in toolbar and trims its menu.
        /// Both are found by searching the viewer's visual children, so this is called only after
        /// Window_Loaded has set the document; when either is not found, that part is skipped.
        /// </summary>
        private void EditToolbar() {
            try {
                var toolbar = this.documentViewer.FindVisualChild<System.Windows.Controls.ToolBar>();
                if (toolbar != null) {
                    var pdf = new System.Windows.Controls.Button() { ToolTip = String.Format("{0} {1}", Properties.Resources.Show, "PDF") };
                    pdf.Content = new System.Windows.Controls.Image() { Height = 16, Source = GetImageSourceFromResource("Privilix.Portable", @"Images/pdf-icon.png") };
                    pdf.Click += this.pdf_Click;
                    // Every button is inserted at index 0, so the final order is Save, .docx, PDF
                    // and then the viewer's own items, the reverse of creation order; the
                    // separator goes after the last built-in item.
                    toolbar.Items.Insert(0, pdf);
                    var word = new System.Windows.Controls.Button() { ToolTip = String.Format("{0} {1}", Properties.Resources.Show, "docx") };
                    word.Content = new System.Windows.Controls.Image() { Height = 16, Source = GetImageSourceFromResource("Privilix.Portable", @"Images/word.png") };
                    word.Click += this.doc_Click;
                    toolbar.Items.Insert(0, word);
                    var save = new System.Windows.Controls.Button() { ToolTip = Properties.Resources.Save };
                    save.Content = new System.Windows.Controls.Image() { Height = 16, Source = GetImageSourceFromResource("Privilix.Portable", @"Images/Save-icon.png") };
                    save.Click += this.export_Click;
                    toolbar.Items.Insert(0, save);
                    toolbar.Items.Add(new System.Windows.Controls.Separator());
                }

                var menu = this.documentViewer.FindVisualChild<System.Windows.Controls.Menu>();
                if (menu == null) return;
                // Only menu items with exactly five children are changed: the entries at index 2,
                // 3 and 4 are collapsed, leaving the first two visible.
                foreach (var item in menu.Items.OfType<System.Windows.Controls.MenuItem>()) {
                    if (item.Items.Count != 5) {
                        continue;
                    }
                    for (var i = 2; i < item.Items.Count; i++) {
                        var submi = (item.Items[i] as System.Windows.Controls.MenuItem);
                        if (submi != null) {
                            submi.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }
                }
            } catch { }
        }

        private void doc_Click(object sender, System.Windows.RoutedEventArgs e) {
            try
            {
                try
                {
                    // A fresh GUID in its default hyphenated form contains no invalid characters,
                    // so MakeValidFileName returns it unchanged; ClearTemp later recognises these
                    // files by exactly that form.
                    var filename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), String.Format("{0}.docx", MakeValidFileName(Guid.NewGuid().ToString())));
                    this.DocxExporter.Invoke(filename);
                    // The new path is passed as state so ClearTemp deletes earlier previews but
                    // not this one; the clean-up runs on the thread pool while the file is being
                    // opened.
                    System.Threading.Tasks.Task.Factory.StartNew(ClearTemp, filename);
                    // Opens the file with whatever application the shell associates with its
                    // extension.
                    System.Diagnostics.Process.Start(filename);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, System.Windows.Window.GetWindow(this).Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces each run of characters that are invalid in file names with one underscore, and
        /// also replaces a trailing run of dots together with any invalid characters just before
        /// it. For example "a:*b" becomes "a_b" and "report.." becomes "report_".
        /// </summary>
        public static string MakeValidFileName(string name)
        {
            var invalidReStr = String.Format(@"([{0}]*\.+$)|([{0}]+)", Regex.Escape(new string(Path.GetInvalidFileNameChars())));
            return Regex.Replace(name, invalidReStr, "_");
        }

        private void pdf_Click(object sender, System.Windows.RoutedEventArgs e) {
            try
            {
                var filename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), String.Format("{0}.pdf", MakeValidFileName(Guid.NewGuid().ToString())));
                this.SavePdf(filename);
                System.Threading.Tasks.Task.Factory.StartNew(ClearTemp, filename);
                System.Diagnostics.Process.Start(filename);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, System.Windows.Window.GetWindow(this).Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes earlier .pdf and .docx previews from the temp folder. A file is removed only
        /// when its name without extension parses as a GUID in the hyphenated "D" form that
        /// doc_Click and pdf_Click create, and only when it is not the file named by state. The
        /// path comparison ignores case and trailing backslashes. When state holds no path, nothing
        /// is deleted.
        /// </summary>
        private static void ClearTemp(object state) {
            try {
                var filename = state as string;
                if (String.IsNullOrEmpty(filename)) return;
                
                foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), "*.pdf").Concat(Directory.EnumerateFiles(Path.GetTempPath(), "*.docx"))) {                    
                    // Each file has its own catch, so one that cannot be deleted, such as a
                    // preview still open in another program, does not stop the rest.
                    try {
                        Guid previewId;
                        if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out previewId)) continue;
                        if (String.Compare(Path.GetFullPath(file).TrimEnd('\\'), Path.GetFullPath(filename).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0) continue;
                        File.Delete(file);
                    } catch { }
                }
            } catch { }
        }

        private void export_Click(object sender, System.Windows.RoutedEventArgs e) {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog();
                // The suggested name is the current local time as
                // year-month-day-hour-minute-second, formatted with the invariant culture so the
                // digits do not depend on the user's regional settings.
                dialog.FileName = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
                dialog.DefaultExt = ".pdf";
                dialog.AddExtension = true;
                dialog.Filter = "PDF|*.pdf|Word Document|*.docx";
                if (dialog.ShowDialog() == true)
                {
                    // The .docx branch needs an exact, case-sensitive ".docx" extension and a set
                    // DocxExporter; every other case is written as PDF.
                    if (Path.GetExtension(dialog.FileName) == ".docx" && this.DocxExporter != null)
                    {
                        this.DocxExporter.Invoke(dialog.FileName);
                    }
                    else
                    {
                        this.SavePdf(dialog.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, System.Windows.Window.GetWindow(this).Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the PDF in two passes. First the viewer's current fixed document is serialized
        /// into an XPS package in memory. Then PdfSharp.Xps reads that package back, renders it
        /// page by page into a new PdfDocument, and saves the result at filename.
        /// </summary>
        private void SavePdf(string filename) {
            using (var stream = new MemoryStream()) {
                using (var package = System.IO.Packaging.Package.Open(stream, FileMode.Create, FileAccess.ReadWrite)) {
                    using (var document = new System.Windows.Xps.Packaging.XpsDocument(package, System.IO.Packaging.CompressionOption.Maximum)) {
                        var manager = new System.Windows.Xps.Serialization.XpsSerializationManager(new System.Windows.Xps.Serialization.XpsPackagingPolicy(document), false);
                        var paginator = this.documentViewer.Document.DocumentPaginator;
                        manager.SaveAsXaml(paginator);
                        manager.Commit();
                    }
                }
                // Leaving the using blocks has closed the XpsDocument and the package, which
                // writes the package out to the stream; rewinding lets the reader start at its
                // first byte.
                stream.Position = 0;

                using (var doc = PdfSharp.Xps.XpsModel.XpsDocument.Open(stream)) {
                    using (var document = new PdfSharp.Pdf.PdfDocument()) {
                        var converter = new PdfSharp.Xps.XpsConverter(document, doc);
                        var fdoc = doc.GetDocument();
                        var pageCount = 0;
                        foreach (var p in fdoc.Pages) {

                            // pageCount counts only non-null pages, so with pages A, null, B the
                            // indices passed are 0 for A and 1 for B.
                            if (p != null) {
                                var page = converter.CreatePage(pageCount);
                                converter.RenderPage(page, pageCount);
                                pageCount++;
                            }
                        }
                        document.Info.Elements.SetString("/Producer", "EXAMPLEVENDOR");
                        document.Info.Elements.SetString("/Creator", String.Format("{0} ({1})", CustomVersionInfo.Current.Name, CustomVersionInfo.Current.Version));
                        document.Save(filename);
                    }
                }
            }
        }

        internal static System.Windows.Media.ImageSource GetImageSourceFromResource(String psAssemblyName, String psResourceName) {
            return System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/" + psAssemblyName + ";component/" + psResourceName, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Renders the paginator into an XPS package that exists only in memory and returns its
        /// fixed document sequence for the viewer. The package is registered in PackageStore under
        /// a fixed URI, and the XpsDocument is given that Uri so the returned sequence can resolve
        /// its parts. It stays registered, keeping the stream alive, until Window_Closed removes
        /// it. Because the URI is fixed, only one package can be registered under it at a time, and
        /// AddPackage throws while another is present.
        /// </summary>
        private static System.Windows.Documents.FixedDocumentSequence ConvertDocument(System.Windows.Documents.DocumentPaginator paginator) {
            var Package = System.IO.Packaging.Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            var PackageUriXPS = new Uri("memorystream://report.xps");
            System.IO.Packaging.PackageStore.AddPackage(PackageUriXPS, Package);
            var xdocument = new System.Windows.Xps.Packaging.XpsDocument(Package) { Uri = PackageUriXPS };
            var xwriter = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xdocument);
            xwriter.Write(paginator);
            return xdocument.GetFixedDocumentSequence();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            try
            {
                // Each page gets header and footer content from the BaseHeaderModel and
                // BaseFooterModel types. The converted pages, not _document itself, become the
                // viewer's document, and the toolbar is edited only after that.
                var headerFooterPaginator = new HeaderFooterPaginator<BaseHeaderModel, BaseFooterModel>(1, this._document, this);
                this.documentViewer.Document = ConvertDocument(headerFooterPaginator);
                this.EditToolbar();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, this.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void Window_Closed(object sender, EventArgs e) {

            try {
                // Must match the URI registered in ConvertDocument; otherwise the package stays in
                // the static store for the life of the process.
                System.IO.Packaging.PackageStore.RemovePackage(new Uri("memorystream://report.xps"));
                System.Threading.Tasks.Task.Factory.StartNew(Collect);
            }
            catch { }
        }

        /// <summary>
        /// Collects twice, waiting for finalizers each time, so objects freed by finalizers in the
        /// first pass can be reclaimed in the second. It is started on the thread pool so that
        /// closing the window is not delayed.
        /// </summary>
        static void Collect() {
            try {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch { }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Escape) {
                this.Close();
            }
        }
    }
}
