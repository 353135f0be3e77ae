using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalvaRel.Data.Common.Tools
{
    /// <summary>
    /// What a set bit (0-15) of a status register means, in several languages.
    /// </summary>
    public class DeviceConditionMessage
    {
        public int Bit { get; set; }

        public List<DeviceConditionText> Messages { get; set; } = new List<DeviceConditionText>();

        /// <summary>
        /// The text in the UI language (its two-letter name), else the first one; null when there is none.
        /// </summary>
        public string GetText()
        {
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var text = Messages.FirstOrDefault(m => string.Equals(m.Culture, language, StringComparison.OrdinalIgnoreCase))
                ?? Messages.FirstOrDefault();
            return text?.Text;
        }
    }
}
