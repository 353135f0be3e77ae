/*
 * Lets the user edit one SubsystemSettings object through a grid bound straight to its Items list,
 * so every edit changes those items in place and nothing here reverts them on cancel. The
 * constructor binds the grid and shows an optional message. Done, Cancel and Escape only set
 * DialogResult. Row buttons carry their SettingsItem in Tag: one fills every item of that item's
 * binding group from a signal picked in ObjectWindow, the other edits the item's XML binding list
 * in a child window and passes along the selection callback, which is dropped on close.
 * DefaultExclamationConverter gives overridden items a hint text showing their default.
 */
using Jalvarel.Expert.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Интерфейс для изменения параметтров подсистемы
    /// </summary>
    public partial class SubsystemSettingsWindow
    {
        /// <summary>
        /// Настройки
        /// </summary>
        private readonly SubsystemSettings _settings;

        /// <summary>
        /// Функция выбора сигнала мнемосхем
        /// </summary>
        public Func<SCBinding, SCBinding> BindingSelectionCallback { get; private set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="subsystem">Подсистема</param>
        /// <param name="message">Сообщение</param>
        /// <param name="bindingSelector">Функция выбора сигнала мнемосхем</param>
        public SubsystemSettingsWindow(SubsystemSettings subsystem, Func<SCBinding, SCBinding> bindingSelector, string message = null)
        {
            _settings = subsystem;
            InitializeComponent();
            // The grid edits the same item objects that _settings holds, so changes reach the
            // caller without any copy step.
            subsystemGrid.ItemsSource = _settings.Items;
            BindingSelectionCallback = bindingSelector;
            // A null or empty message leaves errorBox as the XAML defines it.
            if (!string.IsNullOrEmpty(message))
            {
                errorBox.Text = message;
                errorBox.Visibility = Visibility.Visible;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Drops the delegate reference once the window is closed.
            BindingSelectionCallback = null;
            base.OnClosed(e);
        }


        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            Done();
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Done()
        {
            // In WPF, setting DialogResult throws when the window was not opened with ShowDialog;
            // the catch turns that into a message box instead of a crash.
            try
            {
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel()
        {
            try
            {
                DialogResult = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
            }
        }

        private void useDefaults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is reset unless the user confirms with OK.
                if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    foreach (var item in _settings.Items)
                    {
                        // Items with no default keep both their current value and their override
                        // flag.
                        if (!string.IsNullOrEmpty(item.DefaultValue))
                        {
                            item.Val = item.DefaultValue;
                            item.IsOverriden = false;
                        }
                    }

                    // Clearing and then restoring ItemsSource makes the grid rebuild its rows, so
                    // the reset values show.
                    subsystemGrid.ItemsSource = null;
                    subsystemGrid.ItemsSource = _settings.Items;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void selectBinding_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked element's Tag must hold the row's SettingsItem; any other sender
                // does nothing.
                if (sender is FrameworkElement button && button.Tag is SettingsItem setting)
                {
                    var objectWindow = new ObjectWindow { Owner = this };
                    // Values are applied only when the picker returns true and a signal was
                    // actually chosen.
                    if (objectWindow.ShowDialog().GetValueOrDefault() && objectWindow.SelectedSignal != null)
                    {
                        // Every item that shares the clicked item's BindingGroup is filled from
                        // the one pick. For example, a group with a DeviceKey item and a
                        // DeviceAddress item gets the device's unique number and the signal
                        // address; items of other group types are left alone.
                        foreach (SettingsItem item in _settings.Items.Where(i => i.BindingGroup == setting.BindingGroup))
                        {
                            switch (item.BindingGroupType)
                            {
                                case BindingGroupType.DeviceKey:
                                case BindingGroupType.InitDeviceKey:
                                    item.Value = objectWindow.SelectedSignal.Device.DeviceUniqueNumber;
                                    break;
                                case BindingGroupType.DeviceAddress:
                                case BindingGroupType.InitDeviceAddress:
                                    item.Value = objectWindow.SelectedSignal.Address;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void bindingList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement button && button.Tag is SettingsItem item)
                {
                    // The item's Val text is parsed as an XML binding list, and a parse error
                    // lands in the catch below. On OK the edited list is serialized back into Val;
                    // on cancel Val is untouched.
                    var settingsWindow = new SubsystemSettingsBindingsWindow(SCBindingList.FromXml(item.Val), BindingSelectionCallback) { Owner = this };
                    if (settingsWindow.ShowDialog().GetValueOrDefault())
                    {
                        item.Val = settingsWindow.ViewModel.ToXml();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Конвертер вопросительного знака
    /// </summary>
    class DefaultExclamationConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Конвертация значения
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not an overridden SettingsItem yields null, so no hint is shown.
            if (!(value is SettingsItem setting) || !setting.IsOverriden)
            {
                return null;
            }

            // The default value goes through setting.GetValue before it fills the NotDefault
            // resource format.
            return string.Format(Properties.Resources.NotDefault, setting.GetValue(setting.DefaultValue));
        }

        /// <summary>
        /// Обратное конвертирование
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion is one-way; the binding never writes back.
            throw new NotSupportedException();
        }
    }
}
