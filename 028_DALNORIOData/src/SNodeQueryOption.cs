namespace DALNORIO.Data
{
    /// <summary>
    /// Children: the nodes under the queried one; Direct: the queried node itself.
    /// </summary>
    public enum SNodeQueryOption
    {
        Children = 0,
        Direct = 1,
    }
}
