/*
 * WPF binding converters that turn device-tree data into what the UI shows. CustomToolsConverter
 * decides whether the custom tools menu appears for an IDeviceType and builds its MenuItem list
 * from the plugins returned by CustomToolsProcessor.Factory, wiring each item's Click to the
 * parent window when one is set. FolderImageConverter and RouteVisibleConverter read keys of a
 * FolderAttributeCollection to pick an image path, the join text or a Visibility, while
 * MeasureTypeConverter maps a MeasureType to a resource caption and MeasureImageConverter turns a
 * measure attribute, a parsed flag and a measure type into an icon or a window title. The
 * ConverterParameter, read as an integer, selects which result a converter produces, and every
 * converter here is one-way.
 */
namespace Privilix.Portable
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Privilix.Portable.CustomTools;
    using Privilix.Portable.DataModel;

    using JalvaRel.IO;

    /// <summary>
    /// Реализует IValueConverter для меню инструментов.
    /// </summary>
    [ValueConversion(typeof(Object), typeof(Object))]
    internal sealed class CustomToolsConverter : IValueConverter
    {
        #region Свойства

        /// <summary>
        /// Родительское окно
        /// </summary>
        public MainWindow Parent { get; set; }

        #endregion

        #region Методы IValueConverter

        /// <summary>
        /// Возвращает видимость/список пунктов меню.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Anything that is not an IDeviceType yields UnsetValue, so the binding falls back to
            // the target property's default instead of receiving a wrong-typed value.
            var type = value as IDeviceType;
            if (type == null)
                return DependencyProperty.UnsetValue;

            if (parameter == null)
                return DependencyProperty.UnsetValue;

            // Convert.ToInt32 accepts both a boxed integer and a numeric string, which is how a
            // XAML ConverterParameter usually arrives; 0 asks for the menu's visibility and 1 for
            // its items.
            var param = System.Convert.ToInt32(parameter);
            switch (param)
            {
                case 0: //Меню инструментов не для измерений терминалов Settings и для измерений с автоматическим прослушиванием Runtime
                    // The value is already known to be an IDeviceType; only when it is also a
                    // MeasureInfo are the Settings type and the Runtime attribute checked, and
                    // either one hides the menu before any plugin lookup.
                    var measInfo = value as MeasureInfo;
                    if (measInfo != null)
                        if (measInfo.Type == MeasureType.Settings || measInfo.Attribute == MeasureAttribute.Runtime)
                            return Visibility.Collapsed;
                    return GetVisibility(type);
                case 1:
                    return ItemsSource(type);
            }
            // Any parameter other than 0 or 1 yields UnsetValue.
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Возвращает видимость пунктов меню.
        /// </summary>
        private Visibility GetVisibility(IDeviceType type)
        {
            // A device type the factory does not support hides the menu without asking for its
            // plugins.
            if (!CustomToolsProcessor.Factory.IsSupports(type))
                return Visibility.Collapsed;

            // The owner kind picks which plugin flag counts, so a plugin that can apply only to
            // folders does not make the menu visible on a device or a measure. An owner not listed
            // here falls through to Collapsed.
            switch (type.DeviceTypeOwner)
            {
                case DeviceTypeOwner.Device:
                    if (CustomToolsProcessor.Factory.GetPlugins(type).Any(t => t.CanApplyToDevice))
                        return Visibility.Visible;
                    break;
                case DeviceTypeOwner.Folder:
                    if (CustomToolsProcessor.Factory.GetPlugins(type).Any(t => t.CanApplyToFolder))
                        return Visibility.Visible;
                    break;
                case DeviceTypeOwner.Measure:
                    if (CustomToolsProcessor.Factory.GetPlugins(type).Any(t => t.CanApplyToMeasure))
                        return Visibility.Visible;
                    break;
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Доступные пункты меню инструментов.
        /// </summary>
        public IEnumerable<MenuItem> ItemsSource(IDeviceType type)
        {
            // Returns a new list on each call; an empty list means no plugin matched the owner
            // kind.
            List<MenuItem> items = new List<MenuItem>();
            // Plugins are sorted by Title so the menu order does not depend on the order the
            // factory returns them in.
            foreach (var plugin in CustomToolsProcessor.Factory.GetPlugins(type).OrderBy(i => i.Title))
            {
                // Uses the same owner-specific flags as GetVisibility, so a plugin that made the
                // menu visible also appears among its items.
                switch (type.DeviceTypeOwner)
                {
                    case DeviceTypeOwner.Device:
                        if (plugin.CanApplyToDevice)
                            items.Add(GetMenuItem(plugin, type));
                        break;
                    case DeviceTypeOwner.Folder:
                        if (plugin.CanApplyToFolder)
                            items.Add(GetMenuItem(plugin, type));
                        break;
                    case DeviceTypeOwner.Measure:
                        if (plugin.CanApplyToMeasure)
                            items.Add(GetMenuItem(plugin, type));
                        break;
                }
            }
            return items;
        }

        /// <summary>
        /// Добавляет пункт меню по данным плагина.
        /// </summary>
        private MenuItem GetMenuItem(ICustomTools tools, IDeviceType type)
        {
            // FontWeight is set to Normal explicitly, so the item does not take a weight from its
            // container.
            var res = new MenuItem() { Header = tools.Title, FontWeight = FontWeights.Normal };
            // Stores the plugin and the device type it was built for on the item itself, so they
            // travel with it to the Click handler as the sender's Tag.
            res.Tag = new Tuple<ICustomTools, IDeviceType>(tools, type);
            // With no Parent the item is still created but has no Click handler.
            if (Parent != null)
                res.Click += Parent.ClickCustomTools;

            // Only plugins that also implement ICustomToolsExtended can supply an icon; others get
            // a text-only item.
            var extended = tools as ICustomToolsExtended;
            if (extended != null)
            {
                if (!String.IsNullOrEmpty(extended.IconSource))
                {
                    // GetImageSourceFromResource throws when the resource cannot be loaded; the
                    // catch returns the item without an icon, so a missing image never removes the
                    // menu entry.
                    try
                    {
                        // если картинка в ресурсах
                        res.Icon = new Image() { Source = GetImageSourceFromResource(extended.IconSource) };
                    }
                    catch
                    {
                        return res;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Создает источник изображения из ресурса в сборке
        /// </summary>
        internal static ImageSource GetImageSourceFromResource(string resourceName)
        {
            // относительный путь от родителя
            string adres = @"pack://application:,,,/Privilix.Portable;component/" + resourceName;

            var uriImageSource = new Uri(adres, UriKind.RelativeOrAbsolute);

            // BitmapFrame.Create loads the image from the URI, and any load failure is thrown to
            // the caller.
            BitmapFrame staticImageSourceFromEmbeddedBitmapFrame =
            BitmapFrame.Create(uriImageSource);

            return staticImageSourceFromEmbeddedBitmapFrame;
        }

        /// <summary>
        /// Only one-way binding is supported; converting back throws.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

    }

    /// <summary>
    /// Реализует IValueConverter для определения картинки папки по атрибутам папки.
    /// </summary>
    [ValueConversion(typeof(Object), typeof(Object))]
    internal sealed class FolderImageConverter : IValueConverter
    {
        /// <summary>
        /// Возвращает картинку папки.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Any exception during conversion is caught and yields null.
            try
            {
                var attrs = value as FolderAttributeCollection;
                // With no parameter the result is an image path. The keys are tested in a fixed
                // order and the first match wins, so a folder with both ROUTE and PDREPORTSETTINGS
                // gets route.png, and FOLDERTYPE takes precedence over all the others.
                if (parameter == null)
                {
                    if (attrs != null)
                    {
                        if (attrs.ContainsKey("FOLDERTYPE"))
                            return Attr.GetFolderImage(attrs.Get("FOLDERTYPE"));
                        if (attrs.ContainsKey("ROUTE"))
                            return "Images/route.png";
                        if (attrs.ContainsKey("ROUTE POINT"))
                            return "Images/marker.png";
                        if (attrs.ContainsKey("PDREPORTSETTINGS"))
                            return "Images/folder_r.png";
                    }
                    // A null collection, or one with none of the known keys, falls back to the
                    // plain folder image.
                    return "Images/folder.png";
                }

                // A numeric parameter selects a non-image result; a non-numeric string makes
                // Convert.ToInt32 throw, and the catch turns that into null.
                switch (System.Convert.ToInt32(parameter))
                {
                    // Parameter 0 shows the element only when the folder has a FOLDERJOIN
                    // attribute.
                    case 0:
                        if (attrs == null)
                            return Visibility.Collapsed;
                        return attrs.ContainsKey("FOLDERJOIN") ? Visibility.Visible : Visibility.Collapsed;
                    // Parameter 1 returns the FOLDERJOIN value itself, or null when the key is
                    // absent.
                    case 1:
                        if (attrs == null)
                            return null;
                        return attrs.ContainsKey("FOLDERJOIN") ? attrs.Get("FOLDERJOIN") : null;
                    // Parameter 2 needs FOLDERTYPE together with either ROUTE or ROUTE POINT;
                    // FOLDERTYPE alone stays collapsed.
                    case 2:
                        if (attrs == null)
                            return Visibility.Collapsed;
                        if (!attrs.ContainsKey("FOLDERTYPE"))
                            return Visibility.Collapsed;
                        if (attrs.ContainsKey("ROUTE") || attrs.ContainsKey("ROUTE POINT"))
                            return Visibility.Visible;
                        return Visibility.Collapsed;
                }

                // Parameters other than 0, 1 and 2 give null.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only one-way binding is supported; converting back throws.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(MeasureType), typeof(String))]
    internal sealed class MeasureTypeConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Null and values that are not a MeasureType pass through unchanged.
            if (value == null || !(value is MeasureType))
                return value;
            switch ((MeasureType)value)
            {
                case MeasureType.Settings:
                    return Properties.Resources.DeviceSettingsType;
                case MeasureType.HFUHF:
                    return Properties.Resources.MT_HF_UHF;
                case MeasureType.HF:
                    return Properties.Resources.MT_HF;
                case MeasureType.UHF:
                    return Properties.Resources.MT_UHF;
                case MeasureType.Acoustyc:
                    return Properties.Resources.MT_LF;
                case MeasureType.HFTDR:
                    return Properties.Resources.MT_HFTDR;
                case MeasureType.TDR:
                    return Properties.Resources.MT_TDR;
                case MeasureType.LFHF:
                    // LFHF has no caption of its own and is built from two captions joined by a
                    // plus sign.
                    return Properties.Resources.MT_LF + "+" + Properties.Resources.MT_HF;
                case MeasureType.Spectrum:
                    return Properties.Resources.MT_SPEC;
                case MeasureType.TEV:
                    return Properties.Resources.MT_TEV;
                case MeasureType.TEVAC:
                    return Properties.Resources.MT_TEVAC;
                case MeasureType.None:
                // None and Default produce an empty caption rather than their enum names.
                case MeasureType.Default:
                    return String.Empty;
                case MeasureType.Test:
                    return Properties.Resources.Test;
            }
            // An enum value with no case above is shown by its enum name.
            return value.ToString();
        }

        /// <summary>
        /// Only one-way binding is supported; converting back throws.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Конвертер, определяющий картинку измерения (для дерева и заголовка окон активного прослушивания).
    /// </summary>
    [ValueConversion(typeof(MeasureAttribute), typeof(String))]
    internal sealed class MeasureImageConverter : IMultiValueConverter
    {
        /// <summary>
        /// Builds a BitmapImage from a path relative to the application, such as
        /// "Images/binary.png".
        /// </summary>
        public static BitmapImage ConvertFromString(string stringPath)
        {
            BitmapImage src = new BitmapImage(new Uri(stringPath, UriKind.Relative));
            Image img = new Image();
            img.Source = src;
            return src;
        }
        #region Методы IMultiValueConverter

        /// <summary>
        /// values[0] is expected to be the MeasureAttribute, values[1] a bool parsed flag and
        /// values[2], when present, the MeasureType. A values[0] that is not a MeasureAttribute
        /// yields null.
        /// </summary>
        public Object Convert(Object[] values, Type targetType, Object parameter, CultureInfo culture)
        {
            var measAttr = values[0];
            MeasureAttribute attr;
            MeasureType measType;
            bool Parsed = false;
            if (measAttr is MeasureAttribute)
            {
                attr = (MeasureAttribute)measAttr;
                // With no parameter the result is the image for the tree; with any parameter it is
                // the window title.
                if (parameter == null)
                {
                    switch (attr)
                    {
                        case MeasureAttribute.Runtime:
                            // Runtime measures show the test image only when a third value is
                            // present and equals MeasureType.Test; otherwise they get the video
                            // image.
                            if (values.Length > 2)
                            {
                                measAttr = values[2];
                                if (measAttr is MeasureType)
                                {
                                    measType = (MeasureType)measAttr;
                                    if (measType == MeasureType.Test)
                                        return ConvertFromString("Images/test.png");
                                }
                            }
                            return ConvertFromString("Images/video.png");
                        case MeasureAttribute.BaseRfm:
                            return ConvertFromString("Images/baserfm.png");
                    }
                    // Attributes other than Runtime and BaseRfm fall through to the parsed flag; a
                    // non-bool values[1] counts as false and gives the untagged binary image.
                    measAttr = values[1];
                    if (measAttr is bool)
                    {
                        Parsed = (bool)measAttr;
                    }
                    if (Parsed)
                    {
                        return ConvertFromString("Images/binary_tagged.png");
                    }

                    return ConvertFromString("Images/binary.png");
                }
                // Title mode mirrors the image choice: a Runtime Test measure gets the test window
                // title, other Runtime measures the PD data window title, and BaseRfm its own
                // title.
                switch (attr)
                {
                    case MeasureAttribute.Runtime:
                        if (values.Length > 2)
                        {
                            measAttr = values[2];
                            if (measAttr is MeasureType)
                            {
                                measType = (MeasureType)measAttr;
                                if (measType == MeasureType.Test)
                                    return Properties.Resources.OnlineTestWindow;
                            }
                        }
                        return Properties.Resources.OnlinePdDataWindow;
                    case MeasureAttribute.BaseRfm:
                        return Properties.Resources.BaseRFM;
                }
            }
            // Also reached in title mode for attributes other than Runtime and BaseRfm, which have
            // no window title.
            return null;
        }

        /// <summary>
        /// Only one-way binding is supported; converting back throws.
        /// </summary>
        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
    #region Вспомогательные классы, реализующие интерфейс IValueConverter

    /// <summary>
    /// Реализует IValueConverter для определения видимости узла переподключения.
    /// </summary>
    [ValueConversion(typeof(Object), typeof(Visibility))]
    internal sealed class RouteVisibleConverter : IValueConverter
    {
        /// <summary>
        /// Возвращает видимость узла переподключения.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Any exception while reading the attributes hides the element.
            try
            {
                var attrs = value as FolderAttributeCollection;
                // With no parameter, the element is shown only for folders whose parent device
                // loads its data in Route mode, and only if the folder is not itself a route or
                // route point.
                if (parameter == null)
                {
                    if (attrs == null)
                        return Visibility.Collapsed;

                    // The owner folder and its ParentDevice are checked for null before the
                    // loading mode is looked up, so a detached collection stays collapsed.
                    var parentFolder = attrs.Owner;
                    if (parentFolder != null && parentFolder.ParentDevice != null && DataLoadingModes.GetMode(parentFolder.ParentDevice.Type) == DataLoadingMode.Route)
                    {
                        if (attrs == null)
                            return Visibility.Collapsed;
                        if (attrs.ContainsKey("ROUTE") || attrs.ContainsKey("ROUTE POINT"))
                            return Visibility.Collapsed;
                        // A FOLDERTYPE attribute with any value other than "1" hides the element;
                        // a folder without FOLDERTYPE stays visible.
                        if (attrs.ContainsKey("FOLDERTYPE") && attrs.Get("FOLDERTYPE") != "1")
                            return Visibility.Collapsed;
                        return Visibility.Visible;
                    }
                    else
                        return Visibility.Collapsed;
                }
                // Parameter 1 inverts the default: a null collection is visible, and only route
                // and route point folders are hidden.
                if (System.Convert.ToInt32(parameter) == 1)
                {
                    if (attrs == null)
                        return Visibility.Visible;
                    if (attrs.ContainsKey("ROUTE") || attrs.ContainsKey("ROUTE POINT"))
                        return Visibility.Collapsed;
                    return Visibility.Visible;
                }
                // Any other parameter shows the element only when the collection has a non-null
                // ID.
                if (attrs == null)
                    return Visibility.Collapsed;
                if (attrs.IsNull("ID"))
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only one-way binding is supported; converting back throws.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    #endregion
}
