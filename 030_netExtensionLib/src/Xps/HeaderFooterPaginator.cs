using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace netExtensionLib.Xps
{
    /// <summary>
    /// Pages of a flow document with a header (THeader) in the top padding and a footer (TFooter)
    /// in the bottom padding of each page. Pages are numbered from firstPageNumber; the header's
    /// window title is that of the window that holds owner.
    /// </summary>
    public class HeaderFooterPaginator<THeader, TFooter> : DocumentPaginator
        where THeader : BaseHeaderModel, new()
        where TFooter : BaseFooterModel, new()
    {
        private readonly DocumentPaginator _paginator;
        private readonly FlowDocument _document;
        private readonly int _firstPageNumber;
        private readonly FrameworkElement _owner;

        public HeaderFooterPaginator(int firstPageNumber, FlowDocument document, FrameworkElement owner)
        {
            _firstPageNumber = firstPageNumber;
            _document = document;
            _owner = owner;
            // All paging is left to the document's own paginator; this class only adds the header
            // and the footer to the pages it returns.
            _paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        }

        public override bool IsPageCountValid => _paginator.IsPageCountValid;

        public override int PageCount => _paginator.PageCount;

        public override Size PageSize
        {
            get { return _paginator.PageSize; }
            set { _paginator.PageSize = value; }
        }

        public override IDocumentPaginatorSource Source => _paginator.Source;

        public override void ComputePageCount()
        {
            _paginator.ComputePageCount();
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            var page = _paginator.GetPage(pageNumber);
            var header = new THeader { Title = System.Windows.Window.GetWindow(_owner)?.Title, Time = DateTime.Now };
            // The last page number is shifted the same way as the page number. For example, 5
            // pages starting at 3 are numbered 3..7 and show a count of 7.
            var footer = new TFooter { PageNumber = pageNumber + _firstPageNumber, PageCount = PageCount + _firstPageNumber - 1 };
            var visual = new ContainerVisual();
            // The page content is added first, so the header and footer text is drawn over it.
            visual.Children.Add(page.Visual);
            var padding = _document.PagePadding;
            // The header starts a third of the way down the top padding and is half the padding
            // tall. For example, Top 96 gives y 32..80, between the left and right padding.
            visual.Children.Add(CreateText(header.ToString(), new Rect(padding.Left, padding.Top / 3, page.Size.Width - padding.Left - padding.Right, padding.Top / 2), TextAlignment.Left));
            // The footer starts two thirds of the bottom padding above the page edge. For example,
            // height 1056 and Bottom 96 give y 992..1040.
            visual.Children.Add(CreateText(footer.ToString(), new Rect(padding.Left, page.Size.Height - padding.Bottom * 2 / 3, page.Size.Width - padding.Left - padding.Right, padding.Bottom / 2), TextAlignment.Right));
            return new DocumentPage(visual, page.Size, page.BleedBox, page.ContentBox);
        }

        private static Visual CreateText(string text, Rect rect, TextAlignment alignment)
        {
            // The block is in no visual tree, so the explicit Measure, Arrange and UpdateLayout
            // calls are what give it a size and position for printing.
            var block = new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.Gray, TextAlignment = alignment, Width = rect.Width };
            block.Measure(rect.Size);
            block.Arrange(rect);
            block.UpdateLayout();
            return block;
        }
    }
}
