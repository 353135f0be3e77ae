/*
 * One channel's payload grid, with the ChannelHeader that maps its codes to amplitudes.
 */
namespace DALNORIO.Data.Stack
{
    public class ChannelData
    {
        public ChannelHeader Header { get; set; }
        /// <summary>[zone, period]; 0 = no pulse.</summary>
        public ushort[,] Payload { get; set; }
    }
}
