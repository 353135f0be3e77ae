/*
 * Dialog that lets the user choose a measurement from the device tree. The constructor takes the
 * previously chosen measure, expands its parents and selects it once the dispatcher reaches
 * background priority. It enables the "selected" button only when such a measure exists. A
 * double-click or the done button reads the tree's current item, while the selected button reuses
 * the measure passed in. Both set SelectedMeasure, then close with DialogResult true only for
 * certain measure types and leave the dialog open otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Privilix.Portable.DataModel;

namespace Privilix.Portable
{
        public partial class DeviceTreeWindow
        {
                public DeviceTreeWindow(IEnumerable<DataModel.PortableDevice> devices, MeasureInfo selectedMeasure)
                {
                        InitializeComponent();
                        _selectedMeasure = selectedMeasure;
                        // Expands the ancestors first, so the measure's node is reachable in the
                        // tree before it is marked selected.
                        selectedMeasure?.Parent.ExpandUp();
                        deviceTree.Devices = devices;
                        deviceTree.deviceTree.MouseDoubleClick += deviceTree_MouseDoubleClick;
                        if (selectedMeasure != null)
                        {
                                // Deferred at Background priority so the selection is applied
                                // after the tree has been given its devices and has had a chance
                                // to lay out.
                                this.Dispatcher.BeginInvoke(new System.Action(() => { _selectedMeasure.IsSelected = true; }), DispatcherPriority.Background);
                        }

                        if (_selectedMeasure == null)
                        {
                                selected.IsEnabled = false;
                        }

                }

                private void deviceTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
                {
                        Done();
                }

                /// <summary>
                /// The measure passed in, kept apart from SelectedMeasure, which holds the user's
                /// final pick that DeviceTreePdDataLoader reads.
                /// </summary>
                private readonly MeasureInfo _selectedMeasure;
                public MeasureInfo SelectedMeasure { get; set; }

                private void done_Click(object sender, RoutedEventArgs e)
                {
                        Done();
                }

                private void Done()
                {
                        try
                        {
                                // A tree item that is not a MeasureInfo gives null and leaves the
                                // dialog open.
                                SelectedMeasure = deviceTree.deviceTree.SelectedItem as MeasureInfo;
                                if (SelectedMeasure == null)
                                {
                                        return;
                                }

                                // UHF, EMI, HFUHF and HFTDR close the dialog; for any other type
                                // SelectedMeasure is still set but the dialog stays open.
                                switch (SelectedMeasure.Type)
                                {
                                        case MeasureType.UHF:
                                        case MeasureType.EMI:
                                        case MeasureType.HFUHF:
                                        case MeasureType.HFTDR:
                                                DialogResult = true;
                                                break;
                                }

                        }
                        catch (Exception ex)
                        {
                                // Errors are shown in a message box and the dialog stays open.
                                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                }

                private void selected_Click(object sender, RoutedEventArgs e)
                {
                        try
                        {
                                if (_selectedMeasure == null)
                                {
                                        return;
                                }

                                SelectedMeasure = _selectedMeasure;
                                if (SelectedMeasure == null)
                                {
                                        return;
                                }

                                // This button accepts UHF, EMI and HFUHF; for any other type,
                                // HFTDR included, the dialog stays open.
                                switch (SelectedMeasure.Type)
                                {
                                        case MeasureType.UHF:
                                        case MeasureType.EMI:
                                        case MeasureType.HFUHF:
                                                DialogResult = true;
                                                break;
                                }

                        }
                        catch (Exception ex)
                        {
                                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                }
        }
}
