/*
 * Shows polar charts for a device folder in a window sized to 80% of the primary screen. On load,
 * the view model returns named groups, and each group with data becomes a tab with two inner tabs,
 * one charting Imb and one charting Tem, each with fixed warning and alarm levels. A no-data box
 * appears when no tab ends up in the control, and load errors are shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Privilix.Portable
{
    public partial class VectorWindow : Window
    {
        #region Fields

        private Privilix.Portable.ViewModels.VectorWindowViewModel viewModel;

        #endregion Fields

        #region Constructors

        public VectorWindow(Privilix.Portable.DataModel.DeviceFolder folder, Privilix.Portable.CustomTools.CustomToolsExecutionContext context)
        {
            this.InitializeComponent();
            this.DataContext = this.viewModel = new ViewModels.VectorWindowViewModel(folder, context);
            // For example, a 1920x1080 primary screen gives a 1536x864 window.
            this.Width = SystemParameters.PrimaryScreenWidth * 0.8;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.8;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Kept hidden while loading so it cannot flash before the data arrives.
                this.noDataBox.Visibility = Visibility.Hidden;
                Dictionary<string, Privilix.Portable.ViewModels.PolarGroup> groups = await this.viewModel.Load();
                if (groups.Count > 0)
                {
                    // Existing items are removed only when at least one group is returned; with
                    // none, the no-data box depends on whatever items the tab already holds.
                    this.tab.Items.Clear();
                    foreach (Privilix.Portable.ViewModels.PolarGroup group in groups.Values)
                    {
                        // Groups whose Any is false get no tab, so the no-data box can still show
                        // when groups is not empty.
                        if (group.Any)
                        {
                            System.Windows.Controls.TabItem tabItem = new System.Windows.Controls.TabItem
                            {
                                Header = group.Name,
                            };
                            this.tab.Items.Add(tabItem);

                            System.Windows.Controls.TabControl innerTab = new System.Windows.Controls.TabControl();
                            tabItem.Content = innerTab;
                            // Warning at 5 and alarm at 10, with no MaxValue set.
                            innerTab.Items.Add(new System.Windows.Controls.TabItem
                            {
                                Header = Privilix.Portable.Properties.Resources.VD_Gamma,
                                Content = new JalvaRel.CommonControlos.PolarChart()
                                {
                                    Angle = Privilix.Portable.Properties.Resources.VD_Angle,
                                    Radius = Privilix.Portable.Properties.Resources.VD_Gamma,
                                    ItemsSource = group.Imb,
                                    WarningLevel = 5,
                                    AlarmLevel = 10,
                                }
                            });
                            // Warning at 0.08 and alarm at 0.16, with MaxValue equal to the alarm
                            // level.
                            innerTab.Items.Add(new System.Windows.Controls.TabItem
                            {
                                Header = Privilix.Portable.Properties.Resources.VD_KT,
                                Content = new JalvaRel.CommonControlos.PolarChart()
                                {
                                    Angle = Privilix.Portable.Properties.Resources.VD_Angle,
                                    Radius = Privilix.Portable.Properties.Resources.VD_KT,
                                    ItemsSource = group.Tem,
                                    WarningLevel = 0.08,
                                    AlarmLevel = 0.16,
                                    MaxValue = 0.16
                                }
                            });
                        }
                    }

                    this.tab.SelectedIndex = 0;
                }

                this.noDataBox.Visibility = tab.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion Constructors
    }
}
