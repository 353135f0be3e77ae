namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// What an application tells about itself (shown by AboutWindow), and its version.
    /// </summary>
    public class ShortAppInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        /// <summary>The maker's web address, shown as text.</summary>
        public string Navigate { get; set; }
        public AppVersion Version { get; } = new AppVersion();

        /// <summary>
        /// A version "Major.Minor.Rev"; Rev is text (e.g. a build number).
        /// </summary>
        public class AppVersion
        {
            public int Major { get; set; }
            public int Minor { get; set; }
            public string Rev { get; set; } = string.Empty;

            /// <summary>
            /// "1.1.8528" gives 1, 1 and "8528"; missing parts stay 0 and empty, everything after the
            /// second dot is Rev.
            /// </summary>
            public static AppVersion Parse(string text)
            {
                var parts = text.Trim().Split(new[] { '.' }, 3);
                return new AppVersion
                {
                    Major = int.Parse(parts[0]),
                    Minor = parts.Length > 1 ? int.Parse(parts[1]) : 0,
                    Rev = parts.Length > 2 ? parts[2] : string.Empty
                };
            }

            /// <summary>
            /// Compares Major, then Minor, then Rev: as numbers when both are numbers, else as text.
            /// </summary>
            public bool IsHigher(AppVersion other)
            {
                if (Major != other.Major)
                {
                    return Major > other.Major;
                }
                if (Minor != other.Minor)
                {
                    return Minor > other.Minor;
                }
                if (long.TryParse(Rev, out var rev) && long.TryParse(other.Rev, out var otherRev))
                {
                    return rev > otherRev;
                }
                return string.CompareOrdinal(Rev ?? string.Empty, other.Rev ?? string.Empty) > 0;
            }

            public override string ToString()
            {
                return string.IsNullOrEmpty(Rev) ? $"{Major}.{Minor}" : $"{Major}.{Minor}.{Rev}";
            }
        }
    }
}
