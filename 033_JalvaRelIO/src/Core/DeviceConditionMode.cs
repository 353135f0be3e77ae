namespace JalvaRel.IO.Core
{
    /// <summary>
    /// Whether a device condition (an error bit of its status registers) is on.
    /// </summary>
    public enum DeviceConditionMode
    {
        ItemOff = 0,
        ItemOn = 1,
        /// <summary>The older name of ItemOn.</summary>
        Error = ItemOn
    }
}
