/*
 * Shows a SubsytemSettingGroup as an editable grid. Each change of BindingInfo goes through the
 * dependency property callback, which rebuilds the columns: a read-only device-name column, then
 * one text box column per header id, ordered by header text and bound to that row's cell by id.
 * Rows from GetRows are stored back into the group and become the grid source. Setting BindingInfo
 * to null empties the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Jalvarel.Expert.Kernel;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Interaction logic for SubsystemSettingsTable.xaml
    /// </summary>
    public partial class SubsystemSettingsTable : UserControl
    {
        public SubsystemSettingsTable()
        {
            InitializeComponent();
        }

        public SubsystemCollection SubsystemCollection { get; set; }

        public SubsytemSettingGroup BindingInfo
        {
            get { return (SubsytemSettingGroup)GetValue(BindingInfoProperty); }
            set
            {
                SetValue(BindingInfoProperty, value);             
            }
        }

        // Using a DependencyProperty as the backing store for BindingInfo.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BindingInfoProperty =
            DependencyProperty.Register("BindingInfo", typeof(SubsytemSettingGroup), typeof(SubsystemSettingsTable),
            new PropertyMetadata(null,BindingInfoChangedCallback));

        /// <summary>
        /// PropertyMetadata needs a static callback; it forwards to the instance and ignores any
        /// other object type.
        /// </summary>
        private static void BindingInfoChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var table = d as SubsystemSettingsTable;
            table?.BindingInfoChangedCallback();
        }

        private void BindingInfoChangedCallback()
        {
            try
            {
                if (BindingInfo == null)
                {
                    this.grid.ItemsSource = null;
                    this.grid.Columns.Clear();
                }
                else
                {
                    Dictionary<int, string> headerRelation;
                    // GetRows also fills headerRelation, which maps each cell id to its header
                    // text.
                    var rows = this.BindingInfo.GetRows(out headerRelation);
                    BindingInfo.Rows = rows;
                    var headerTemplate = this.Resources["HeaderTemplate"] as DataTemplate;
                    // Clearing first keeps repeated assignments from stacking columns.
                    this.grid.Columns.Clear();
                    this.grid.Columns.Add(new DataGridTextColumn
                    {                       
                        Foreground = Brushes.DarkBlue,
                        IsReadOnly = true,
                        Binding = new Binding($@"Cells[{int.MaxValue}].Name"),
                        Header = Properties.Resources.Device,
                        HeaderTemplate = headerTemplate
                    });
                    // Columns follow header text, not id: {5:"B", 3:"A"} gives column A for id 3,
                    // then B for id 5.
                    foreach (var column in headerRelation.OrderBy(t=>t.Value))
                    {
                        this.grid.Columns.Add(
                            new DataGridTemplateColumn()
                            {
                                CellTemplate = this.GetDataTemplateForColumn(column.Key),
                                Header = column.Value,
                                HeaderTemplate = headerTemplate
                            });
                    }
                    this.grid.ItemsSource = rows;
                }
            }
            catch(Exception ex)
            {
                // The grid may be left half built when this is shown.
                MessageBox.Show(ex.Message,  Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }           
        }       

        /// <summary>
        /// Builds the cell template in code because the cell id is known only at run time; the text
        /// box edits Value two-way, writing back on lost focus, and takes its menu, tooltip and
        /// colour from the same cell.
        /// </summary>
        public DataTemplate GetDataTemplateForColumn(int id)
        {
            var dt = new DataTemplate();
            var fef = new FrameworkElementFactory(typeof(TextBox));
            fef.SetBinding(TextBox.TextProperty,
                new Binding($@"Cells[{id}].Value") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            fef.SetBinding(ContextMenuProperty,
                new Binding($@"Cells[{id}].Menu"));
            fef.SetBinding(ToolTipProperty, new Binding($@"Cells[{id}].Hint"));
            fef.SetBinding(ForegroundProperty, new Binding($@"Cells[{id}].Color"));
            // A zero border makes the text box look like a plain grid cell.
            fef.SetValue(BorderThicknessProperty, new Thickness(0));
            dt.VisualTree = fef;
            return dt;
        }
    }
}
