/*
 * Builds an I3 report of one of four kinds for a device folder and shows it in a modal report
 * window. ShowDialog creates an empty FlowDocument, wraps it in a FlowExportDocument, and lets an
 * I3ReportProvider fill it for the chosen type and folder. It then picks a localized title and
 * hands the filled document to BaseReportWindow. Set folder and Owner before calling ShowDialog.
 */
using System.Windows;
using System.Windows.Documents;
using System.IO;

using Privilix.Portable.DataModel;
using Privilix.Portable.ViewModels;
using Privilix.Portable.Plugins.I3;

using PdfSharp.Xps;


using JalvaRel.Server.Diagnostic.Tools;
using MySql.Data.MySqlClient;
using System.Linq.Expressions;
using JalvaRel.Reporting;

namespace Privilix.Portable.Plugins.I3
{
    public class I3ReportWindow
    {
        /// <summary>
        /// Chooses both the content the provider writes and the title of the report window.
        /// </summary>
        public enum ReportType : byte
        {
            Alarm,
            Resource,
            Measure,
            Repair
        }

        

        private static readonly System.CodeDom.Compiler.TempFileCollection tempFiles = new System.CodeDom.Compiler.TempFileCollection(System.IO.Path.GetTempPath());

        ReportType type;

        public I3ReportWindow(ReportType type)
        {
            this.type = type;
        }

        public DeviceFolder folder { get; set; }

        public Window Owner { get; set; }
        public void ShowDialog()
        {
            System.Windows.Documents.FlowDocument doc = new System.Windows.Documents.FlowDocument();
            I3ReportProvider provider = new I3ReportProvider();
            I3Report data = new I3Report();

            provider.type = type;

            data.folder = folder;


            JalvaRel.Server.Diagnostic.Tools.FlowExportDocument document = new JalvaRel.Server.Diagnostic.Tools.FlowExportDocument(doc, null);

            // Write fills doc through the export wrapper, and it must run before the report window
            // is built because that window receives the same doc.
            provider.Write(document, data, null, null, null);

            string reportname = string.Empty;

            // Each enum member has a case; a value outside them leaves the title as an empty
            // string.
            switch (type)
            {
                case ReportType.Alarm:
                    reportname = Privilix.Portable.Properties.Resources.I3CurrentStateReport;
                    break;
                case ReportType.Resource:
                    reportname = Privilix.Portable.Properties.Resources.I3ResourceReport;
                    break;
                case ReportType.Measure:
                    reportname = Privilix.Portable.Properties.Resources.I3MeasureReport;
                    break;
                case ReportType.Repair:
                    reportname = Privilix.Portable.Properties.Resources.I3RepairReport;
                    break;
            }

            Privilix.Portable.Reporting.BaseReportWindow reportWindow = new Privilix.Portable.Reporting.BaseReportWindow(doc, reportname);

            reportWindow.Owner = Owner;

            reportWindow.ShowDialog();
        }
    }
}
