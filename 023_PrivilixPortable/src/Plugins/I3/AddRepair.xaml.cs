/*
 * Modal dialog that edits one repair entry: a caller may set RepairDate and Comment before
 * ShowDialog, Window_Loaded copies them into the controls, and done_Click copies the edits back
 * and returns true.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace Privilix.Portable.Plugins.I3
{
    /// <summary>
    /// Interaction logic for AddRepair.xaml
    /// </summary>
    public partial class AddRepair : Window
    {
        public AddRepair()
        {
            // These defaults hold until the caller overrides them, which must happen before
            // ShowDialog because the controls are filled only when the window loads.
            RepairDate = DateTime.Now;
            Comment = "";
            InitializeComponent();
        }

        public DateTime RepairDate { get; set; }
        public string Comment { get; set; }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            // If no date is picked, the previous RepairDate is kept rather than cleared.
            if (RepairDatePicker.SelectedDate != null)
                RepairDate = RepairDatePicker.SelectedDate.Value;
            Comment = CommentBox.Text;
            this.DialogResult = true;
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RepairDatePicker.Text = RepairDate.ToShortDateString();
            CommentBox.Text = Comment;
        }
    }
}
