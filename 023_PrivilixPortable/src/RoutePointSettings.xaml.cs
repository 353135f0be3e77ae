/*
 * Edits the mode, warning mode and alarm mode of one route point, and restores the original
 * parameters unless the dialog is confirmed. The constructor keeps a copy of the parameter list,
 * fills both threshold combos, and selects the stored values by index. done_Click writes the
 * selected indexes straight into the point's parameters. Window_Closing puts the copy back on any
 * close that did not set DialogResult to true, including Cancel, Escape and a failed save.
 */
using JalvaRel.Server.Routes;
using JalvaRel.CommonObjects;
using JalvaRel.Filtering;
using Privilix.Portable.DataModel;
using netExtensionLib.Xml;
using System;
using System.Windows;
using System.Windows.Input;
using Privilix.Portable.Plugins;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for RoutePointSettings.xaml
    /// </summary>
    public partial class RoutePointSettings : Window
    {
        #region Fields

        private readonly RoutePoint     _point;
        private readonly RoutePointParamList    _clone;

        #endregion

        public RoutePointSettings(RoutePoint point)
        {
            _point = point;
            // The round trip through a string gives a separate list, so the edits written in
            // done_Click do not reach this copy.
            _clone = point.Parameters.StringSerializeAs().StringDeserializeAs<RoutePointParamList>();

            InitializeComponent();

            // Index 0 of each threshold combo means no threshold, so row i of I3Browser.Thresholds
            // sits at combo index i + 1.
            WarningModeCombo.Items.Add(Properties.Resources.I3No);
            AlarmModeCombo  .Items.Add(Properties.Resources.I3No);

            // Seven rows are read; each label shows the column 2 value as the acoustic level and
            // the column 1 value as the TEV level.
            for (var i = 0; i < 7; i++)
            {
                var t = Properties.Resources.I3Acoustic   + ": " + I3Browser.Thresholds[i, 2]  + " " + Properties.Resources.I3Unit_dBuV
                      + ", "
                      + Properties.Resources.I3TEV      + ": " + I3Browser.Thresholds[i, 1]  + " " + Properties.Resources.I3Unit_dBmV;

                WarningModeCombo.Items.Add(t);
                AlarmModeCombo  .Items.Add(t);
            }

            // The stored values are the combo indexes themselves, matching what done_Click writes
            // back.
            ModeCombo           .SelectedIndex = point.Parameters.GetAs<int>((int)RouteParamKeys.Mode);
            WarningModeCombo    .SelectedIndex = point.Parameters.GetAs<int>((int)RouteParamKeys.WarningMode);
            AlarmModeCombo      .SelectedIndex = point.Parameters.GetAs<int>((int)RouteParamKeys.AlarmMode);
        }

        #region Event Handlers

        private void done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Edits go straight into the point's list; if a later write throws, DialogResult
                // stays unset and Window_Closing puts the copy back.
                _point.Parameters.SetByKey((int)RouteParamKeys.Mode,            ModeCombo           .SelectedIndex);
                _point.Parameters.SetByKey((int)RouteParamKeys.WarningMode,     WarningModeCombo    .SelectedIndex);
                _point.Parameters.SetByKey((int)RouteParamKeys.AlarmMode,       AlarmModeCombo      .SelectedIndex);
                
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Only a confirmed dialog keeps the edits; every other close swaps in the copy
                // taken in the constructor.
                if (DialogResult == true) return;
            
                _point.Parameters = _clone;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        #endregion
    }
}
