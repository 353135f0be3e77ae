namespace DALNORIO.Data
{
    /// <summary>
    /// Level of a node in the equipment tree: City > Sub(station) > Eq(uipment) > Dev(ice).
    /// </summary>
    public enum SNodeType
    {
        Container = 0,
        City = 1,
        Sub = 2,
        Eq = 3,
        Dev = 4,
    }
}
