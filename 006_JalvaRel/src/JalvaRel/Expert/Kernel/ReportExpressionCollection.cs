/*
 * Resolves text keys to strings in one culture. Items holds sets, each a key with texts in several
 * cultures; ResetValues flattens them into the cached Values dictionary for the current Culture.
 * Get, ParseGet and Format read only that cache. The cache is rebuilt when Culture or Items is
 * assigned, or built lazily on the first read of Values; editing the sets in place does not
 * rebuild it.
 */
namespace Jalvarel.Expert.Kernel
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Xml.Serialization;

    public sealed class ReportExpressionCollection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Captured from the thread culture when the type is first used; each new instance copies
        /// it, so a later change affects only instances created afterwards.
        /// </summary>
        public static CultureInfo DefaultCulture { get; set; } = Thread.CurrentThread.CurrentCulture;

        private CultureInfo _culture = DefaultCulture;

        private Dictionary<string, string> _values;

        [XmlIgnore]
        public CultureInfo Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
                ResetValues();
            }
        }

        /// <summary>
        /// For each key, picks the text for the exact culture name, then the text for the
        /// two-letter language, then the culture-less text, comparing case-insensitively; a key
        /// with none of these is omitted. Example: for ru-RU, texts tagged "ru" and "" give the
        /// "ru" text. Grouping pools sets that share a key into one entry. With a null culture the
        /// previous cache is kept.
        /// </summary>
        public void ResetValues()
        {
            if (_culture != null)
            {

                _values = new Dictionary<string, string>();
                foreach (var group in _items.GroupBy(i => i.Key))
                {
                    var expression = group.SelectMany(g => g.Items)
                        .FirstOrDefault(i => !string.IsNullOrEmpty(i.Culture) && i.Culture.ToLowerInvariant() == _culture.Name.ToLowerInvariant());
                    if (expression == null)
                    {
                        expression = group.SelectMany(g => g.Items)
                        .FirstOrDefault(i => !string.IsNullOrEmpty(i.Culture) && i.Culture.ToLowerInvariant() == _culture.TwoLetterISOLanguageName.ToLowerInvariant());
                    }
                    if (expression == null)
                    {
                        expression = group.SelectMany(g => g.Items)
                        .FirstOrDefault(i => string.IsNullOrEmpty(i.Culture));
                    }

                    if (expression != null)
                    {
                        _values.Add(group.Key, expression.Value);
                    }
                }
            }
        }

        [XmlIgnore]
        public Dictionary<string, string> Values
        {
            get
            {
                // With a null culture ResetValues builds nothing, so an empty dictionary is cached
                // instead.
                if (_values == null)
                {
                    ResetValues();
                }
                return _values ?? (_values = new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// A missing key yields an empty string, not null.
        /// </summary>
        public string Get(string key)
        {
            if (Values.TryGetValue(key, out string val))
            {
                return val;
            }

            return string.Empty;
        }

        const string EXPRESSIONTEF = "$";
        /// <summary>
        /// Treats text wrapped in $ as a key: " $Name$ " looks up "Name". Every $ is removed before
        /// the lookup. Text that is not wrapped, or whose key is unknown, comes back unchanged and
        /// untrimmed.
        /// </summary>
        public string ParseGet(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var temp = text.Trim();
            if (temp.StartsWith(EXPRESSIONTEF) && temp.EndsWith(EXPRESSIONTEF))
            {
                var key = temp.Replace(EXPRESSIONTEF, string.Empty).Trim();
                if (Values.TryGetValue(key, out string val))
                {
                    return val;
                }
            }
            return text;
        }

        /// <summary>
        /// An unknown or empty expression gives an empty string; without args the text is returned
        /// unformatted.
        /// </summary>
        public string Format(string key, params object[] args)
        {
            var expression = Get(key);
            if (string.IsNullOrEmpty(expression))
            {
                return string.Empty;
            }
            if (args.Length == 0)
            {
                return expression;
            }
            return string.Format(expression, args);
        }

        private ObservableCollection<ReportExpressionSet> _items = new ObservableCollection<ReportExpressionSet>();

        public ObservableCollection<ReportExpressionSet> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                OnPropertyChanged("Items");
                ResetValues();
            }
        }

    }

}
