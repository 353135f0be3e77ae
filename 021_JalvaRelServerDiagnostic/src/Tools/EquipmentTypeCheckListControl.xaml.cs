/*
 * Shows a check list of every GeneralEquipmentType value and keeps the bound ItemsSource
 * collection in step with the checks. Setting ItemsSource rebuilds one SelectebleEquipmentType per
 * enum value, checks those already in the collection and assigns the array to typeList.
 * select_Checked then adds the clicked item's type to that same collection or removes it.
 * GeneralEquipmentTypeConverter maps enum values to resource strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JalvaRel.Data;
using System;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class EquipmentTypeEditor : UserControl
    {
        /// <summary>
        /// A new collection triggers ItemsSourceChanged and rebuilds the list; adding to or
        /// removing from the same collection does not.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource",
            typeof(ICollection<GeneralEquipmentType>),
            typeof(EquipmentTypeEditor),
            new FrameworkPropertyMetadata(null, ItemsSourceChanged));

        public EquipmentTypeEditor()
        {
            InitializeComponent();
        }

        public ICollection<GeneralEquipmentType> ItemsSource
        {
            get { return (ICollection<GeneralEquipmentType>) GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as EquipmentTypeEditor;
            if (c != null)
                c.ItemsSourceChanged();
        }

        /// <summary>
        /// The list is built from the enum values, not from ItemsSource. With a null ItemsSource
        /// every item starts unchecked, and types in the collection are matched by value through
        /// the join.
        /// </summary>
        private void ItemsSourceChanged()
        {
            var items =
                Enum.GetValues(typeof (GeneralEquipmentType))
                    .OfType<GeneralEquipmentType>()
                    .Select(
                        t =>
                            new SelectebleEquipmentType
                                {
                                    Type = t
                                })
                    .ToArray();
            if (ItemsSource != null)
            {
                foreach (var intersect in items.Join(ItemsSource, a => a.Type, b => b, (a, b) => a))
                {
                    intersect.IsChecked = true;
                }
            }
            typeList.ItemsSource = items;
        }

        private void select_Checked(object sender, RoutedEventArgs e)
        {
            var v = (sender as FrameworkElement).Tag as SelectebleEquipmentType;
            // The handler does nothing if the Tag is not a SelectebleEquipmentType or if
            // ItemsSource is null.
            if (v == null)
                return;
            if (ItemsSource == null)
                return;
            // The Contains checks stop this handler from adding a type twice and make removing a
            // type that is not there do nothing.
            if (v.IsChecked)
            {
                if (!ItemsSource.Contains(v.Type))
                    ItemsSource.Add(v.Type);
            }
            else
            {
                if (ItemsSource.Contains(v.Type))
                    ItemsSource.Remove(v.Type);
            }
        }
    }

    /// <summary>
    /// Row model for one check box, holding the enum value and its checked state; it raises no
    /// change notifications.
    /// </summary>
    class SelectebleEquipmentType
    {
        public GeneralEquipmentType Type { get; set; }
        public bool IsChecked { get; set; }
    }

    public sealed class GeneralEquipmentTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not a GeneralEquipmentType, and enum members without a case, are
            // returned unchanged; ConvertBack throws.
            if (value is GeneralEquipmentType)
            {
                var v = (GeneralEquipmentType) value;
                switch (v)
                {
                    case GeneralEquipmentType.Cable:
                        return Resources.EQT_Cable;
                    case GeneralEquipmentType.Engine:
                        return Resources.EQT_Engine;
                    case GeneralEquipmentType.GIS:
                        return Resources.EQT_GIS;
                    case GeneralEquipmentType.OverheadPowerLines:
                        return Resources.EQT_OverheadPowerLines;
                    case GeneralEquipmentType.PowerTransformer:
                        return Resources.EQT_PowerTransformer;
                    case GeneralEquipmentType.Any:
                        return Resources.EQT_Any;
                }
                return value;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
