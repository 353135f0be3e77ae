/*
 * Keeps a dataset's appendices in one list; each item names its kind through Type.
 */
using System.Collections.Generic;

namespace JalvaRel.Data.CommonDataModel
{
    public class AppendixCollection
    {
        public List<Appendix> Items { get; } = new List<Appendix>();
    }
}
