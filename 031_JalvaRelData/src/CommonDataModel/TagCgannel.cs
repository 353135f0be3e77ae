namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// The class tag of a channel for one mod, as a number of MSTag.ClassTag.All (255 for a class not in the list).
    /// </summary>
    public class TagCgannel
    {
        public TagCgannel(byte channel, byte mod, byte @class)
        {
            Channel = channel;
            Mod = mod;
            Class = @class;
        }

        public byte Channel { get; }

        public byte Mod { get; }

        public byte Class { get; }

        public TagCgannel Clone(byte mod)
        {
            return new TagCgannel(Channel, mod, Class);
        }
    }
}
