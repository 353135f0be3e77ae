using System.Windows;
using System.Windows.Controls;

namespace CustomControls.WPF.Theme.Silver
{
    /// <summary>
    /// Shows its content and, while IsBusy, covers it with BusyContent over a running bar (template in
    /// Themes/Generic.xaml). Without content it is a plain overlay over what lies beneath.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(BusyIndicator),
            new PropertyMetadata("Please wait..."));

        static BusyIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }
    }
}
