using System.Windows;
using System.Windows.Interop;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// The monitor a window is on, with its working area (the screen less the task bar) in
    /// screen pixels.
    /// </summary>
    public class WpfScreen
    {
        private WpfScreen(System.Windows.Forms.Screen screen)
        {
            var area = screen.WorkingArea;
            WorkingArea = new Rect(area.X, area.Y, area.Width, area.Height);
        }

        public Rect WorkingArea { get; }

        public static WpfScreen GetScreenFrom(Window window)
        {
            return new WpfScreen(System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle));
        }
    }
}
