using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Управляет подсветкой синтаксиса.
    /// </summary>
    internal class SyntaxProvider
    {
        /// <summary>
        /// Tags and GetTags return the same list. After the setter replaces it, both return the new
        /// list.
        /// </summary>
        public List<string> Tags
        {
            get { return tags; }
            set { tags = value; }
        }
        List<string> tags = new List<string>();
        List<char> specials = new List<char>();

        public SyntaxProvider()
        {
            // Starts with no keywords. ScriptControl fills them from Words.
            var t = new string[0];
            tags = new List<string>(t);

            // Characters that end a word, in addition to whitespace.
            char[] s = { '+', '-', '*', '/', '^', '(', ')', '&', '|', '>', '<', '=' };
            specials = new List<char>(s);
        }

        /// <summary>
        /// Возвращает специальные символы, видимые провайдеру.
        /// </summary>
        public List<char> GetSpecials { get { return specials; } }

        /// <summary>
        /// Возвращает ключевые слова, видимые провайдеру.
        /// </summary>
        public List<string> GetTags { get { return tags; } }

        /// <summary>
        /// Определяет, является ли данный тег известным.
        /// </summary>
        /// <param name="tag">Тег.</param>
        /// <returns>Определяет, является ли данный тег известным.</returns>
        public bool IsKnownTag(string tag)
        {
            // A word matches when it equals a tag ignoring case. It also matches when it is longer
            // than one character, contains a tag, and the tag is longer than 80% of the word. For
            // example, tag "print" (5) matches "prints" (6 × 0.8 = 4.8) but not "printer" (5.6).
            return tags.Exists(s => s.ToLower().Equals(tag.ToLower())) ||
                Tags.Any(t => tag.Length > 1 && tag.Length*0.8 < t.Length &&
                    tag.ToLowerInvariant().Contains(t.ToLowerInvariant()));
        }

        /// <summary>
        /// Возвращает перечислитель тегов, видимых провайдеру,
        /// начинающихся с определенной строки.
        /// </summary>
        /// <param name="tag">Префикс тегов.</param>
        /// <returns>Перечислитель тегов, видимых провайдеру,
        /// начинающихся с определенной строки.</returns>
        public List<string> GetJSProvider(string tag)
        {
            // Prefix match that ignores case. An empty prefix returns every tag.
            return tags.FindAll(s => s.ToLower().StartsWith(tag.ToLower()));
        }

    }
}
