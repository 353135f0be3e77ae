using System;

namespace JalvaRel.Server.Diagnostic.Tools.Reports
{
    /// <summary>
    /// What a report page shows above its content: the title of the window the report is shown
    /// in and the time the page was made.
    /// </summary>
    public class BaseHeaderModel
    {
        public string Title { get; set; }

        public DateTime Time { get; set; }

        public override string ToString() => $"{Title}    {Time:g}";
    }
}
