/*
 * Describes one report item: text of a given element type plus layout hints such as order, row,
 * column, width share, font size and color. The tag, insert tags, group and owning part are
 * excluded from XML serialization, while the text, type, result id and layout values are kept.
 * Clone builds a new element from these values.
 */
using System;
using System.Xml.Serialization;
using System.Text;

namespace JalvaRel.Reporting
{
    public class ReportElement : IReportElement
    {
        string _group;
        string _insertTag, _insertAfterTag;
        /// <summary>
        /// An element that is never configured has tag NULL, width share 1, font size 12 and color
        /// "Black".
        /// </summary>
        ReportElementTag _tag = ReportElementTag.NULL;
        float _widthIndex = 1;
        int _fontSize = 12;
        string _fontColor = "Black";

        public ReportElement()
        {
        }

        /// <summary>
        /// Reads the bytes as UTF-8; null input gives an empty string rather than null.
        /// </summary>
        public static string Decode(byte[] data)
        {
            if (data != null)
            {
                return Encoding.UTF8.GetString(data);
            }
            return string.Empty;
        }

        public ReportElement(string text, ReportElementType type)
        {
            Text = text;
            Type = type;
        }
        
        [XmlIgnore]
        public string InsertTag { get => _insertTag; set => _insertTag= value; }
        [XmlIgnore]
        public string InsertAfterTag { get => _insertAfterTag; set => _insertAfterTag = value; }

        [XmlIgnore]
        public ReportElementTag Tag { get => _tag; set => _tag = value; }
        [XmlIgnore]
        public string Group { get => _group; set => _group = value; }
        [XmlIgnore]
        public ReportPart Owner { get; set; }

        public long ResultId { get; set; }

        public float WidthIndex { get => _widthIndex; set => _widthIndex = value; }
        public int Order { get; set; }

        public int? Row { get; set; }

        public int? Column { get; set; }

        public int FontSize { get => _fontSize; set => _fontSize = value; }
        public string FontColor { get => _fontColor; set => _fontColor = value; }
        public long SubsysyemKey { get; set; }

        public string Text { get; set; }
        public ReportElementType Type { get; set; }

        /// <summary>
        /// An element counts as void only when its type is VOID and its text is null or empty, so a
        /// VOID element that carries text is not void.
        /// </summary>
        public bool IsVoid() => Type == ReportElementType.VOID && string.IsNullOrEmpty(Text);

        /// <summary>
        /// SubsysyemKey is not copied and stays 0 in the clone. Owner is the same part object, not
        /// a duplicate.
        /// </summary>
        public IReportElement Clone() => new ReportElement(Text, Type)
        {
            Column = Column,
            FontColor = FontColor,
            FontSize = FontSize,
            Order = Order,
            Owner = Owner,
            ResultId = ResultId,
            Row = Row,
            WidthIndex = WidthIndex,
            Group = Group,
            InsertAfterTag = InsertAfterTag,
            InsertTag = InsertTag,
            Tag = Tag
        };

        public override string ToString() => $"{Order}: {Text}";
    }
}
