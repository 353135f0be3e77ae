/*
 * Collects export values by integer key in two separate maps, Main through Add and Direct through
 * AddDirect.
 */
using System.Collections.Generic;

namespace Privilix.Portable.Export
{
    public class ExportHandlerResult
    {
        public Dictionary<int, double> Main => _main;

        public Dictionary<int, double> Direct => _direct;

        private readonly Dictionary<int, double> _main = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _direct = new Dictionary<int, double>();

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each key can be added once per map.
        /// </summary>
        public void Add(int key, double value)
        {
            _main.Add(key,value);
        }

        public void AddDirect(int key, double value)
        {
            _direct.Add(key,value);
        }
    }
}
