using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Edits a name and a value held in two properties of an object; OK writes both back (the value
    /// through the converter, if one is given).
    /// </summary>
    public partial class NameValueWindow : Window
    {
        public NameValueWindow(object source, string namePath, string valuePath, IValueConverter converter, bool nameReadOnly)
        {
            InitializeComponent();
            nameBox.IsReadOnly = nameReadOnly;
            nameBox.SetBinding(TextBox.TextProperty, new Binding(namePath)
            {
                Source = source,
                Mode = nameReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                ValidatesOnExceptions = true
            });
            valueBox.SetBinding(TextBox.TextProperty, new Binding(valuePath)
            {
                Source = source,
                Converter = converter,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                ValidatesOnExceptions = true
            });
        }

        /// <summary>
        /// A value that does not convert (e.g. letters for a number) keeps the window open.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            var name = nameBox.GetBindingExpression(TextBox.TextProperty);
            var value = valueBox.GetBindingExpression(TextBox.TextProperty);
            if (!nameBox.IsReadOnly)
            {
                name.UpdateSource();
            }
            value.UpdateSource();
            if (!name.HasError && !value.HasError)
            {
                DialogResult = true;
            }
        }
    }
}
