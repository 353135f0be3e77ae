using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A text box that completes commands: Tab replaces the text typed on the caret's line with the
    /// first hint that starts with it (case ignored).
    /// </summary>
    public class ACRTb : TextBox
    {
        public IEnumerable<string> HintSource { get; set; }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Tab && HintSource != null)
            {
                var start = GetCharacterIndexFromLineIndex(GetLineIndexFromCharacterIndex(CaretIndex));
                var typed = Text.Substring(start, CaretIndex - start);
                var hint = typed.Length == 0 ? null : HintSource.FirstOrDefault(h => h.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
                if (hint != null)
                {
                    Select(start, typed.Length);
                    SelectedText = hint;
                    CaretIndex = start + hint.Length;
                }
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
