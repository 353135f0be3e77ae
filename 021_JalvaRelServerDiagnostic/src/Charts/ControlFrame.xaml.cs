/*
 * Wraps one child element in a bordered frame with a caption (Text, default "~") and a fill brush.
 * A double-click on the border raises FrameSelected. Dispose passes disposal on to the child when
 * the child implements IDisposable.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    ///     Interaction logic for ControlFrame.xaml
    /// </summary>
    public partial class ControlFrame : UserControl, IDisposable
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ControlFrame), new FrameworkPropertyMetadata("~"));
        public static readonly DependencyProperty BorderFillProperty = DependencyProperty.Register("BorderFill", typeof(Brush), typeof(ControlFrame), new FrameworkPropertyMetadata(Brushes.WhiteSmoke));
        public ControlFrame()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting this replaces borderRoot's single child.
        /// </summary>
        public UIElement ChildControl
        {
            get { return borderRoot.Child; }
            set { borderRoot.Child = value; }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Brush BorderFill
        {
            get { return (Brush)GetValue(BorderFillProperty); }
            set { SetValue(BorderFillProperty, value); }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount > 1 means a second click within the system double-click time. Single
            // clicks do nothing.
            if (e.ClickCount > 1 && FrameSelected != null)
            {
                FrameSelected(this, new EventArgs());
            }
        }

        public event EventHandler FrameSelected;

        /// <summary>
        /// Only disposes the child; it stays attached to borderRoot.
        /// </summary>
        public void Dispose()
        {
            (ChildControl as IDisposable)?.Dispose();
        }
    }
}
