// Stand-in for Odyssey.Controls.OutlookBar (Odyssey, not served): a side bar that keeps its sections and shows them one
// under another; IsMaximized and NavigationPaneText are kept for the code that sets them (a plain control, no skin).
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Odyssey.Controls
{
    [ContentProperty(nameof(Sections))]
    public class OutlookBar : ItemsControl
    {
        public static readonly DependencyProperty IsMaximizedProperty =
            DependencyProperty.Register(nameof(IsMaximized), typeof(bool), typeof(OutlookBar), new PropertyMetadata(true));

        public static readonly DependencyProperty NavigationPaneTextProperty =
            DependencyProperty.Register(nameof(NavigationPaneText), typeof(object), typeof(OutlookBar));

        public OutlookBar()
        {
            this.ItemsSource = this.Sections;
        }

        public ObservableCollection<OutlookSection> Sections { get; } = new ObservableCollection<OutlookSection>();

        public bool IsMaximized
        {
            get => (bool)this.GetValue(IsMaximizedProperty);
            set => this.SetValue(IsMaximizedProperty, value);
        }

        public object NavigationPaneText
        {
            get => this.GetValue(NavigationPaneTextProperty);
            set => this.SetValue(NavigationPaneTextProperty, value);
        }
    }
}
