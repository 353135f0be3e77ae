using System.Collections.Generic;

namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Saved layout of a join diagram: block positions and line routes.
    /// </summary>
    public class SaveConfiguration
    {
        public List<JoinItemSaveConfiguration> Items { get; set; } = new List<JoinItemSaveConfiguration>();

        public List<BrokenLineSaveConfiguration> Lines { get; set; } = new List<BrokenLineSaveConfiguration>();
    }
}
