/*
 * Reply data with two lists: discovered entries, each with addresses, Sn, protocol and QOS, and
 * DALNORIOSt status records.
 */
namespace DALNORIO.Data
{
    public class DALNORIODiscovered
    {
        public string Ip { get; set; }
        public string Mac { get; set; }
        public uint Sn { get; set; }
        public SProtocol Protocol { get; set; }
        public int QOS { get; set; }

    }
    public class DALNORIOStatusQuery
    {
        public System.Collections.Generic.List<DALNORIODiscovered> Discovered { get; set; } = new System.Collections.Generic.List<DALNORIODiscovered>();
        public System.Collections.Generic.List<DALNORIOSt> Status { get; set; } = new System.Collections.Generic.List<DALNORIOSt>();
    }
}
