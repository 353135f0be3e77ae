/*
 * Returns a report assigned from outside instead of loading one: LoadReport ignores its
 * description and hands back Report, and culture providers built from it are flagged dynamic.
 */
using JalvaRel.Reporting;
using System.Globalization;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class DynamicReportProvider : DiagnosticReportProvider
    {
        public Report Report { get; set; }



        public override IReport LoadReport(ReportDescriprion description)
        {
            // Yields null if Report was never assigned.
            return Report;
        }

        public override IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture, CultureInfo culrtre, IReport sourceReport)
        {
            return new DiagnosticReportProviderCulture() { IsDynamic = true, DefaultCulture = defaultCulture, Culture = culrtre, SourceReport = sourceReport };
        }


        public override bool CanCreateForCulture { get => true; }
    }
}
