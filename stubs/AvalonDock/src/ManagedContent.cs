// Stand-in for AvalonDock.ManagedContent (AvalonDock 1.3, not served): a titled content of a pane. Close takes it out of
// its pane, and only when IsCloseable is set.
using System.Windows.Controls;

namespace AvalonDock
{
    public abstract class ManagedContent : ContentControl
    {
        public string Title { get; set; }

        public bool IsCloseable { get; set; }

        public bool Close()
        {
            if (!this.IsCloseable)
                return false;
            (this.Parent as ItemsControl)?.Items.Remove(this);
            return true;
        }
    }
}
