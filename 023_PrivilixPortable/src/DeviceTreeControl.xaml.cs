/*
 * Hosts a device tree whose vertical scroll position is remembered across reloads in a static
 * field shared by every instance of the control. Setting Devices queues ItemsChanged on the
 * dispatcher. ItemsChanged hooks the tree's ScrollViewer and scrolls back to the saved offset.
 * scroll_ScrollChanged then re-requests that offset until the actual offset lands within 10 units
 * of it. Only after that does it start recording new offsets into the shared field.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using netExtensionLib.net4.Wpf;

namespace Privilix.Portable
{

        public partial class DeviceTreeControl  // UserControl
        {
                public DeviceTreeControl()
                {
                        InitializeComponent();
                }

                /// <summary>
                /// Scrolls the selected item into view, which matters when a selection is made from
                /// code rather than by clicking.
                /// </summary>
                private void item_Selected(object sender, RoutedEventArgs e)
                {
                        var item = sender as TreeViewItem;
                        item?.BringIntoView();
                }

                public IEnumerable<DataModel.PortableDevice> Devices
                {
                        get => (IEnumerable<DataModel.PortableDevice>)GetValue(DevicesProperty);
                        set => SetValue(DevicesProperty, value);
                }

                public static readonly DependencyProperty DevicesProperty = DependencyProperty.Register(
                        "Devices",
                        typeof(IEnumerable<DataModel.PortableDevice>),
                        typeof(DeviceTreeControl),
                        new UIPropertyMetadata(null, Callback));

                /// <summary>
                /// BeginInvoke defers ItemsChanged until after the property change has been
                /// processed, so the tree can build its items and visual children before the
                /// ScrollViewer is searched for and scrolled.
                /// </summary>
                private static void Callback(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                        var treeControl = d as DeviceTreeControl;
                        if (treeControl == null)
                        {
                                return;
                        }

                        treeControl.Dispatcher.BeginInvoke(new System.Action(treeControl.ItemsChanged));
                }

                /// <summary>
                /// Static, so the last offset is shared by all instances and survives the window
                /// being closed and reopened within one process.
                /// </summary>
                private static double position = 0;
                /// <summary>
                /// False while a restore is under way, so the scroll events caused by the restore
                /// itself do not overwrite the saved position.
                /// </summary>
                private bool _canSave = false;
                /// <summary>
                /// Counts restore attempts for the current load; scroll_ScrollChanged re-requests
                /// the offset only while this is below 10.
                /// </summary>
                private int _iter = 0;
                private void ItemsChanged()
                {
                        try
                        {

                                if (Devices == null)
                                {
                                        return;
                                }

                                _canSave = false;
                                _iter = 0;
                                var scroll = deviceTree.FindVisualChild<ScrollViewer>();
                                if (scroll == null)
                                {
                                        return;
                                }

                                scroll.ScrollChanged += scroll_ScrollChanged;
                                scroll.ScrollToVerticalOffset(position);

                        }
                        catch
                        {
                        }
                }

                private void scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
                {
                        var scroll = sender as ScrollViewer;
                        if (scroll == null)
                        {
                                return;
                        }

                        if (!_canSave)
                        {
                                // Being within 10 units of the saved offset counts as restored;
                                // e.g. saved 300 and current 295 passes. The event that confirms
                                // the restore is not itself recorded.
                                if (System.Math.Abs(scroll.VerticalOffset - position) < 10)
                                {
                                        _canSave = true;
                                        return;
                                }
                                else
                                {
                                        // The requested offset may not have taken effect yet, so
                                        // the scroll is asked for again on the dispatcher. After
                                        // 10 misses it stops asking, but _canSave stays false, so
                                        // nothing is recorded until the offset comes within 10
                                        // units again or the next load.
                                        if (_iter < 10)
                                        {
                                                this.Dispatcher.BeginInvoke(new System.Action(() => { scroll.ScrollToVerticalOffset(position); }));
                                        }

                                        _iter++;
                                        return;
                                }

                        }

                        // Reached only once the restore has succeeded, so from then on every
                        // scroll updates the shared offset.
                        position = scroll.VerticalOffset;
                }
        }
}
