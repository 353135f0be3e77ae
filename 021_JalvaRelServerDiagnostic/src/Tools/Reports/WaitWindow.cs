namespace JalvaRel.Server.Diagnostic.Tools.Reports
{
    /// <summary>
    /// The busy window the report viewer shows on its own thread (AsyncWindow) while a report is
    /// built: a LoadingWindow titled for reports.
    /// </summary>
    public class WaitWindow : LoadingWindow
    {
        public WaitWindow()
        {
            Title = Properties.Resources.LoadingReport;
        }
    }
}
