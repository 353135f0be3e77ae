/*
 * Pairs a collection of line elements with pulse processor settings so both can be held and passed
 * as one object.
 */
using JalvaRel.Data.Processing;


namespace JalvaRel.Server.Diagnostic.Charts
{
    public class LineSettingsSummary
    {
        public LineElementCollection Elements
        {
            get
            {
                return _elements;
            }
            set
            {
                _elements = value;
            }
        }

        public GISPulseProcessorSettings Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        /// <summary>
        /// Both fields start as new empty instances, so the properties return non-null objects
        /// until a caller assigns null.
        /// </summary>
        private LineElementCollection _elements = new LineElementCollection();
        private GISPulseProcessorSettings _settings = new GISPulseProcessorSettings();
    }
}
