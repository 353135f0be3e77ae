namespace JalvaRel.Circuit
{
    public static class DefaultTags
    {
        // Default tags
        public const string ALL = "ALL";

        // Default group only tags
        public const string OTHER = "OTHER";

        /// <summary>
        /// Tag codes as stored. GetTagName turns them into display text.
        /// </summary>
        public const string KV110 = "110KV";
        public const string KV220 = "220KV";
        public const string KV330 = "330KV";
        public const string Voltage_Transformer = "PT";
        public const string Current_Transformer = "CT";

        // Default elements tags
        public const string Spacer = "Spacer";
        public const string Single_Phase = "SingleCable";
        public const string Three_Phase = "ThreeCable";
        public const string Nice_Cable = "NiceCable";

        public const string RENVITOR = "RENVITOR";
        /// <summary>
        /// Returns the localized display name for a known tag code. The match is exact and
        /// case-sensitive. Unknown codes, RENVITOR among them, come back unchanged.
        /// </summary>
        public static string GetTagName(this string tag) => tag switch
        {
            OTHER => Properties.Resources.Tag_Other,
            Current_Transformer => Properties.Resources.Tag_Current_Transformer,
            ALL => Properties.Resources.Tag_ALL,
            KV110 => Properties.Resources.Tag_110KV,
            KV220 => Properties.Resources.Tag_220KV,
            KV330 => Properties.Resources.Tag_330KV,
            Voltage_Transformer => Properties.Resources.Tag_Voltage_Transformer,
            Spacer => Properties.Resources.Tag_Spacer,
            Single_Phase => Properties.Resources.Tag_Single_Cable,
            Three_Phase => Properties.Resources.Tag_Three_Cable,
            Nice_Cable => Properties.Resources.Tag_Nice_Cable,
            _ => tag,
        };
    }
}
