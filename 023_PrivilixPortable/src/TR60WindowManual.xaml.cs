/*
 * Code-behind for a window that loads a TR60 model from a path and calculates results on demand.
 * The view model raises ModelChanged with a new TR60Model, and the window pushes it into its
 * tr60Control; calculation results are appended to the same control. Errors from the view model
 * are shown in message boxes instead of being rethrown.
 */
using Privilix.Portable.ViewModels;
using System;
using System.Windows;
using TR60.Core;

namespace Privilix.Portable
{
    public partial class TR60WindowManual : Window
    {
        public TR60WindowManual(String modelPath)
        {
            InitializeComponent();
            Width = SystemParameters.PrimaryScreenWidth * 0.75;
            Height = SystemParameters.PrimaryScreenHeight * 0.75;
            DataContext = ViewModel = new TR60WindowManualViewModel(modelPath);

            // The handler is attached before Init runs, so a model raised during initialisation
            // still reaches the control.
            ViewModel.ModelChanged += ViewModel_ModelChanged;
            Init();
        }

        #region Handlers
        private void ViewModel_ModelChanged(object sender, TR60Model e)
        {
            try
            {
                tr60Control.SetModel(e);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region ViewModel
        public async void Init()
        {
            try
            {
                await ViewModel.Init();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public TR60WindowManualViewModel ViewModel { get; }

        #endregion

        #region events
        private async void calculate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var list = await ViewModel.Calculate();
                // When Calculate returns null, the control is left untouched.
                if (list != null) tr60Control.AppendResult(list);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
