/*
 * Lets an enum be shown and entered by display names. An enum field may carry
 * EnumDisplayNameAttribute, and its text is used, or the member's own name if there is none, when
 * converting to string, when parsing a string back and when listing standard values. All three
 * paths go through GetDisplayName, so a name shown in a list parses back to the same member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using netExtensionLib.Localization;

namespace JalvaRel.Server.DB
{
    public class EnumTypeConverter : EnumConverter
    {
        /// <summary>
        /// Pairs each member with its display name. The query is deferred, so every ConvertFrom
        /// rebuilds it and runs GetDisplayName again.
        /// </summary>
        private IEnumerable<EnumMapper> _mappings;
        public EnumTypeConverter(Type enumType): base(enumType)
        {
            _mappings = Enum.GetValues(enumType).Cast<object>().Select(enumValue => new EnumMapper(enumValue, GetDisplayName(enumValue)));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            // Only enum values become display names; anything else, null included, goes to the
            // base converter.
            if (destinationType == typeof (string))
                if (value != null && value.GetType().IsEnum)
                    return GetDisplayName(value);

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Matching ignores case under the given culture, so "Running" and "running" give
                // the same member; an unmatched string falls to the base parse of member names.
                var found =
                    _mappings.FirstOrDefault(mapping => string.Compare(mapping.Description, (string) value, true, culture) == 0);
                if (found != null)
                    return found.Enum;
            }

            return base.ConvertFrom(context, culture, value);
        }

        private string GetDisplayName(object enumValue)
        {
            var attr =
                EnumType.GetField(enumValue.ToString()).GetCustomAttributes(typeof (EnumDisplayNameAttribute), false).
                    FirstOrDefault() as EnumDisplayNameAttribute;
            if (attr != null)
                return attr.DisplayName;
            return Enum.GetName(EnumType, enumValue);
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The base collection holds enum values; each is replaced by its display string, so
            // callers get text rather than enum members.
            var standardValues = base.GetStandardValues(context);
            var values = new List<string>();
            foreach (object value in standardValues)
            {
                values.Add(GetDisplayName(value));
            }
            return new StandardValuesCollection(values);
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumDisplayNameAttribute: Attribute
    {
        public EnumDisplayNameAttribute(string name)
        {
            DisplayName = name;
        }

        public string DisplayName { get; set; }
    }
}
