namespace JalvaRel.Server.DB
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Collections.Generic;
    using netExtensionLib.Localization;

    /// <summary>
    /// Provides a type converter to convert enum objects to and from various other representations.
    /// </summary>
    public class EnumTypeConverter : EnumConverter
    {
        /// <summary>
        /// Collection of EnumMappers
        /// </summary>
        IEnumerable<EnumMapper> _mappings;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="enumType"></param>
        public EnumTypeConverter(Type enumType)
            : base(enumType)
        {
            // The query is lazy, so Enum.GetValues and the display names are re-evaluated on every
            // ConvertFrom. Changes to the attribute at runtime become visible.
            _mappings = Enum.GetValues(enumType).Cast<object>().Select(enumValue => new EnumMapper(enumValue, GetDisplayName(enumValue)));
        }

        /// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="culture">A CultureInfo object. If a null reference (Nothing in Visual Basic) is passed, the current culture is assumed.</param>
        /// <param name="value">The Object to convert.</param>
        /// <param name="destinationType">The Type to convert the value parameter to.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only enum values get display names; anything else, including null, goes through the
            // base converter.
            if (destinationType == typeof(string) && value != null && value.GetType().IsEnum)
            {
                return GetDisplayName(value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Converts the given object to an enum of this type.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="culture">The CultureInfo to use as the current culture.</param>
        /// <param name="value">The Object to convert.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Case-insensitive match against display names under the given culture. If two
                // values share a display name, the first declared one wins.
                EnumMapper match = _mappings.FirstOrDefault(mapping => string.Compare(mapping.Description, (string)value, true, culture) == 0);
                if (match != null)
                {
                    return match.Enum;
                }
            }
            // No display name matched, so the base converter tries the member names, such as
            // "Value1, Value2". It throws for text it cannot parse.
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Получение названия для отображения
        /// </summary>
        /// <param name="enumValue"></param>
        /// <returns></returns>
        private string GetDisplayName(object enumValue)
        {
            // GetField returns null for a value with no named member, such as a combined flags
            // value, so GetCustomAttributes throws there.
            var displayAttribute = EnumType.GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(EnumDisplayNameAttribute), false)
                .FirstOrDefault() as EnumDisplayNameAttribute;

            if (displayAttribute != null)
            {
                return displayAttribute.DisplayName;
            }
            // Without the attribute the member name is used, and ConvertFrom then matches that
            // name through the mappings.
            return Enum.GetName(EnumType, enumValue);
        }

        /// <summary>
        /// Gets a collection of standard values for the enum type.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <returns>A TypeConverter.StandardValuesCollection that holds a standard set of valid values.</returns>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Returns strings, not enum values, so editors list display names and ConvertFrom must
            // map them back.
            StandardValuesCollection enumCollection = base.GetStandardValues(context);
            List<string> namesCollection = new List<string>();
            foreach (object value in enumCollection)
            {
                namesCollection.Add(GetDisplayName(value));
            }
            return new StandardValuesCollection(namesCollection);
        }
    }

    /// <summary>
    /// Харктеристика определяющая отображаемое имя
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumDisplayNameAttribute : Attribute
    {
        /// <summary>
        /// Конструктор, задающий отображаемое имя
        /// </summary>
        /// <param name="name"></param>
        public EnumDisplayNameAttribute(string name)
        {
            DisplayName = name;
        }

        /// <summary>
        /// Отображаемое имя
        /// </summary>
        public string DisplayName { get; set; }
    }
}
