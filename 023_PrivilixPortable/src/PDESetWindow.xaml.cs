/*
 * Lets the user pick defects from the supplied settings: each defect is wrapped in a checkable row
 * and bound to ruleList. The dialog closes with a true result only when at least one row is
 * checked, and Items gives the caller the rows with their check state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JalvaRel.PdExpert;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для PDESetWindow.xaml
    /// </summary>
    public partial class PDESetWindow
    {
        private readonly List<PdDefectItem> _items = new List<PdDefectItem>();
        /// <summary>
        /// Starts with the localized default name for a new set until a caller assigns SetTitle.
        /// </summary>
        private string _setTitle = Properties.Resources.PDE_NewSet;
        public PDESetWindow(PdExpertSettings baseSettings)
        {
            InitializeComponent();
            // Every row starts unchecked, so the user must tick at least one before done_Click
            // will accept.
            _items.AddRange(baseSettings.Defects.Select(b => new PdDefectItem { Item = b }));
            ruleList.ItemsSource = _items;
        }

        internal List<PdDefectItem> Items => _items;
        
        public string SetTitle
        {
            get => _setTitle;
            set => _setTitle = value;
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            // With nothing checked, DialogResult stays unset and the window simply stays open.
            if (Items.Where(i => i.IsChecked).Any())
                DialogResult = true;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void this_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }

    internal class PdDefectItem
    {
        public PdDefect Item { get; set; }
        public bool IsChecked { get; set; }
    }
}
