namespace JalvaRel.Data
{
    /// <summary>
    /// A channel group of a device as the group list shows it: its id, name and the names of its channels.
    /// </summary>
    public class ChannelGroupViewModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
