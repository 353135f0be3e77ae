/*
 * Dialog that edits a list of subsystem bindings; the caller supplies the list, which also serves
 * as data context, and a callback that picks a binding. Add calls the callback with null and
 * appends any result, while select passes the clicked element's binding and copies Address and
 * Device back into it, falling back to Add when the sender carries no binding in Tag. Done, Cancel
 * and Escape close the dialog through DialogResult, and the callback is dropped on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvarel.Expert.Kernel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Interaction logic for SubsystemSettingsBindingsWindow.xaml
    /// </summary>
    public partial class SubsystemSettingsBindingsWindow : Window
    {
        public SubsystemSettingsBindingsWindow(SCBindingList bindings, Func<SCBinding, SCBinding> bindingSelector)
        {
            InitializeComponent();
            // The caller's own list is the ViewModel, so additions change the caller's object.
            this.DataContext = ViewModel = bindings;
            BindingSelectionCallback = bindingSelector;
        }

        public Func<SCBinding, SCBinding> BindingSelectionCallback { get; private set; }

        protected override void  OnClosed(EventArgs e)
        {
            // Releases the caller's delegate; after this the null-conditional invokes return null
            // and nothing is added or changed.
            BindingSelectionCallback = null;
 	        base.OnClosed(e);
        }

        public SCBindingList ViewModel { get; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
            base.OnKeyDown(e);
        }      

        #region ButtonsClicks
    
        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void add_Click(object sender, RoutedEventArgs e)
        {
            Add();
        }

        private void Add()
        {
            try
            {
                // A null argument asks the callback for a new binding; a null return adds nothing.
                var newBinding = this.BindingSelectionCallback?.Invoke(null);
                if (newBinding != null)
                {
                    this.ViewModel.Items.Add(newBinding);
                }
            }
            catch (Exception ex)
            {
                // Errors from the callback are shown and the dialog stays open.
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void select_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var b = sender as FrameworkElement;
                if (b != null)
                {
                    var binding = b.Tag as SCBinding;
                    if (binding != null)
                    {
                        var newBinding = this.BindingSelectionCallback?.Invoke(binding);
                        if (newBinding != null)
                        {
                            // Only Address and Device are copied, so the same item stays in the
                            // list.
                            binding.Address = newBinding.Address;
                            binding.Device = newBinding.Device;
                        }
                        return;
                    }
                }
                Add();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion
    }
}
