using System;
using System.Linq;
using System.Windows;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Edits the tags of a defect: the known NOREPORT tag (the defect is left out of reports) as a
    /// check box, any other tags one a line. OK replaces the defect's tags and closes with true.
    /// </summary>
    public partial class TagsWindow : Window
    {
        private const string NOREPORT = "NOREPORT";
        private readonly PdDefect _defect;

        public TagsWindow(PdDefect defect)
        {
            InitializeComponent();
            _defect = defect;
            noReport.IsChecked = defect.Tags.Contains(NOREPORT);
            tagsBox.Text = string.Join(Environment.NewLine, defect.Tags.Where(t => t != NOREPORT));
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            var tags = tagsBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0);
            if (noReport.IsChecked == true)
                tags = new[] { NOREPORT }.Concat(tags);
            _defect.Tags = tags.Distinct().ToList();
            DialogResult = true;
        }
    }
}
