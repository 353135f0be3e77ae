/*
 * Holds a report's element collection, which is null until assigned.
 */
namespace JalvaRel.Reporting
{
    public class SavedReport
    {
        public ReportElementCollection Elements { get; set; }
    }
}
