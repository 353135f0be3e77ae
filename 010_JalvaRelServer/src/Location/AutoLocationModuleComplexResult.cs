/*
 * Holds a combined auto-location result: per-device, per-channel result sets, plus a list pairing
 * device ids with name strings.
 */
using System;
using System.Collections.Generic;
using JalvaRel.Circuit;
namespace JalvaRel.Server.Location
{
    public sealed class AutoLocationModuleComplexResult
    {
        public List<AutoLocationModuleResultSet> Data { get { return this._data; } set { this._data = value; } }
        public List<Tuple<DevId, string>> Names { get { return this._names; } set { this._names = value; } }
        /// <summary>
        /// Both lists start empty rather than null, but the setters accept any list, including
        /// null.
        /// </summary>
        private List<AutoLocationModuleResultSet> _data = new List<AutoLocationModuleResultSet>();
        private List<Tuple<DevId, string>> _names = new List<Tuple<DevId, string>>();
    }
}
