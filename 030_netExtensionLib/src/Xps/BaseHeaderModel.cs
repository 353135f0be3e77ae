using System;

namespace netExtensionLib.Xps
{
    /// <summary>
    /// What a report page shows above its content: the header text (HeaderText, one for all
    /// reports; when empty the title of the window the report is shown in) and the time the page
    /// was made.
    /// </summary>
    public class BaseHeaderModel
    {
        public static string HeaderText { get; set; }

        public string Title { get; set; }

        public DateTime Time { get; set; }

        public override string ToString() => $"{(string.IsNullOrEmpty(HeaderText) ? Title : HeaderText)}    {Time:g}";
    }
}
