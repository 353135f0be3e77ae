// Stand-in for AvalonDock.ThemeFactory (AvalonDock 1.3, not served): recolours the docking theme. The plain stand-in panes
// have no theme, so there is nothing to recolour.
using System.Windows.Media;

namespace AvalonDock
{
    public static class ThemeFactory
    {
        public static void ChangeColors(Color baseColor)
        {
        }
    }
}
