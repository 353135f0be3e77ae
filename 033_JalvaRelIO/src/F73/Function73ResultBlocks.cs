using System.Collections.Generic;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Result of a function-73 dataset read (command 4): the blocks of one dataset, Time being the dataset's device time.
    /// </summary>
    public class Function73ResultBlocks : Function73Result
    {
        public List<F73Block> Blocks { get; } = new List<F73Block>();
    }
}
