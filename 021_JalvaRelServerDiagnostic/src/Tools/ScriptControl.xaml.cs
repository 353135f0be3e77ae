/*
 * A rich text box for script input that highlights keywords. Words fills the SyntaxProvider's tag
 * list. Each edit restarts a 750 ms timer, and when it fires, Search clears all formatting and
 * passes every Run to CheckWordsInRun. CheckWordsInRun splits the run's text on whitespace and
 * special characters and queues the known words in m_tags. Format then paints the queued words
 * blue and bold and empties the list. The _canSetTimer flag and the detached TextChanged handler
 * keep these formatting changes from restarting the timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using JalvaRel.IO;
using JalvaRel.IO.JS;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Управление для ввода скриптов.
    /// </summary>
    public partial class ScriptControl : UserControl
    {
        /// <summary>
        /// FontColor, BlockFontSize and IsBold share the IsBoldChanged callback, so changing any
        /// one of them reapplies all three to the whole box.
        /// </summary>
        public static readonly DependencyProperty FontColorProperty =
            DependencyProperty.Register("FontColor",
            typeof(String),
            typeof(ScriptControl),
            new FrameworkPropertyMetadata("Black", IsBoldChanged));

        public static readonly DependencyProperty BlockFontSizeProperty =
            DependencyProperty.Register("BlockFontSize",
            typeof(Int32),
            typeof(ScriptControl),
            new FrameworkPropertyMetadata(12, IsBoldChanged));

        public static readonly DependencyProperty IsBoldProperty =
            DependencyProperty.Register("IsBold",
            typeof(Boolean),
            typeof(ScriptControl),
            new FrameworkPropertyMetadata(false, IsBoldChanged));

        /// <summary>
        /// The Text getter reads the document itself, not this property's stored value, so text the
        /// user types is returned even though it never passes through SetValue.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text",
            typeof(String),
            typeof(ScriptControl),
            new FrameworkPropertyMetadata(null, TextChanged));

        /// <summary>
        /// Only the String items of the assigned sequence become keywords, and other items are
        /// dropped by OfType.
        /// </summary>
        public static readonly DependencyProperty WordsProperty =
            DependencyProperty.Register("Words",
            typeof(IEnumerable),
            typeof(ScriptControl),
             new FrameworkPropertyMetadata(null, WordsChanged));

        #region FontColor
        public String FontColor
        {
            get { return (String)GetValue(FontColorProperty); }
            set { SetValue(FontColorProperty, value); }
        }
        #endregion FontColor

        #region BlockFontSize
        public Int32 BlockFontSize
        {
            get { return (Int32)GetValue(BlockFontSizeProperty); }
            set { SetValue(BlockFontSizeProperty, value); }
        }
        #endregion BlockFontSize

        #region IsBold
        public Boolean IsBold
        {
            get { return (Boolean)GetValue(IsBoldProperty); }
            set { SetValue(IsBoldProperty, value); }
        }

        private static void IsBoldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScriptControl v = d as ScriptControl;
            if (v != null)
                v.IsBoldChanged(e.NewValue as String);
        }

        /// <summary>
        /// The size is given in points and converted to pixels. The colour is parsed from the
        /// FontColor string, such as the default "Black", and a string that ColorConverter cannot
        /// parse makes this throw.
        /// </summary>
        internal void IsBoldChanged(String text)
        {
            if (IsBold)
                TextInput.FontWeight = FontWeights.Bold;
            else
                TextInput.FontWeight = FontWeights.Normal;
            TextInput.FontSize = FlowDocumentTools.PointsToPixels(BlockFontSize);
            var color = (Color)ColorConverter.ConvertFromString(FontColor);
            TextInput.Foreground = new SolidColorBrush(color);
        }
        #endregion IsBold

        #region Text
        public String Text
        {
            get
            {
                return new TextRange(TextInput.Document.ContentStart,
                    TextInput.Document.ContentEnd).Text;
            }
            set { SetValue(TextProperty, value); }
        }

        private static void TextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScriptControl v = d as ScriptControl;
            if (v != null)
                v.TextChanged(e.NewValue as String);
        }

        /// <summary>
        /// Replaces the whole document with a single paragraph holding the text in bold.
        /// </summary>
        internal void TextChanged(String text)
        {
            Paragraph p = new Paragraph();
            p.Inlines.Add(new Bold(new Run(text)));
            TextInput.Document.Blocks.Clear();
            TextInput.Document.Blocks.Add(p);
        }
        #endregion Text

        #region Words
        public IEnumerable Words
        {
            get
            {
                return (IEnumerable)GetValue(WordsProperty);
            }
            set { SetValue(WordsProperty, value); }
        }

        private static void WordsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScriptControl v = d as ScriptControl;
            if (v != null)
                v.WordsChanged();
        }

        internal void WordsChanged()
        {
            // Clearing first means the tags reflect only the latest Words. If Words is null, the
            // tag list stays empty and no re-highlight is started.
            _syntaxProvider.Tags.Clear();
            if (Words != null)
            {
                _syntaxProvider.Tags.AddRange(Words.OfType<String>());
                Search();
            }
        }
        #endregion Words

        #region Поля

        /// <summary>
        /// Acts as a debounce: each edit restarts the timer, so Search runs only after 750 ms
        /// without further changes.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(750)
        };

        private readonly SyntaxProvider _syntaxProvider = new SyntaxProvider();
        /// <summary>
        /// False while Search runs, so edits caused by clearing properties do not restart the
        /// timer.
        /// </summary>
        private bool _canSetTimer = true;
        #endregion

        #region Конструктор

        /// <summary>
        /// Создает новый экземпляр класса без параметров.
        /// </summary>
        public ScriptControl()
        {
            InitializeComponent();
            _timer.Tick += _timer_Tick;
        }
        #endregion

        #region Методы

        /// <summary>
        /// Cut removes the current selection (to the clipboard), so the inserted text takes its
        /// place.
        /// </summary>
        public void InsertInCaretPosition(string text) 
        {
            TextInput.Cut();
            TextInput.CaretPosition.InsertTextInRun(text);
        }

        public System.Windows.Controls.RichTextBox TextBox { get { return TextInput; } }

        /// <summary>
        /// Filled by CheckWordsInRun during a scan, then consumed and emptied by Format.
        /// </summary>
        private List<Tag> m_tags = new List<Tag>();

        private void TextChangedEventHandler(object sender, TextChangedEventArgs e)
        {
            if (_canSetTimer == false)
                return;

            _timer.Stop();
            _timer.Start();
        }

        private void Search()
        {
            try
            {
                // This is set before the null check, and the finally block resets it on every exit
                // path.
                _canSetTimer = false;
                if (TextInput.Document == null)
                    return;

                TextRange t = new TextRange(TextInput.Document.ContentStart,
                    TextInput.Document.ContentEnd);

                // Removing all formatting first makes words that are no longer keywords lose their
                // blue bold style. It also drops the bold applied by the Text setter.
                t.ClearAllProperties();

                for (TextPointer i = TextInput.Document.ContentStart; i.CompareTo(TextInput.Document.ContentEnd) < 0;
                    i = i.GetNextContextPosition(LogicalDirection.Forward))
                {
                    // A position whose backward context is an element start and whose parent is a
                    // Run is the start of that Run, so each Run is checked exactly once.
                    if (i.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.ElementStart &&
                        i.Parent is Run)
                    {
                        CheckWordsInRun((Run)i.Parent);
                    }
                }

                // The TextPointers collected in m_tags stay attached to their content, so they
                // still mark the right words when Format applies properties.
                Format();
            }
            catch { }
            finally
            {
                _canSetTimer = true;
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stopping makes the timer fire once per pause instead of repeatedly.
            _timer.Stop();
            Search();
        }

        private struct Tag
        {
            public TextPointer StartPosition;
            public TextPointer EndPosition;
            public String Word;
            public Color Brush;
        }

        private void Format()
        {
            // The handler is detached while properties are applied, so the formatting itself does
            // not count as an edit, and it is reattached at the end.
            TextInput.TextChanged -= TextChangedEventHandler;

            for (int i = 0; i < m_tags.Count; i++)
            {
                TextRange range = new TextRange(m_tags[i].StartPosition,
                    m_tags[i].EndPosition);

                range.ApplyPropertyValue(TextElement.ForegroundProperty,
                    new SolidColorBrush(m_tags[i].Brush));

                range.ApplyPropertyValue(TextElement.FontWeightProperty,
                    FontWeights.Bold);
            }

            m_tags.Clear();

            TextInput.TextChanged += TextChangedEventHandler;
        }

        private void CheckWordsInRun(Run run)
        {
            string text = run.Text;
            int start = 0, end = 0;

            for (int i = 0; i < text.Length; i++)
            {
                // A word ends at whitespace or a special character. For the run "a+bc d", '+'
                // closes "a" (start 0, end 0), the space closes "bc" (start 2, end 3), and "d" is
                // left for the check after the loop.
                if (Char.IsWhiteSpace(text[i]) || _syntaxProvider.GetSpecials.Contains(text[i]))
                {
                    // When the previous character was also a separator, no word is closed and only
                    // start moves past the separator.
                    if (i > 0 && !(Char.IsWhiteSpace(text[i - 1]) || _syntaxProvider.GetSpecials.Contains(text[i - 1])))
                    {
                        end = i - 1;
                        string word = text.Substring(start, end - start + 1);
                        // IsKnownTag ignores case and also accepts a word that contains a keyword
                        // longer than 80% of the word's length. For example, "counts" (6 × 0.8 =
                        // 4.8) matches the keyword "count" (5).
                        if (_syntaxProvider.IsKnownTag(word))
                        {
                            Tag t = new Tag();
                            // The offsets count characters from run.ContentStart, which works
                            // because a Run contains only text.
                            t.StartPosition = run.ContentStart.GetPositionAtOffset(start, LogicalDirection.Forward);
                            t.EndPosition = run.ContentStart.GetPositionAtOffset(end + 1, LogicalDirection.Backward);
                            t.Word = word;
                            t.Brush = Colors.Blue;
                            m_tags.Add(t);
                        }
                    }
                    start = i + 1;
                }
            }

            // This catches the last word of the run, which has no trailing separator to close it
            // in the loop.
            string ending = text.Substring(start, text.Length - start);
            if (_syntaxProvider.IsKnownTag(ending))
            {
                Tag e = new Tag();
                e.StartPosition = run.ContentStart.GetPositionAtOffset(start, LogicalDirection.Forward);
                e.EndPosition = run.ContentStart.GetPositionAtOffset(text.Length, LogicalDirection.Backward);
                e.Word = ending;
                e.Brush = Colors.Blue;
                m_tags.Add(e);
            }
        }
        #endregion
    }
}
