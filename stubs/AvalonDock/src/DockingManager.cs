// Stand-in for AvalonDock.DockingManager (AvalonDock 1.3, not served): the root of a docking layout; its Content holds the
// panes (here a plain content control, no docking).
using System.Windows.Controls;

namespace AvalonDock
{
    public class DockingManager : ContentControl
    {
    }
}
