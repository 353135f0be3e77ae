/*
 * Result records returned as a list: each has an Id and a byte Type, while Amp, State and Time are
 * nullable and may be absent.
 */
using System;

namespace DALNORIO.Data
{
    public class DALNORIOResultQuery
    {
        public System.Collections.Generic.List<DALNORIOResult> Items { get; set; } = new System.Collections.Generic.List<DALNORIOResult>();
    }
    public class DALNORIOResult
    {
        public string Id { get; set; }
        public float? Amp { get; set; }
        public byte? State { get; set; }
        public byte Type { get; set; }
        public DateTime? Time { get; set; }
    }
}
