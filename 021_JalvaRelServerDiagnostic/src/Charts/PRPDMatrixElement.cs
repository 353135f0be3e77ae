/*
 * Holds the timestamp of each hit on one matrix cell, plus an MXPolar value that starts as
 * MXPolar.Invariant.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;
    using System.Collections.Generic;

    public class PRPDMatrixElement
    {
        private readonly List<DateTime> _hits = new List<DateTime>();

        private MXPolar _polar = MXPolar.Invariant;

        public List<DateTime> Hits
        {
            get { return _hits; }
        }

        public MXPolar Polar
        {
            get { return _polar; }
            set { _polar = value; }
        }

        public void Add()
        {
            // Stores local time. Nothing here removes entries, and Hits exposes the live list.
            _hits.Add(DateTime.Now);
        }
    }
}
