/*
 * Extends IReportProvider with a culture capability flag and a factory. The factory takes default
 * and target cultures plus a source report and returns another culture-aware provider.
 * PrepareReport takes a ReportDescriprion.
 */
using System.Globalization;
using JalvaRel.Reporting;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IReportProviderCulture:IReportProvider
    {
        bool CanCreateForCulture { get; }

        IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture, CultureInfo culrtre, IReport sourceReport);

        void PrepareReport(ReportDescriprion description);
    }
}
