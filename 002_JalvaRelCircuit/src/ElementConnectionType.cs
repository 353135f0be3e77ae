namespace JalvaRel.Circuit
{
    /// <summary>
    /// Whether an element type is a connection point to another schematic.
    /// </summary>
    public enum ElementConnectionType
    {
        None,
        CanConnect,
    }
}
