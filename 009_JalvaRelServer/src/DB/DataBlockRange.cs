/*
 * Groups F73 blocks under one timestamp. The list is created once and only exposed by reference,
 * so callers fill it through Blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalvaRel.Data;
using JalvaRel.IO.F73;

namespace JalvaRel.Server.DB
{
    public class DataBlockRange
    {
        public DateTime Time { get; set; }

        public List<F73Block> Blocks { get { return _blocks; } }

        readonly List<F73Block> _blocks = new List<F73Block>();


        /// <summary>
        /// Shows only the time, not the blocks.
        /// </summary>
        public override string ToString()
        {
            return Time.ToString();
        }
    }
}
