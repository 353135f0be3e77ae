using System.Globalization;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools.Reports
{
    /// <summary>
    /// Shows the report of a description in another culture: a report viewer over the provider
    /// made for that culture, filled when the window opens.
    /// </summary>
    public partial class CulrureReportWindow : Window
    {
        public CulrureReportWindow(IReportProviderCulture provider, CultureInfo culture, ReportDescriprion description)
        {
            InitializeComponent();
            Title = $"{Properties.Resources.ReportForCulture} ({culture.NativeName})";
            viewer.Provider = provider;
            viewer.Description = description;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await viewer.Refresh();
        }
    }
}
