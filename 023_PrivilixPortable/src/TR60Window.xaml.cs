/*
 * Code-behind for a window that shows TR60 data and passes its work to a TR60WindowViewModel built
 * from the data, a config path and the window itself. That view model is also the DataContext, so
 * bindings and click handlers share one instance. Each async handler awaits one view-model call
 * and shows any exception in an error box titled with the window title, because exceptions
 * escaping an async void handler would otherwise reach the dispatcher unhandled.
 */
using Privilix.Portable.DataModel;
using Privilix.Portable.ViewModels;
using System;
using System.Windows;

namespace Privilix.Portable
{
    public partial class TR60Window : Window
    {
        public TR60Window(TR60DataList data, string configPath)
        {
            this.InitializeComponent();

            // The window takes three quarters of the primary screen in each dimension, so
            // 1920x1080 gives 1440x810.
            Width = SystemParameters.PrimaryScreenWidth * 0.75;
            Height = SystemParameters.PrimaryScreenHeight * 0.75;

            DataContext = ViewModel = new TR60WindowViewModel(data, configPath, this);            
        }
              

        #region ViewModel
        public TR60WindowViewModel ViewModel { get; }
        #endregion

        #region events
        private async void openModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }    



        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }
        private async void refreshFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The filter reset receives the prpd element declared in the XAML.
                await ViewModel.ResetFilter(this.prpd);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void refreshChannels_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.ResetAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void saveChannels_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saving goes directly through the TR60 control's model to the view model's Path
                // and silently does nothing when the control or its model is null; on success the
                // localized Done message is shown.
                TR60.Core.TR60Model model = tr60Control?.Model;
                if (model == null) return;
                
                await model.SaveFileAsync(ViewModel.Path);
                MessageBox.Show(Privilix.Portable.Properties.Resources.Done, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }      
        #endregion
    }
}
