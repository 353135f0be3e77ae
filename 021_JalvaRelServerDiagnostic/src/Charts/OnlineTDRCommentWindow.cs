/*
 * Modal dialog that collects a text comment for a measurement. The window binds to itself, so the
 * XAML edits Comment directly. Return or the save button closes it with a true DialogResult, and
 * Escape or the cancel button closes it with false.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Логика взаимодействия для OnlineTDRCommentWindow.xaml
    /// </summary>
    public partial class OnlineTDRCommentWindow : Window
    {
        /// <summary>
        /// Генерирует новое окно.
        /// </summary>
        public OnlineTDRCommentWindow()
        {
            InitializeComponent();
            // With the window as its own binding source, the XAML binds straight to Comment.
            DataContext = this;
        }

        /// <summary>
        /// Комментарий к измерению.
        /// </summary>
        public string Comment { get; set; }

        /// <inheritdoc/>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                DialogResult = true;
                e.Handled = true;
                return;
            }
            else
            {
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    e.Handled = true;
                    return;
                }
            }

            // Keys other than Return and Escape keep the window's default key handling.
            base.OnKeyDown(e);
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
