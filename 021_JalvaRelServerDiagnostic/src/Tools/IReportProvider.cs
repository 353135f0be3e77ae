/*
 * Report provider contract: LoadReport turns a ReportDescriprion into an IReport. Write then
 * renders that report for a root and a target GeoObject into an IExportDocument, using a settable
 * UI culture.
 */
using System.Globalization;
using JalvaRel.CommonObjects;
using JalvaRel.Reporting;

namespace JalvaRel.Server.Diagnostic.Tools
{
	public interface IReportProvider
	{
		CultureInfo CurrentUiCulture { get; set; }

		IReport LoadReport(ReportDescriprion description);

		void Write(IExportDocument doc, IReport state, GeoObject root, GeoObject obj, ReportDescriprion description); //reporting

		bool CanCreateReportOnDate { get; }
	}

}
