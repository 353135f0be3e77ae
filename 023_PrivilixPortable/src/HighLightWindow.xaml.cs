/*
 * Lets the user pick a highlight color for a whole DeviceFolder or for individual measurements,
 * and stores it as XML in the folder's "HL" attribute via HighlightCollection. In folder mode the
 * color lives in the single entry without a Time. In measures mode, measures are grouped by parent
 * folder and each measure time in ticks gets its own entry. The constructor preselects the color
 * already common to the target, and Done writes the choice back and closes. SaveAttribures drops
 * the attribute when no entries remain. HighlightColor wraps each list entry, and one transparent
 * entry stands for clearing the highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
        public partial class HighLightWindow
        {
                /// <summary>
                /// When non-null, folder mode takes precedence over _measures in both
                /// GetCommonHighlight and Done.
                /// </summary>
                private readonly DeviceFolder _folder;
                private readonly IEnumerable<DataModel.MeasureInfo> _measures;

                public HighLightWindow(DeviceFolder folder, IEnumerable<DataModel.MeasureInfo> measures)
                {
                        _folder = folder;
                        _measures = measures;
                        InitializeComponent();

                        // The first entry is the only one with isNull true; choosing it clears
                        // highlights rather than storing Transparent.
                        var colors = new[]
                        {
                                new HighlightColor(Colors.Transparent, true, Properties.Resources.None),
                                new HighlightColor(Colors.Red, false, Properties.Resources.StateAlarm),
                                new HighlightColor(Colors.Orange, false, Properties.Resources.StateWarning),
                                new HighlightColor(Colors.Green, false, Properties.Resources.StateNorm),
                                new HighlightColor(Colors.Gray, false, Properties.Resources.StateUndefined),
                                new HighlightColor(Colors.Blue, false, Properties.Resources.StateInfo + " 1"),
                                new HighlightColor(Colors.Purple, false, Properties.Resources.StateInfo + " 2"),
                                new HighlightColor(Colors.DodgerBlue, false, Properties.Resources.StateInfo + " 3"),
                        };

                        colorList.ItemsSource = colors;

                        // If there is no common color, or the stored color is not in this list,
                        // nothing is preselected.
                        var comonHighlight = GetCommonHighlight();
                        if (comonHighlight == null)
                        {
                                return;
                        }

                        // Matches by comparing the converted list color with the stored one, so
                        // the first list entry with that value is selected.
                        var col = colors.FirstOrDefault(i => i.IsEquals(comonHighlight));
                        if (col == null)
                        {
                                return;
                        }

                        colorList.SelectedItem = col;
                }

                private Highlight GetCommonHighlight()
                {
                        try
                        {
                                if (_folder != null)
                                {
                                        // For a folder, only the entry without a Time counts as
                                        // its own color; timed per-measure entries in the same
                                        // attribute are ignored here.
                                        var hl = _folder.GetAttribute("HL");
                                        if (string.IsNullOrEmpty(hl))
                                        {
                                                return null;
                                        }

                                        return HighlightCollection.FromXml(hl).Items.FirstOrDefault(i => !i.Time.HasValue);
                                }

                                if (_measures != null)
                                {
                                        Highlight result = null;
                                        // Grouped by parent folder because each folder stores the
                                        // highlights for its own measures.
                                        foreach (var deviceMeasures in _measures.GroupBy(m => m.Parent))
                                        {
                                                var hl = deviceMeasures.Key.GetAttribute("HL");

                                                // A folder with no "HL" attribute is skipped and
                                                // does not rule out a common color.
                                                if (!string.IsNullOrEmpty(hl))
                                                {
                                                        // Ticks of the selected measures' times, matched
                                                        // against each stored entry's Time.
                                                        var times = deviceMeasures.Select(m => m.Time.Ticks).Distinct().ToArray();
                                                        var hlc = HighlightCollection.FromXml(hl).Items.Where(i => i.Time.HasValue).Where(i => times.Contains(i.Time.Value)).ToArray();
                                                        // All matching entries in this folder must share one
                                                        // color; e.g. two selected times both Red pass,
                                                        // while Red and Green return null. No matching
                                                        // entries gives zero distinct colors and also
                                                        // returns null.
                                                        if (hlc.Select(i => i.Color).Distinct().Count() == 1)
                                                        {
                                                                // Each folder that passes replaces result, so the
                                                                // value returned comes from the last such folder.
                                                                result = hlc.FirstOrDefault();
                                                        }
                                                        else
                                                        {
                                                                return null;
                                                        }
                                                }
                                        }

                                        return result;
                                }

                                return null;
                        }
                        catch
                        {
                                // Any attribute or XML error just means no preselection.
                                return null;
                        }
                }

                private void Button_Click(object sender, RoutedEventArgs e)
                {
                        Done();
                }

                private void colorList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
                {
                        Done();
                }

                /// <summary>
                /// Does nothing without a selection; otherwise writes the color to the folder or to
                /// each selected measure's folder and closes with DialogResult true.
                /// </summary>
                private void Done()
                {

                        try
                        {

                                var color = colorList.SelectedItem as HighlightColor;
                                if (color == null)
                                {
                                        return;
                                }

                                if (_folder != null)
                                {
                                        HighlightCollection collection = null;
                                        var hl = _folder.GetAttribute("HL");
                                        if (string.IsNullOrEmpty(hl))
                                        {
                                                collection = new HighlightCollection();
                                        }
                                        else
                                        {
                                                collection = HighlightCollection.FromXml(hl);
                                        }

                                        collection.Trim(_folder);


                                        // The folder-wide highlight is the entry whose Time is
                                        // null.
                                        var comonHighlight = collection.Items.FirstOrDefault(i => !i.Time.HasValue);
                                        if (comonHighlight == null)
                                        {
                                                // A new entry is added only for a real color; for
                                                // the "None" entry it stays outside the collection,
                                                // so setting its color below changes nothing that is
                                                // saved.
                                                comonHighlight = new Highlight{Time = null};
                                                if (!color.IsNull)
                                                {
                                                        collection.Items.Add(comonHighlight);
                                                }
                                        }
                                        else
                                        {
                                                if (color.IsNull)
                                                {
                                                        // Choosing "None" removes the existing folder-wide
                                                        // entry; its color is still assigned below, but it
                                                        // is no longer in the collection.
                                                        collection.Items.Remove(comonHighlight);
                                                }
                                        }


                                        // Converted with Highlight.FromColor, the same conversion
                                        // IsEquals uses when matching a stored color.
                                        comonHighlight.Color = Highlight.FromColor((color.Color));
                                        SaveAttribures(_folder, collection);
                                }
                                else if (_measures != null)
                                {
                                        // Each parent folder is read, updated and saved once,
                                        // however many of its measures were selected.
                                        foreach (var deviceMeasures in _measures.GroupBy(m => m.Parent))
                                        {
                                                HighlightCollection collection = null;
                                                var hl = deviceMeasures.Key.GetAttribute("HL");
                                                if (string.IsNullOrEmpty(hl))
                                                {
                                                        collection = new HighlightCollection();
                                                }
                                                else
                                                {
                                                        collection = HighlightCollection.FromXml(hl);
                                                }

                                                collection.Trim(deviceMeasures.Key);

                                                // Entries are keyed by the measure's time in ticks,
                                                // so selected measures of one folder that share a
                                                // time also share an entry.
                                                foreach (var measure in deviceMeasures)
                                                {
                                                        if (color.IsNull)
                                                        {
                                                                collection.Remove(measure.Time.Ticks);
                                                        }
                                                        else
                                                        {
                                                                collection.Set(color.Color, measure.Time.Ticks);
                                                        }

                                                }

                                                SaveAttribures(deviceMeasures.Key, collection);

                                        }

                                }

                                // Reached only if no exception occurred; an error shows a message
                                // and keeps the window open.
                                DialogResult = true;
                        }
                        catch (Exception ex)
                        {
                                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                }

                /// <summary>
                /// Writes the serialized collection, or removes the attribute when the collection
                /// is empty, then persists the folder's attributes; e.g. clearing the last entry
                /// removes "HL" entirely.
                /// </summary>
                private static void SaveAttribures(DeviceFolder folder, HighlightCollection collection)
                {
                        if (collection.Items.Count > 0)
                        {
                                folder.AddAttribute("HL", collection.ToXml());
                        }
                        else
                        {
                                folder.RemoveAttrebute("HL");
                        }

                        folder.SaveAttributes();
                }

                /// <summary>
                /// Enter applies the current selection like the button does; Escape closes without
                /// setting DialogResult.
                /// </summary>
                private void Window_KeyDown(object sender, KeyEventArgs e)
                {
                        switch (e.Key)
                        {
                                case Key.Return:
                                        Done();
                                        break;

                                case Key.Escape:
                                        Close();
                                        break;
                        }
                }
        }

        /// <summary>
        /// One entry of the color list. Main and Blank always hold opposite visibilities driven by
        /// isNull: a real color gets Main Visible and Blank Collapsed, and the "None" entry the
        /// reverse.
        /// </summary>
        internal class HighlightColor
        {
                private readonly string _name;
                private readonly Color _color;
                private readonly bool _isNull;

                public HighlightColor(Color color, bool isNull, string name)
                {

                        _name = name;
                        _color = color;
                        _isNull = isNull;
                }

                public string Name { get { return _name; } }
                public bool IsEquals(Highlight highlight)
                {
                        return Highlight.FromColor(_color) == highlight.Color;
                }

                public Color Color
                {
                        get { return _color; }
                }

                public Brush Brush
                {
                        // A new brush is created on each read.
                        get { return new SolidColorBrush(_color); }
                }

                public Visibility Main { get { return _isNull ? Visibility.Collapsed : Visibility.Visible; } }

                public Visibility Blank { get { return !_isNull ? Visibility.Collapsed : Visibility.Visible; } }

                public bool IsNull { get { return _isNull; } }
        }
}
