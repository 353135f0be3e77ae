using System.Windows.Controls;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// A browser that can switch the channels shown for a measurement.
    /// </summary>
    public interface IChannelSwitchBrowser : IDeviceMeasureBrowser
    {
        /// <summary>
        /// Describes the channels that can be switched.
        /// </summary>
        ChannelSwitchInfo SwitchInfo { get; }

        /// <summary>
        /// Выделяет мышью определённые или n каналов.
        /// </summary>
        bool SwitchChannel(ContentControl parent, ChannelSelectionMode mode, uint[] selection);
    }
}
