namespace JalvaRel.Location
{
    /// <summary>
    /// Kind of joint a route node is.
    /// </summary>
    public enum LocationTreeItemJointType
    {
        None,
        Unknown,
        Tee,
        Manual,
        Closed,
        Dirty,
    }
}
