using JalvaRel.IO.OnlineTest;
using Privilix.Portable.ViewModels;
using System;
using System.Windows;

namespace Privilix.Portable
{
    /// <summary>
    /// Edits the settings of an online test (opened from the online test window); OK saves them to
    /// the settings file and hands them back through ViewModel.Settings.
    /// </summary>
    public partial class OnlineTestSettingsWindow : Window
    {
        public OnlineTestSettingsWindow(OnlineTestSettings settings, string path)
        {
            InitializeComponent();
            DataContext = ViewModel = new OnlineTestSettingsWindowViewModel(settings, path);
        }

        public OnlineTestSettingsWindowViewModel ViewModel { get; }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.Apply();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
