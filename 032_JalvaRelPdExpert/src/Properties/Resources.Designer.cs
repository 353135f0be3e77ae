namespace JalvaRel.PdExpert.Properties
{
    /// <summary>
    /// Localized texts of the PD expert: the zone captions and the name of the unclassified entry.
    /// </summary>
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("JalvaRel.PdExpert.Properties.Resources", typeof(Resources).Assembly));

        /// <summary>Looks up a localized string similar to ЗД1.</summary>
        public static string Z1 => ResourceManager.GetString("Z1", Culture);

        /// <summary>Looks up a localized string similar to ЗВД1.</summary>
        public static string Z11 => ResourceManager.GetString("Z11", Culture);

        /// <summary>Looks up a localized string similar to ЗД2.</summary>
        public static string Z2 => ResourceManager.GetString("Z2", Culture);

        /// <summary>Looks up a localized string similar to ЗВД2.</summary>
        public static string Z21 => ResourceManager.GetString("Z21", Culture);

        /// <summary>Looks up a localized string similar to ЦМ.</summary>
        public static string PowerCenterSrt => ResourceManager.GetString("PowerCenterSrt", Culture);

        /// <summary>Looks up a localized string similar to Неклассифицированные ЧР.</summary>
        public static string DefaultDefectName => ResourceManager.GetString("DefaultDefectName", Culture);
    }
}
