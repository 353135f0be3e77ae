using System;
using System.ComponentModel;

namespace netExtensionLib.Localization
{
    /// <summary>
    /// A display name read from a resource class in the current UI culture.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Event)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly Type _resourceType;

        public LocalizedDisplayNameAttribute(string resourceKey, Type resourceType)
            : base(resourceKey)
        {
            _resourceType = resourceType;
        }

        public override string DisplayName => LocalizedResource.Get(DisplayNameValue, _resourceType);
    }
}
