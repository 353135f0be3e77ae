namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A connection attribute of a device (dat_device_attribute): Id is the attribute id
    /// (see <see cref="DeviceAttributeNames"/>), Value its text.
    /// </summary>
    public class DeviceAttribute : BaseDbObject
    {
        public string Value { get; set; }
    }
}
