/*
 * Dialog that edits a device folder's threshold settings and repair history, which are stored as
 * string attributes on the folder. Execute acts only on folders whose FOLDERTYPE attribute is "3":
 * it parses the stored Warning, Alarm and MRZ values and the serialized repair lists into
 * properties, shows the window, and on confirmation writes everything back and saves.
 * Window_Loaded fills the controls from those properties, and done_Click reads them back. Each
 * repair entry lives in the list box as one string (date, a space, a bell character, then the
 * comment) and is split again when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Privilix.Portable.DataModel;
using netExtensionLib;
using netExtensionLib.Xml;

using System.Data;
using MySql.Data.MySqlClient;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Privilix.Portable.Plugins.I3
{
    /// <summary>
    /// Interaction logic for ThresholdsWindow.xaml
    /// </summary>
    public partial class ThresholdsWindow : Window
    {
        private DeviceFolder folder;

        /// <summary>
        /// These are the attribute keys the values are stored under; renaming one loses access to
        /// values already saved under the old key.
        /// </summary>
        public const string WARNING = "Warning";
        public const string ALARM = "Alarm";
        public const string MRZS = "MRZ";
        public const string DATE = "Date";
        public const string COMMENT = "Comment";

        /// <summary>
        /// Warning and Alarm hold combo-box indexes: 0 is the "no" entry, and 1 to 7 select row 0
        /// to 6 of I3Browser.Thresholds.
        /// </summary>
        public int Warning
        {
            get;
            set;
        }

        public int Alarm
        {
            get;
            set;
        }

        public int MRZ
        {
            get;
            set;
        }


        /// <summary>
        /// Parallel lists: entry i of RepairDate belongs with entry i of RepairComment. Execute may
        /// replace both with deserialized lists before the window is shown.
        /// </summary>
        public List<DateTime> RepairDate = new List<DateTime>();

        public List<string> RepairComment = new List<string>();

        public ThresholdsWindow(DeviceFolder folder)
        {
            this.folder = folder;
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only when the folder type matches and the user confirms. In every other
        /// case nothing is written and it returns false.
        /// </summary>
        public bool Execute()
        {
            if (folder.Attributes != null)
                    if (folder.Attributes.ContainsKey("FOLDERTYPE"))
                        if (folder.Attributes.Get("FOLDERTYPE") == "3")
                        {
                            int Warning_ = 0;
                            int Alarm_ = 0;
                            // 365 survives only when the MRZ attribute is absent. If the attribute
                            // is present but not a number, TryParse sets MRZ_ to 0, and the same
                            // applies to Warning_ and Alarm_.
                            int MRZ_ = 365;

                            if (folder.Attributes != null)
                            {
                                string folder_Warning = folder.Attributes.Get(WARNING);
                                string folder_Alarm = folder.Attributes.Get(ALARM);
                                string folder_MRZ = folder.Attributes.Get(MRZS);
                                string folder_Date = folder.Attributes.Get(DATE);
                                string folder_Comment = folder.Attributes.Get(COMMENT);
                                if (folder_Warning != null)
                                    int.TryParse(folder_Warning, out Warning_);
                                if (folder_Alarm != null)
                                    int.TryParse(folder_Alarm, out Alarm_);
                                if (folder_MRZ != null)
                                    int.TryParse(folder_MRZ, out MRZ_);
                                if (folder_Date != null)
                                    RepairDate = folder_Date.StringDeserializeAs<List<DateTime>>();
                                if (folder_Comment != null)
                                    RepairComment = folder_Comment.StringDeserializeAs<List<string>>();
                            }

                            Warning = Warning_;
                            Alarm = Alarm_;
                            MRZ = MRZ_;

                            // Blocks until done_Click or cancel_Click closes the window; only a
                            // true result leads to saving.
                            bool? dr = this.ShowDialog();

                            if (dr!=null && (bool)dr)
                            {
                                // Each list is serialized to a string so it fits in a single
                                // attribute.
                                string DateSerialization = RepairDate.StringSerializeAs();
                                string CommentSerialization = RepairComment.StringSerializeAs();

                                if (folder.Attributes != null)
                                {
                                    // Each key is updated if it already exists and added
                                    // otherwise.
                                    if (folder.Attributes.ContainsKey(WARNING))
                                        folder.Attributes.Set(WARNING, Warning.ToString());
                                    else
                                        folder.AddAttribute(WARNING, Warning.ToString());

                                    if (folder.Attributes.ContainsKey(ALARM))
                                        folder.Attributes.Set(ALARM, Alarm.ToString());
                                    else
                                        folder.AddAttribute(ALARM, Alarm.ToString());

                                    if (folder.Attributes.ContainsKey(MRZS))
                                        folder.Attributes.Set(MRZS, MRZ.ToString());
                                    else
                                        folder.AddAttribute(MRZS, MRZ.ToString());

                                    if (folder.Attributes.ContainsKey(DATE))
                                        folder.Attributes.Set(DATE, DateSerialization);
                                    else
                                        folder.AddAttribute(DATE, DateSerialization);

                                    if (folder.Attributes.ContainsKey(COMMENT))
                                        folder.Attributes.Set(COMMENT, CommentSerialization);
                                    else
                                        folder.AddAttribute(COMMENT, CommentSerialization);
                                }
                                else
                                {
                                    folder.AddAttribute(WARNING, Warning.ToString());
                                    folder.AddAttribute(ALARM, Alarm.ToString());
                                    folder.AddAttribute(MRZS, MRZ.ToString());
                                    folder.AddAttribute(DATE, DateSerialization);
                                    folder.AddAttribute(COMMENT, CommentSerialization);
                                }
                                // Persists the attribute changes; without this call the edits stay
                                // only in memory.
                                folder.SaveAttributes();
                                return true;
                            }
                        }     
            return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WarningModeCombo.Items.Add(Privilix.Portable.Properties.Resources.I3No);
            AlarmModeCombo.Items.Add(Privilix.Portable.Properties.Resources.I3No);

            // Seven threshold rows follow the "no" entry, so combo index i+1 corresponds to row i.
            // Each text shows column 2 as the acoustic level and column 1 as the TEV level.
            for (int i = 0; i < 7; i++)
            {
                string thr = Privilix.Portable.Properties.Resources.I3Acoustic + ": " + I3Browser.Thresholds[i, 2] + " " + Privilix.Portable.Properties.Resources.I3Unit_dBuV + ", " +
                       Privilix.Portable.Properties.Resources.I3TEV + ": " + I3Browser.Thresholds[i, 1] + " " + Privilix.Portable.Properties.Resources.I3Unit_dBmV;
                WarningModeCombo.Items.Add(thr);
                AlarmModeCombo.Items.Add(thr);
            }

            // The indexes are applied only after the items are added, so they resolve to entries.
            WarningModeCombo.SelectedIndex = Warning;
            AlarmModeCombo.SelectedIndex = Alarm;
            MRZBox.Text = MRZ.ToString();

           

            // Only pairs present in both lists are shown. Extra entries in the longer list do not
            // reach the list box, so done_Click does not write them back.
            int count = Math.Min(RepairDate.Count, RepairComment.Count);
            for (int i=0; i<count; i++)
                dateList.Items.Add(RepairDate[i].ToShortDateString() + " \a" + RepairComment[i]); // \a - separator date and comment


            Title = Privilix.Portable.Properties.Resources.Properties + " \"" + folder.Name + "\"";
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that value is stored as-is.
            this.Warning = WarningModeCombo.SelectedIndex;
            this.Alarm = AlarmModeCombo.SelectedIndex;

            int mrz;
            // An empty box, or a number too large for int, leaves MRZ at its previous value.
            if (int.TryParse(MRZBox.Text, out mrz))
                this.MRZ = mrz;

            // Both lists are rebuilt from the list box in display order, and that order is what
            // gets saved.
            this.RepairDate.Clear();
            this.RepairComment.Clear();

            foreach (Object o in dateList.Items)
            {
                // Splitting on the bell character gives the date text (with a trailing space) and
                // the comment. Only the first two parts are used, so a comment containing the bell
                // character is cut short.
                string[] s = Regex.Split(o.ToString(), "\a"); // \a - separator date and comment
                if (s.Length > 1)
                {
                    // Parses with the current culture, matching the ToShortDateString call that
                    // built the text.
                    RepairDate.Add(DateTime.Parse(s[0]));
                    RepairComment.Add(s[1]);
                }
            }

            this.DialogResult = true;
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void MRZBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Strips every non-digit, so "12a3" becomes "123", and moves the caret to the end when
            // anything was removed. Assigning Text re-raises this handler, which then finds
            // nothing to strip and stops.
            string offlinenumber = MRZBox.Text;
            if (offlinenumber != "")
            {
                MRZBox.Text = Regex.Replace(MRZBox.Text, "[^0-9]", "");
                if (offlinenumber != MRZBox.Text)
                    MRZBox.Select(MRZBox.Text.Length, 0);
            }
        }

        private void add_Click(object sender, RoutedEventArgs e)
        {
            // A new repair starts with the current date and an empty comment, as set by
            // AddRepair's constructor.
            AddRepair window = new AddRepair();
            window.Owner = this;
            bool? dres = window.ShowDialog();
            if (dres != null && (bool)dres == true)
                dateList.Items.Add(window.RepairDate.ToShortDateString() + " \a" + window.Comment);
        }

        private void delete_Click(object sender, RoutedEventArgs e)
        {
            object it = dateList.SelectedItem;
            if (it != null)
            {
                // After removal the first entry is selected, so delete can be pressed again right
                // away.
                dateList.Items.Remove(it);
                if (dateList.Items.Count > 0)
                    dateList.SelectedIndex = 0;
            }
        }

        private void dateList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            object it = dateList.SelectedItem;
            if (it != null)
            {
                AddRepair window = new AddRepair();
                window.Owner = this;
                // The selected entry is split back into date and comment to prefill the dialog; if
                // it has no separator, the dialog opens with its defaults.
                string[] s = Regex.Split(it.ToString(), "\a"); // \a - separator date and comment
                if (s.Length > 1)
                {
                    window.RepairDate = DateTime.Parse(s[0]);
                    window.Comment = s[1];
                }

                bool? dres = window.ShowDialog();
                if (dres != null && (bool)dres == true)
                    dateList.Items[dateList.SelectedIndex] = window.RepairDate.ToShortDateString() + " \a" + window.Comment;
            }
        }
    }
}
