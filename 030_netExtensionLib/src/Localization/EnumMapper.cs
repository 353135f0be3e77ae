namespace netExtensionLib.Localization
{
    /// <summary>
    /// Pairs an enum value with the text shown for it.
    /// </summary>
    public class EnumMapper
    {
        public EnumMapper(object enumValue, string description)
        {
            Enum = enumValue;
            Description = description;
        }

        public object Enum { get; }

        public string Description { get; }
    }
}
