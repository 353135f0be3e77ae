using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// A modal busy window shown while a signal browser loads its data; the loader closes it.
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
