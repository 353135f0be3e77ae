/*
 * Supplies a new GISControl as the content for this BaseContent subclass.
 */
using System.Windows.Controls;

namespace JalvaRel.Circuit.Join
{
    public class GIS : BaseContent
    {
        protected override ContentControl GetContent()
        {
            return new GISControl();
        }
    }
}
