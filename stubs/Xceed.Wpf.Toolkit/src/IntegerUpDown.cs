// Stand-in for Xceed.Wpf.Toolkit.IntegerUpDown (Extended WPF Toolkit, not served): an input box whose Text holds the
// integer (TextProperty, which 021 binds); a plain text box without the spin buttons.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : TextBox
    {
    }
}
