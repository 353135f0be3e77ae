/*
 * Extends a System.Data column with report layout data: a relative width, an alignment, group
 * flags, merge ranges and a string-keyed map of report elements. Columns are built from a name and
 * width, or copied from another column, which carries over only part of this state.
 */
using System.Collections.Generic;
using System.Data;

namespace JalvaRel.Reporting
{
    public class DataColumnExt : DataColumn
    {
        bool _isUiElement;
        /// <summary>
        /// A new column is centered unless it is set otherwise or copied from another column.
        /// </summary>
        TextAlignmentEd _alignment = TextAlignmentEd.Center;
        readonly Dictionary<string, IReportElement> _elementTypes = new Dictionary<string, IReportElement>();
        public HashSet<string> AddedGroups { get; } = new HashSet<string>();
        public List<DataColumnExtMerge> Merge { get; } = new List<DataColumnExtMerge>();
        /// <summary>
        /// This copies width, alignment and the IsGroup, IsGroupAdded and InHeaderGroup flags. It
        /// reuses the source's element dictionary rather than copying it, so adding to ElementTypes
        /// on either column shows in both. AddedGroups and Merge start empty, and GroupWithPrevious
        /// and MergeIndex keep their defaults.
        /// </summary>
        public DataColumnExt(DataColumnExt source) : base(source.ColumnName)
        {
            this.Width = source.Width;
            this.Alignment = source.Alignment;
            this.IsGroup = source.IsGroup;
            this.IsGroupAdded = source.IsGroupAdded;
            this.InHeaderGroup = source.InHeaderGroup;
            _elementTypes = source.ElementTypes;
            _isUiElement = source.IsUiElement;
        }

        public DataColumnExt(string name, double width) : base(name)
        {
            this.Width = width;
        }

        /// <summary>
        /// A column of width 1 (the widths are shares of the page width).
        /// </summary>
        public DataColumnExt(string name) : this(name, 1)
        {
        }

        public bool IsUiElement
        {
            get => _isUiElement;
            set => _isUiElement = value;
        }

        public TextAlignmentEd Alignment
        {
            get => _alignment;
            set => _alignment = value;
        }
        public Dictionary<string, IReportElement> ElementTypes => _elementTypes;

        public double Width { get; set; }
        public bool IsGroup { get; set; }
        public bool GroupWithPrevious { get; set; }
        public int MergeIndex { get; set; }
        public bool IsGroupAdded { get; set; }
        public bool InHeaderGroup { get; set; }
    }
}
