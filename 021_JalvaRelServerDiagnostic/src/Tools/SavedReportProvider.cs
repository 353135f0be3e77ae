/*
 * Rebuilds a report from saved diagnostic messages. Each message with non-empty Info is
 * deserialized into a saved report, and its elements become one report part stamped with the
 * message's device key and State's owner, time and severity. Alarms for that owner and time are
 * then added through the current data source adapter. Culture providers created here also request
 * devices.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using netExtensionLib;
using JalvaRel.CommonObjects;
using netExtensionLib.Xml;
using JalvaRel.Reporting;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class SavedReportProvider : DiagnosticReportProvider
    {
        public List<MessageInfo> MessageInfo { get; set; }

        public MessageState State { get; set; }


        public override IReport LoadReport(ReportDescriprion description)
        {
            Report report = new() { IsDynamic = true };

            // Returns an empty dynamic report when State or MessageInfo is missing or no message
            // carries Info text, so State.Owner is only read once there is data.
            if (State == null || MessageInfo is null || !MessageInfo.Any(i => !string.IsNullOrEmpty(i.Info)))
                return report;


            foreach (var messageInfo in MessageInfo.Where(i => !string.IsNullOrEmpty(i.Info)))
            {

                var saveReport = messageInfo.Info.StringDeserializeAs<Reporting.SavedReport>();


                var reportPart = new ReportPart()
                {
                    DeviceKey = messageInfo.DeviceKey,


                    ObjectId = State.Owner.OwnerId,
                    SaveTime = State.Time,
                    Severity = (Severity)State.State
                };

                reportPart.Elements.AddRange(saveReport.Elements);
                report.Parts.Add(reportPart);
            }

            DiagnosticReportProviderCulture.AddAlarms(report, State.Owner.OwnerId, State.Time, DataSourceAdapter.Current as IAdapterConnection);

            return report;
        }


        public override bool CanCreateForCulture { get => true; }


        /// <summary>
        /// Captured from the thread that constructs the provider, not from the caller of
        /// LoadReport.
        /// </summary>
        public CultureInfo CurrentUICUlture { get; set; } = Thread.CurrentThread.CurrentUICulture;

        public override IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture, CultureInfo culrtre, IReport sourceReport)
        {
            return new DiagnosticReportProviderCulture() { AddDevices = true, IsDynamic = true, DefaultCulture = defaultCulture, Culture = culrtre, SourceReport = sourceReport };
        }
    }
}
