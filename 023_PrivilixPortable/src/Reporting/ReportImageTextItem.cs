/*
 * Plain data holder that pairs a bitmap with a caption and an optional description for an
 * image-and-text report block.
 */
using System.Drawing;

namespace Privilix.Portable.Reporting
{
    public class ReportImageTextItem
    {
        public Bitmap Image
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }
    }
}
