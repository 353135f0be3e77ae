// Stand-in for Odyssey.Controls.OutlookSection (Odyssey, not served): one section of an OutlookBar, a header and its content.
using System.Windows.Controls;

namespace Odyssey.Controls
{
    public class OutlookSection : HeaderedContentControl
    {
    }
}
