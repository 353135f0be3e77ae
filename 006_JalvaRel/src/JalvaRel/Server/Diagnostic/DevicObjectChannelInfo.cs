/*
 * Groups a device id, unique key, object id and channel into one record; only DeviceId is publicly
 * settable.
 */
namespace JalvaRel.Server.Diagnostic
{
    public class DevicObjectChannelInfo
    {
        public uint DeviceId { get; set; }
        public int ObjectId { get; internal set; }
        public uint DeviceUniqueKey { get; internal set; }
        public int Channel { get; internal set; }
    }

}
