namespace JalvaRel.Location
{
    /// <summary>
    /// The route stored for a channel (or a set of channels) with its propagation velocity.
    /// </summary>
    public class LocationTreeWrappeer
    {
        public uint[] ChannelKey { get; set; }

        public double VOP { get; set; } = double.NaN;

        public LocationTree Tree { get; set; }
    }
}
