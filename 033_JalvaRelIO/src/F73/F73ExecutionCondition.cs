using System;
using JalvaRel.IO.Core;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// What a Function73Reader.Execute is asked to do: Command73 1 checks the configuration against ConfigCrc,
    /// Command73 4 fetches datasets newer than From as ReadSignalCase says.
    /// </summary>
    public class F73ExecutionCondition : IExecutionContext
    {
        public ushort Command73 { get; set; }

        public int ConfigCrc { get; set; }

        public DateTime From { get; set; }

        public ReadSignalCase ReadSignalCase { get; set; }
    }
}
