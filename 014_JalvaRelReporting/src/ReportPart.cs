/*
 * Groups report elements under one object, rule and device, with a severity and a save time.
 * Report takes the latest of these save times as its own time.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JalvaRel.Reporting
{
    public class ReportPart
    {
        private readonly List<ReportElement> _elements = new List<ReportElement>();
        public long ObjectId { get; set; }
        public int RuleKey { get; set; }
        public long DeviceKey { get; set; }

        public Severity Severity { get; set; }

        public DateTime SaveTime { get; set; }

        public List<ReportElement> Elements => _elements;
    }
}
