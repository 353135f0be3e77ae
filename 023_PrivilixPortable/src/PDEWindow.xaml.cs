/*
 * A WPF dialog that keeps an ordered list of override sets of defect rules on top of a base rule
 * set, and writes out the merged result. The constructor reads the rule-mode flags and custom file
 * from application settings. Check then loads the base settings and the saved override list from
 * PdSettingsManager paths. Add, rename, delete, reorder and edit change _overrideList in memory
 * only; done_Click writes both the list and the Join result. Join and GetOverridedItem share one
 * rule: a set with a higher Order wins. Editing passes the chosen set through _selectedSet to the
 * editor's Closing and SaveNeeded handlers.
 */
using netExtensionLib.Xml;
using netExtensionLib.Collections;
using Microsoft.Win32;
using netExtensionLib;
using JalvaRel.PdExpert;
using JalvaRel.CommonControlos;
using JalvaRel.Server.Diagnostic.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Privilix.Portable
{
    /// <summary>
    /// PDEWindow.xaml
    /// </summary>
    public partial class PDEWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Check may replace this instance, but setList.ItemsSource keeps the Items collection it
        /// was given in the constructor, so the list has to be swapped before that assignment,
        /// never after.
        /// </summary>
        private PdExpertSettingsOverrideList _overrideList = new PdExpertSettingsOverrideList();

        /// <summary>
        /// Stays an empty settings object when BasePath is empty or loading fails, so Join and
        /// compare then treat every override defect as new.
        /// </summary>
        private PdExpertSettings _base = new PdExpertSettings();

        /// <summary>
        /// Only used to build the DeviceTreePdDataLoader handed to the rule editor in EditSet.
        /// </summary>
        private DataModel.DeviceList _devices;

        private string _customFile;

        /// <summary>
        /// Read from application settings in the constructor; here it only decides whether rbBase
        /// starts checked.
        /// </summary>
        public bool OverrideRules { get; set; }

        public bool CustomRules { get; set; }

        public string CustomFile
        {
            get
            {
                return _customFile;
            }
            set
            {
                // Raising the change lets bound controls show a file picked in selectFile_Click.
                _customFile = value;
                OnPropertyChanged("CustomFile");
            }
        }

        /// <summary>
        /// Check runs before InitializeComponent and the ItemsSource assignment, so the list is
        /// bound to the loaded override sets rather than the empty default.
        /// </summary>
        public PDEWindow(DataModel.DeviceList devices)
        {
            _devices = devices;
            CustomRules = global::Privilix.Portable.Properties.Settings.Default.PDESCustom;
            OverrideRules = global::Privilix.Portable.Properties.Settings.Default.OverridePDES;
            CustomFile = global::Privilix.Portable.Properties.Settings.Default.PDESCustomFile;
            Check();
            InitializeComponent();
            // rbBase is checked only when both flags are false; if either OverrideRules or
            // CustomRules is true it stays unchecked.
            rbBase.IsChecked = !OverrideRules && !CustomRules;
            setList.ItemsSource = _overrideList.Items;
        }

        /// <summary>
        /// Loads the base first, then the override list; if the override file fails to load, an
        /// already loaded base is kept and the list stays empty, with the error shown in a message
        /// box.
        /// </summary>
        private void Check()
        {
            try
            {
                // Only emptiness is tested here, so a BasePath that names a missing file throws
                // and ends in the message box.
                if (!string.IsNullOrEmpty(PdSettingsManager.BasePath))
                {
                    _base = PdSettingsManager.BasePath.FileDeserializeAs<PdExpertSettings>();
                }

                // The override file is optional; without it the dialog starts with no sets.
                if (System.IO.File.Exists(PdSettingsManager.OverridedSets))
                {
                    _overrideList = PdSettingsManager.OverridedSets.FileDeserializeAs<PdExpertSettingsOverrideList>();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// DialogResult is set only after both writes succeed, so on any error the dialog stays
        /// open; if the second write fails, the override-set file has already been written.
        /// </summary>
        private void done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _overrideList.FileSerializeAs(PdSettingsManager.OverridedSets);
                Join().FileSerializeAs(PdSettingsManager.OverridedBase);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Worked example: base Ids 1,2,3; set A (Order 0) has Ids 2,5; set B (Order 1) has Ids
        /// 2,4. The result is 1 and 3 from the base, 2 from B, then the new Ids 4 (from B) and 5
        /// (from A), in that order.
        /// </summary>
        private PdExpertSettings Join()
        {
            // Culture and Version come from the base only; sets contribute defects alone.
            PdExpertSettings pdExpertSettings = new PdExpertSettings
            {
                Culture = _base.Culture,
                Version = _base.Version
            };
            // Keeps the base order and Ids, swapping each base defect for the highest-priority
            // override with the same Id.
            foreach (PdDefect defect in _base.Defects)
            {
                PdDefect overridedItem = GetOverridedItem(defect.Id);
                if (overridedItem == null)
                {
                    pdExpertSettings.Defects.Add(defect);
                }
                else
                {
                    pdExpertSettings.Defects.Add(overridedItem);
                }
            }

            // Appends defects whose Ids are not in the base; sets are visited from highest Order
            // down and the Any check skips Ids already added, so the highest set wins and
            // duplicates inside one set keep their first occurrence.
            foreach (PdDefect item in _overrideList.Items.OrderByDescending((PdExpertSettingsOverride l) => l.Order).SelectMany((PdExpertSettingsOverride o) => o.Defects))
            {
                if (!pdExpertSettings.Defects.Any((PdDefect d) => d.Id == item.Id))
                {
                    pdExpertSettings.Defects.Add(item);
                }
            }

            return pdExpertSettings;
        }

        /// <summary>
        /// Returns the first defect with this Id found while scanning sets from highest Order down,
        /// or null when no set has it; sets with equal Order are taken in list order because
        /// OrderByDescending is stable.
        /// </summary>
        public PdDefect GetOverridedItem(int key)
        {
            foreach (PdExpertSettingsOverride item in _overrideList.Items.OrderByDescending((PdExpertSettingsOverride i) => i.Order))
            {
                PdDefect pdDefect = item.Defects.FirstOrDefault((PdDefect d) => d.Id == key);
                if (pdDefect != null)
                {
                    return pdDefect;
                }
            }

            return null;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void renameSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The set comes from the Tag of the clicked control; if the Tag is not a set,
                // nothing happens.
                if ((sender as FrameworkElement).Tag is PdExpertSettingsOverride target)
                {
                    RenameWindow.Show(this, target, "Name");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void deleteSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!((sender as FrameworkElement).Tag is PdExpertSettingsOverride item))
                {
                    return;
                }

                // Any answer other than an explicit No removes the set.
                if (MessageBox.Show(global::Privilix.Portable.Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.No)
                {
                    // Removing a set leaves a gap in the Order values; only their relative order
                    // matters to Join, the reorder buttons and addSet_Click.
                    _overrideList.Items.Remove(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void addSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The picker is given the base settings, so a new set starts from defects taken
                // from the base.
                PDESetWindow pDESetWindow = new PDESetWindow(_base)
                {
                    Owner = this
                };
                if (pDESetWindow.ShowDialog().GetValueOrDefault())
                {
                    PdExpertSettingsOverride pdExpertSettingsOverride = new PdExpertSettingsOverride
                    {
                        Name = pDESetWindow.SetTitle
                    };
                    // Only checked entries are copied, and their Item objects are added as they
                    // are.
                    foreach (PdDefectItem item in pDESetWindow.Items.Where((PdDefectItem i) => i.IsChecked))
                    {
                        pdExpertSettingsOverride.Defects.Add(item.Item);
                    }

                    // The first set keeps the Order its type gives it; every later one gets the
                    // current maximum plus one (orders 0 and 3 give 4), so a new set has top
                    // priority in Join.
                    if (_overrideList.Items.Any())
                    {
                        pdExpertSettingsOverride.Order = _overrideList.Items.Max((PdExpertSettingsOverride i) => i.Order) + 1;
                    }

                    _overrideList.Items.Add(pdExpertSettingsOverride);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the delegate to a local before the null test means a handler removed on another
        /// thread cannot turn it null between test and call.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void selectFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog starts at the current CustomFile; cancelling leaves it unchanged.
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    FileName = CustomFile,
                    DefaultExt = ".pdes",
                    Filter = "PD Expert (.pdes)|*.pdes"
                };
                if (openFileDialog.ShowDialog().GetValueOrDefault())
                {
                    CustomFile = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void setList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // _selectedSet has to be set before EditSet, because EditSet and the editor's
                // Closing and SaveNeeded handlers all read it.
                _selectedSet = (setList.SelectedItem as PdExpertSettingsOverride);
                if (_selectedSet == null)
                {
                    return;
                }

                EditSet();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void edit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _selectedSet = ((sender as FrameworkElement).Tag as PdExpertSettingsOverride);
                if (_selectedSet == null)
                {
                    return;
                }

                EditSet();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private PdExpertSettingsOverride _selectedSet;

        /// <summary>
        /// Copies the set's defects into a settings object and round-trips it through string
        /// serialization, so the editor works on its own copy and the set changes only through
        /// SaveSet.
        /// </summary>
        private void EditSet()
        {
            PdExpertSettings pdExpertSettings = new PdExpertSettings();
            foreach (PdDefect defect in _selectedSet.Defects)
            {
                pdExpertSettings.Defects.Add(defect);
            }

            PdExpertSettingsWindow pdExpertSettingsWindow = new PdExpertSettingsWindow(pdExpertSettings.StringSerializeAs<PdExpertSettings>().StringDeserializeAs<PdExpertSettings>(), null, _base, new DeviceTreePdDataLoader(_devices))
            {
                Owner = this
            };
            // The handlers are attached only for the modal session and removed in finally, so they
            // are detached even if ShowDialog throws.
            pdExpertSettingsWindow.Closing += window_Closing;
            pdExpertSettingsWindow.SaveNeeded += window_SaveNeeded;
            try
            {
                pdExpertSettingsWindow.ShowDialog();
            }
            finally
            {
                pdExpertSettingsWindow.SaveNeeded -= window_SaveNeeded;
                pdExpertSettingsWindow.Closing -= window_Closing;
            }
        }

        /// <summary>
        /// On close without an editor button, compares the set as it is now with the editor's
        /// settings and offers to save only when they differ; saving here does not cancel the
        /// close.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                PdExpertSettingsWindow pdExpertSettingsWindow = sender as PdExpertSettingsWindow;
                if (pdExpertSettingsWindow == null || pdExpertSettingsWindow.IsButtonPressed || _selectedSet == null)
                {
                    return;
                }

                // The set is wrapped the same way as in EditSet, so the two serialized strings are
                // compared like for like.
                PdExpertSettings pdExpertSettings = new PdExpertSettings();
                foreach (PdDefect defect in _selectedSet.Defects)
                {
                    pdExpertSettings.Defects.Add(defect);
                }

                // The question is only asked when the serialized forms differ; an unchanged set
                // closes silently.
                if (pdExpertSettings.StringSerializeAs<PdExpertSettings>() != pdExpertSettingsWindow.Settings.StringSerializeAs<PdExpertSettings>() && MessageBox.Show(global::Privilix.Portable.Properties.Resources.SaveChanges, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SaveSet(pdExpertSettingsWindow);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void window_SaveNeeded(object sender, EventArgs e)
        {
            try
            {
                if (sender is PdExpertSettingsWindow window)
                {
                    SaveSet(window);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Refills the existing set in place, so the same object in _overrideList and in setList
        /// shows the editor's defects; _selectedSet must be non-null here.
        /// </summary>
        private void SaveSet(PdExpertSettingsWindow window)
        {
            _selectedSet.Defects.Clear();
            foreach (PdDefect defect in window.Settings.Defects)
            {
                _selectedSet.Defects.Add(defect);
            }
        }

        /// <summary>
        /// Swaps Order with the set whose Order is the nearest one strictly below it: with orders
        /// 1, 3 and 5, clicking the set at 5 gives it 3 and the other set 5. If none is lower,
        /// including when the only others share its Order, nothing changes.
        /// </summary>
        private void up_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as FrameworkElement).Tag is PdExpertSettingsOverride setting)
                {
                    int order = setting.Order;
                    PdExpertSettingsOverride pdExpertSettingsOverride = _overrideList.Items.OrderByDescending((PdExpertSettingsOverride i) => i.Order).FirstOrDefault((PdExpertSettingsOverride i) => i.Order < setting.Order);
                    if (pdExpertSettingsOverride != null)
                    {
                        setting.Order = pdExpertSettingsOverride.Order;
                        pdExpertSettingsOverride.Order = order;
                        // Runs only when a swap happened.
                        _overrideList.Items.SortCollection();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The mirror of up_Click: swaps with the nearest strictly higher Order, so orders 1, 3 and
        /// 5 with the set at 1 give it 3 and the other set 1.
        /// </summary>
        private void down_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as FrameworkElement).Tag is PdExpertSettingsOverride setting)
                {
                    int order = setting.Order;
                    PdExpertSettingsOverride pdExpertSettingsOverride = _overrideList.Items.OrderBy((PdExpertSettingsOverride i) => i.Order).FirstOrDefault((PdExpertSettingsOverride i) => i.Order > setting.Order);
                    if (pdExpertSettingsOverride != null)
                    {
                        setting.Order = pdExpertSettingsOverride.Order;
                        pdExpertSettingsOverride.Order = order;
                        _overrideList.Items.SortCollection();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Writes the same merged result as done_Click to a chosen file, without touching the
        /// settings files or closing the dialog; CustomFile is only the suggested name and is not
        /// updated.
        /// </summary>
        private void exportJoin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    FileName = CustomFile,
                    DefaultExt = ".pdes",
                    Filter = "PD Expert (.pdes)|*.pdes"
                };
                if (saveFileDialog.ShowDialog().GetValueOrDefault())
                {
                    Join().FileSerializeAs(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Close without a DialogResult makes ShowDialog return false, as Cancel does, and nothing
        /// is saved.
        /// </summary>
        private void this_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Works in two stages: first it lists set defects whose Ids are missing from the base and
        /// stops there; only if there are none does it list defects that differ from their base
        /// counterparts.
        /// </summary>
        private void compare_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as FrameworkElement).Tag is PdExpertSettingsOverride pdExpertSettingsOverride)
                {
                    List<string> list = new List<string>();
                    foreach (PdDefect @override in pdExpertSettingsOverride.Defects)
                    {
                        // Example: base Ids 1,2 and a set with Ids 2,7 report only the name of 7
                        // and skip the content check.
                        if (!_base.Defects.Any((PdDefect r) => r.Id == @override.Id))
                        {
                            list.Add(@override.Name);
                        }
                    }

                    if (list.Count > 0)
                    {
                        MessageBox.Show(global::Privilix.Portable.Properties.Resources.ThereAreNewRules + Environment.NewLine + string.Join(Environment.NewLine, list), Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // The join pairs each base defect with every set defect of the same Id; a pair
                    // counts as different when their serialized forms differ, and the set defect's
                    // name is listed.
                    foreach (var item in from a in _base.Defects
                                         join b in pdExpertSettingsOverride.Defects on a.Id equals b.Id
                                         select new
                                         {
                                             @base = a,
                                             other = b
                                         })
                    {
                        string text = item.@base.StringSerializeAs<PdDefect>();
                        if (item.other.StringSerializeAs<PdDefect>() != text)
                        {
                            list.Add(item.other.Name);
                        }
                    }

                    // The list is still empty from the first stage, so a count of zero here means
                    // every shared defect matched.
                    if (list.Count == 0)
                    {
                        MessageBox.Show(global::Privilix.Portable.Properties.Resources.RulesAreSame, Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show(global::Privilix.Portable.Properties.Resources.RulesAreDifferent + Environment.NewLine + string.Join(Environment.NewLine, list), Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
