/*
 * Code-behind for a WPF window that edits the defect list of a PdExpertSettings object in place:
 * it adds, copies, removes, imports and exports defects, and manages each defect's rule groups and
 * ordered rules through child dialogs. Selection drives the commands. The defect list's selected
 * item is the target of defect-level actions, and the rule group box's selected item is the target
 * of rule actions. Changing the defect or the inheritance combo resets the zone and group
 * selection and re-targets an open tester window. Done differs from Cancel only in raising
 * SaveNeeded before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JalvaRel.PdExpert;
using Microsoft.Win32;
using netExtensionLib.Collections;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Логика взаимодействия для PdexpertSettingsWindow.xaml
    /// </summary>
    public partial class PdExpertSettingsWindow : Window
    {
        internal const string NONINHERIT = "NONINHERIT";
        /// <summary>
        /// When non-null, Loaded selects this defect and closes the element named settings;
        /// otherwise the first defect is selected.
        /// </summary>
        private readonly PdDefect _selected;
        private readonly IPdDeviceLoader _pdDeviceLoader;
        private readonly PdExpertSettings _allSettings;
        private readonly List<PdDefect> _searchParents;
        private readonly PdExpertSettings _settings;
        /// <summary>
        /// Non-null only while the tester window is open; _testWindow_Closed clears it, so at most
        /// one tester exists at a time.
        /// </summary>
        private PDExpertTestWindow _testWindow;

        /// <summary>
        /// Edits the defects of settings in place. allSettings holds every defect in use (new ids
        /// go above all of them) and the base defects that inherited rules and the tester resolve
        /// against. With a selected defect the window opens on it alone; without a device loader
        /// the tester does not open.
        /// </summary>
        public PdExpertSettingsWindow(PdExpertSettings settings, PdDefect selected, PdExpertSettings allSettings, IPdDeviceLoader pdDeviceLoader)
        {
            _settings = settings;
            _selected = selected;
            _allSettings = allSettings;
            // ToList takes a snapshot at construction, so defects added to allSettings later are
            // not passed to the tester.
            _searchParents = allSettings.Defects.ToList();
            _pdDeviceLoader = pdDeviceLoader;
            InitializeComponent();
        }

        public Visibility ScopeVisibility => Visibility.Collapsed;

        public PdExpertSettings Settings => _settings;

        private void addDefect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The new defect's name comes from a resource template filled with its id.
                var r = new PdDefect {Id = GetRuleId()};
                r.Name = string.Format(Properties.Resources.PDS_NewRuleTemplate, r.Id);
                _settings.Defects.Add(r);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns one above the largest Id found in either list. For example, ids 1 and 3 here and
        /// 5 in allSettings give 6.
        /// </summary>
        private int GetRuleId()
        {
            // This early return is required because Max throws on an empty sequence. If only one
            // list is empty, the concatenation still has items.
            if (_settings.Defects.Count == 0 && _allSettings.Defects.Count == 0)
                return 1;

            return _settings.Defects
                            .Concat(_allSettings.Defects)
                            .Select(s => s.Id)
                            .Distinct()
                            .Max() + 1;
        }

        private void removeDefect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var r = defectList.SelectedItem as PdDefect;
                if ((r != null) && (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                {
                    _settings.Defects.Remove(r);
                    // Selects the first remaining defect, or null when the list is now empty. This
                    // raises SelectionChanged and so resets the group and zone selection.
                    defectList.SelectedItem = _settings.Defects.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ruleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AddRule();
        }

        private void addRule_Click(object sender, RoutedEventArgs e)
        {
            AddRule();
        }

        /// <summary>
        /// Shared by the Add button and a double-click on the rule list. It does nothing when no
        /// rule group is selected.
        /// </summary>
        private void AddRule()
        {
            try
            {
                var g = ruleGroupBox.SelectedItem as RuleGroup;
                if (g != null)
                {
                    var r = new Rule();
                    if (g.Rules.Count > 0)
                        r.Order = g.Rules.Min(i => i.Order) - 1;
                    var w = new PdRuleWindow(r) {Owner = this};
                    // The rule is only added when the dialog returns true; a cancelled dialog
                    // discards it.
                    if (w.ShowDialog().GetValueOrDefault())
                    {
                        g.Rules.Add(r);
                        // Re-sorting keeps the observable collection in the comparer's order after
                        // the append.
                        g.Rules.SortCollection(RuleOrderComparer.Current);
                }
            }
        }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void removeRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The rule comes from the Tag of the clicked element, so each row's button carries
                // its own rule.
                var r = ((FrameworkElement) sender).Tag as Rule;
                var g = ruleGroupBox.SelectedItem as RuleGroup;
                if ((r != null) && (g != null) && (r != null))
                {
                    if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        g.Rules.Remove(r);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the editor on the existing rule. The dialog result is ignored, and the group is
        /// not re-sorted afterwards.
        /// </summary>
        private void rule_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var r = ((FrameworkElement) sender).Tag as Rule;
                if (r != null)
                {
                    var w = new PdRuleWindow(r) {Owner = this};
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void defectPower_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var c = defectList.SelectedItem as PdDefect;
                if (c != null)
                {
                    // Power and reliability use the same PowerWindow and differ only in which
                    // defect property they pass.
                    var w = new PowerWindow(c.DefectPower) {Owner = this};
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void defectList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            HandleRuleOrBaseChanged();
        }

        /// <summary>
        /// Called when the selected defect or the inheritance choice changes. The null checks cover
        /// named controls that are not yet assigned, as when selection events fire while
        /// InitializeComponent is still running.
        /// </summary>
        private void HandleRuleOrBaseChanged()
        {
            try
            {
                if (zoneCombo != null)
                    zoneCombo.SelectedIndex = 0;
                if (ruleGroupBox != null)
                    ruleGroupBox.SelectedIndex = 0;
                // A non-modal tester stays open, so it is pointed at the newly selected defect,
                // which may be null.
                if (_testWindow != null)
                    _testWindow.Defect = defectList.SelectedItem as PdDefect;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void defectRel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var c = defectList.SelectedItem as PdDefect;
                if (c != null)
                {
                    var w = new PowerWindow(c.DefectReliability) {Owner = this};
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void addRuleGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var d = defectList.SelectedItem as PdDefect;
                if (d != null)
                {
                    var c = new RuleGroup();
                    d.RuleGroups.Add(c);
                    // Selects the new group before refreshing its header, so the rule editor
                    // immediately works on it.
                    ruleGroupBox.SelectedItem = c;
                    c.RefreshHeader();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void removeRuleGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var d = defectList.SelectedItem as PdDefect;
                var c = ruleGroupBox.SelectedItem as RuleGroup;
                if ((d != null) && (c != null))
                {
                    if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        d.RuleGroups.Remove(c);
                        // After removal, the selection falls back to the first remaining group.
                        ruleGroupBox.SelectedIndex = 0;
                        c.RefreshHeader();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            if (_selected != null)
            {
                defectList.SelectedItem = _selected;
                settings.IsCloseable = true;
                settings.Close();
            }
            else
            {
                defectList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Every way of closing the window also closes the settings element, using the same
        /// IsCloseable-then-Close pair as in Loaded.
        /// </summary>
        private void this_Closing(object sender, CancelEventArgs e)
        {
            settings.IsCloseable = true;
            settings.Close();
        }

        public event EventHandler SaveNeeded;
        private void OnSaveNeeded()
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null reference.
            var saveNeeded = SaveNeeded;
            if (saveNeeded != null)
                saveNeeded(this, new EventArgs());
        }

        private void copyDefect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var d = defectList.SelectedItem as PdDefect;
                if (d != null)
                {
                    // Clone is followed by copying the original's rule groups and an XML string
                    // round-trip. Because the round-trip deserializes into new objects, the copy's
                    // rule groups and rules are separate from the source.
                    var c = d.Clone();
                    c.RuleGroups = d.RuleGroups;
                    var newDefect = c.StringSerializeAs<PdDefect>().StringDeserializeAs<PdDefect>();
                    // The copy gets a fresh id from GetRuleId, and its name is built from the
                    // PDS_Copy template around the original name.
                    newDefect.Id = GetRuleId();
                    newDefect.Name = string.Format(Properties.Resources.PDS_Copy, newDefect.Name);
                    _settings.Defects.Add(newDefect);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void save_docx_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exports the current defects to a Word document at the chosen path.
                var d = new SaveFileDialog {FileName = "PD Expert", DefaultExt = ".docx", Filter = "Word (.docx)|*.docx"};
                if (d.ShowDialog().GetValueOrDefault())
                    PdExpertInfoSaver.ExportBasicInfoDoc(_settings, d.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void this_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var d = new OpenFileDialog {DefaultExt = ".pdes", Filter = "Pd Expert Settings (.pdes)|*.pdes"};
                if (d.ShowDialog().GetValueOrDefault())
                {
                    var newSetttings = d.FileName.FileDeserializeAs<PdExpertSettings>();
                    // If defects exist and the user answers Yes, the imported defects replace all
                    // of them. Otherwise, including when the list is empty, the imported defects
                    // are merged in.
                    if ((_settings.Defects.Count > 0) && (MessageBox.Show(Properties.Resources.PDS_ImportQuestion, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                    {
                        _settings.Defects.Clear();
                        foreach (var defect in newSetttings.Defects)
                            _settings.Defects.Add(defect);
                    }
                    else
                    {
                        // Matching uses this pre-loop snapshot, so only defects that existed
                        // before the import are replaced. Current ids 1 and 2 with imported ids 2
                        // and 3 end as 1, imported 2, 3.
                        var curDefects = _settings.Defects.ToArray();
                        foreach (var defect in newSetttings.Defects)
                        {
                            var curDefect = curDefects.FirstOrDefault(o => o.Id == defect.Id);
                            if (curDefect != null)
                                _settings.Defects.Remove(curDefect);

                            _settings.Defects.Add(defect);
                        }
                    }

                    // Reselecting index 0 refreshes the group selection and the tester for the new
                    // contents.
                    defectList.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var d = new SaveFileDialog {DefaultExt = ".pdes", Filter = "Pd Expert Settings (.pdes)|*.pdes"};
                // Writes the whole settings object, which import_Click can read back.
                if (d.ShowDialog().GetValueOrDefault())
                    _settings.FileSerializeAs(d.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ruleUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var g = ruleGroupBox.SelectedItem as RuleGroup;
                var r = ((FrameworkElement) sender).Tag as Rule;
                if ((r != null) && (g != null) && (g.Rules.Count > 1))
                {
                    // Finds the rule with the next larger Order and swaps the two values. With
                    // orders 1, 4 and 7, clicking 4 leaves it at 7 and the other rule at 4. The
                    // rule with the largest Order has no neighbour, so nothing changes.
                    var i = g.Rules.OrderBy(ri => ri.Order).FirstOrDefault(ri => ri.Order > r.Order);
                    if (i != null)
                    {
                        var t = r.Order;
                        r.Order = i.Order;
                        i.Order = t;
                        g.Rules.SortCollection(RuleOrderComparer.Current);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ruleDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var g = ruleGroupBox.SelectedItem as RuleGroup;
                var rule = ((FrameworkElement) sender).Tag as Rule;
                if ((rule != null) && (g != null) && (g.Rules.Count > 1))
                {
                    // This is the mirror of ruleUp: the swap is with the next smaller Order. The
                    // rule with the smallest Order stays in place.
                    var i = g.Rules.OrderByDescending(r => r.Order).FirstOrDefault(r => r.Order < rule.Order);
                    if (i != null)
                    {
                        var t = rule.Order;
                        rule.Order = i.Order;
                        i.Order = t;
                        g.Rules.SortCollection(RuleOrderComparer.Current);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Set by Done and Cancel before Close, so it is true only when the window was closed with
        /// one of those buttons and false for Escape or the title bar.
        /// </summary>
        public bool IsButtonPressed { get; set; }

        private void b_done_Click(object sender, RoutedEventArgs e)
        {
            IsButtonPressed = true;
            OnSaveNeeded();
            Close();
        }

        private void b_cancel_Click(object sender, RoutedEventArgs e)
        {
            IsButtonPressed = true;
            Close();
        }

        private void testRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a device loader the test button does nothing.
                if (_pdDeviceLoader == null)
                    return;
                // A second click while the tester is open does nothing; later defect changes reach
                // it through HandleRuleOrBaseChanged.
                if (_testWindow == null)
                {
                    var d = defectList.SelectedItem as PdDefect;
                    // The tester gets the selected defect, which may be null, and the parent
                    // snapshot taken in the constructor.
                    _testWindow = new PDExpertTestWindow(_pdDeviceLoader, d, _searchParents);
                    _testWindow.Owner = this;
                    _testWindow.Closed += _testWindow_Closed;
                    _testWindow.Show();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void _testWindow_Closed(object sender, EventArgs e)
        {
            if (_testWindow != null)
            {
                // Unsubscribing and clearing the field lets the next test click create a new
                // window.
                _testWindow.Closed -= _testWindow_Closed;
                _testWindow = null;
            }
        }

        private void editTags_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The defect comes from the clicked element's Tag, not from the list selection.
                var r = ((FrameworkElement) sender).Tag as PdDefect;
                if (r != null)
                {
                    var w = new TagsWindow(r) {Owner = this};
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void inheritCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            HandleRuleOrBaseChanged();
        }
    }
}
