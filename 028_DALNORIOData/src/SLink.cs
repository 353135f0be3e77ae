/*
 * Points at node content: a source string, its source kind (External by default) and an extension.
 */
namespace DALNORIO.Data
{
    public class SLink
    {
        public string Source { get; set; }
        public SLinkSource SourceType { get; set; } = SLinkSource.External;
        public string Ext { get; set; } = ".svg";
    }
}
