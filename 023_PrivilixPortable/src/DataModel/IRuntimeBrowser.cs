/*
 * Browser extension that shows a measure's runtime view inside a ContentControl.
 */
using System.Windows.Controls;

namespace Privilix.Portable.DataModel
{
    public interface IRuntimeBrowser : IDeviceMeasureBrowser
    {
        void ShowRuntime(ContentControl parent, MeasureInfo info);
    }
}
