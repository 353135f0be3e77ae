/*
 * Event arguments carrying string key/value parameters and a settable Sender; the constructor
 * copies the pairs, keeping the first value when a key repeats.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class FeetbackParamEventArgs : EventArgs
    {
        public const string COMMONUPDATE= "COMMONUPDATE";
        public FeetbackParamEventArgs(params KeyValuePair<string,string>[] values)
        {
            foreach (var value in values)
            {
                if(!_parameters.ContainsKey(value.Key))
                    _parameters.Add(value.Key,value.Value);
            }
        }

        public object Sender { get; set; }

        /// <summary>
        /// Initialised at declaration, so the dictionary exists before the constructor body fills
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public Dictionary<string, string> Parameters
        {
            get { return _parameters; }
        }
    }
}
