/*
 * A control whose drawing is handed to a callback, which, when set, replaces base rendering.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace Privilix.Portable
{
    public class RenderControl : UserControl
    {
        /// <summary>
        /// Обработчик отрисовки содержимого.
        /// </summary>
        public Action<DrawingContext> ContextHandler { get; set; }


        protected override void OnRender(DrawingContext drawingContext)
        {
            // The handler runs only during a render pass, so assigning it does not redraw by
            // itself.
            if (ContextHandler != null)
                ContextHandler(drawingContext);
            else
                base.OnRender(drawingContext);
        }
    }
}
