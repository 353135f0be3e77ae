using System.Windows;

namespace Privilix.Portable
{
    /// <summary>
    /// Only a field of MainWindow names this window (nothing opens it, and no line gives its content);
    /// it is kept as a plain window so that field compiles.
    /// </summary>
    public class FoldersMeasuresWindow : Window
    {
    }
}
