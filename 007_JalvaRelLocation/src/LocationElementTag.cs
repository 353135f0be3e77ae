namespace JalvaRel.Location
{
    /// <summary>
    /// What a click in the designer hit: a node (IsElement) or the line after Current, before
    /// Next.
    /// </summary>
    public class LocationElementTag
    {
        public bool IsElement { get; set; }

        public LocationTreeItem Current { get; set; }

        public LocationTreeItem Next { get; set; }
    }
}
