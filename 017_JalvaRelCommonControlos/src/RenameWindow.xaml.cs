using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Edits one property of an object (a name or an id): OK writes the text back to it.
    /// </summary>
    public partial class RenameWindow : Window
    {
        private RenameWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog on the target's property; true when the new value was written. A value the
        /// property does not take (its setter throws) keeps the dialog open.
        /// </summary>
        public static bool? Show(Window owner, object target, string propertyName, string title = null)
        {
            var window = new RenameWindow { Owner = owner };
            if (title != null)
            {
                window.Title = title;
            }
            window.nameBox.SetBinding(TextBox.TextProperty, new Binding(propertyName)
            {
                Source = target,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
                ValidatesOnExceptions = true
            });
            window.nameBox.SelectAll();
            return window.ShowDialog();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            var binding = nameBox.GetBindingExpression(TextBox.TextProperty);
            binding.UpdateSource();
            if (!binding.HasError)
            {
                DialogResult = true;
            }
        }
    }
}
