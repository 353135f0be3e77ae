using System;
using System.ComponentModel;

namespace netExtensionLib.Localization
{
    /// <summary>
    /// A property-grid category read from a resource class in the current UI culture.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        private readonly Type _resourceType;

        public LocalizedCategoryAttribute(string resourceKey, Type resourceType)
            : base(resourceKey)
        {
            _resourceType = resourceType;
        }

        protected override string GetLocalizedString(string value) => LocalizedResource.Get(value, _resourceType);
    }
}
