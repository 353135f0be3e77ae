namespace netExtensionLib.Xps
{
    /// <summary>
    /// What a report page shows below its content: its number and the page count.
    /// </summary>
    public class BaseFooterModel
    {
        public int PageNumber { get; set; }

        public int PageCount { get; set; }

        public override string ToString() => $"{PageNumber} / {PageCount}";
    }
}
