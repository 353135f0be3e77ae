namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Position of a block, found again by its title.
    /// </summary>
    public class JoinItemSaveConfiguration
    {
        public string Title { get; set; }

        public double X { get; set; }

        public double Y { get; set; }
    }
}
