/*
 * Prints pages of an IPageSource from inside the program through the WPF print dialog, drawing
 * each page as a 300 dpi image. Print limits the dialog to the document's page count and turns the
 * chosen range into zero-based indices. It then works out the rectangle to draw into and hands a
 * Paginator to PrintDocument while the wait cursor shows. The Paginator renders each requested
 * page only when the print system asks for it, turns it when its orientation differs from the
 * drawing area's, and centres it scaled to fit.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    // 프로그램 안에서 바로 인쇄 — 어도비 리더 같은 다른 프로그램이 따로 열리지 않는다.
    // 페이지마다 300dpi 로 한 장씩 그려 보낸다.
    internal static class PdfPrint
    {
        /// <summary>
        /// currentPage is used as a zero-based index, the same numbering the Paginator passes to
        /// the page source, while the dialog itself counts from 1.
        /// </summary>
        public static void Print(Window owner, IPageSource doc, int currentPage, string title)
        {
            PrintDialog dlg = new PrintDialog();
            dlg.UserPageRangeEnabled = true;
            dlg.CurrentPageEnabled = true;
            dlg.MinPage = 1;
            dlg.MaxPage = (uint)doc.PageCount;
            dlg.PageRange = new PageRange(1, doc.PageCount);

            // 취소하거나 창을 닫으면 인쇄하지 않는다
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The defaults cover every page as zero-based indices. A user range is shifted down by
            // one and clamped: pages 3–5 of 10 give from 2 and to 4. A To below From is lifted to
            // From, and a To past the end becomes the last index, 9.
            int from = 0, to = doc.PageCount - 1;
            if (dlg.PageRangeSelection == PageRangeSelection.UserPages)
            {
                from = Math.Max(0, dlg.PageRange.PageFrom - 1);
                to = Math.Min(doc.PageCount - 1, Math.Max(from, dlg.PageRange.PageTo - 1));
            }
            else if (dlg.PageRangeSelection == PageRangeSelection.CurrentPage)
            {
                from = to = currentPage;
            }

            // 인쇄 가능 범위를 읽되, 종이보다 넓게 나오면 버리고 종이 전체를 쓴다
            Size paper = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            // The drawing box starts as the whole printable size and is narrowed only when the
            // printer reports a usable imageable area.
            Rect box = new Rect(paper);
            try
            {
                PageImageableArea area = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket).PageImageableArea;
                // The reported area is accepted only if it has a size and fits inside the paper
                // with one unit of slack for rounding.
                if (area != null && area.ExtentWidth > 0 && area.ExtentHeight > 0 &&
                    area.OriginWidth + area.ExtentWidth <= paper.Width + 1 &&
                    area.OriginHeight + area.ExtentHeight <= paper.Height + 1)
                {
                    box = new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
                }
            }
            catch
            {
                // 인쇄 가능 범위를 읽지 못하면 종이 전체를 쓴다
            }

            // The wait cursor is cleared in finally, so it comes back even when PrintDocument
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                dlg.PrintDocument(new Paginator(doc, from, to, paper, box), title);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// GetPage receives numbers counted from 0 within the chosen range, so pageNumber 0 is page
        /// _from of the document.
        /// </summary>
        private sealed class Paginator : DocumentPaginator
        {
            private const double Dpi = 300.0;

            private readonly IPageSource _doc;
            private readonly int _from;
            private readonly int _to;
            private Size _paper;
            private readonly Rect _box;

            public Paginator(IPageSource doc, int from, int to, Size paper, Rect box)
            {
                _doc = doc;
                _from = from;
                _to = to;
                _paper = paper;
                _box = box;
            }

            public override DocumentPage GetPage(int pageNumber)
            {
                int page = _from + pageNumber;
                Size ps = _doc.PageSize(page);   // 1/72 인치 단위
                bool pageLand  = ps.Width > ps.Height;
                bool areaLand  = _box.Width > _box.Height;
                // The page is turned when its orientation differs from the box's, so a landscape
                // page fills a portrait box lengthwise.
                int rotate = (pageLand != areaLand) ? 1 : 0;   // 종이 방향을 그림 자리에 맞춤

                // Page sizes in points are converted to WPF units (96 per inch), with width and
                // height swapped when rotating. A 595×842 pt page in a landscape box becomes about
                // 1122.7×793.3 units, then is scaled by the smaller of the two box ratios so it
                // fits without distortion.
                double imgW = (rotate == 1 ? ps.Height : ps.Width) * 96.0 / 72.0;
                double imgH = (rotate == 1 ? ps.Width : ps.Height) * 96.0 / 72.0;
                double scale = Math.Min(_box.Width / imgW, _box.Height / imgH);
                double drawW = imgW * scale;
                double drawH = imgH * scale;
                // The bitmap width in pixels is the drawn width at 300 dpi: a drawn width of 768
                // units is 8 inches, which gives 2400 pixels.
                int pixels = (int)Math.Ceiling(drawW / 96.0 * Dpi);

                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    try
                    {
                        BitmapSource img = _doc.Render(page, pixels, rotate, true);
                        // The image is centred in the box by splitting the leftover width and
                        // height evenly on both sides.
                        dc.DrawImage(img, new Rect(_box.X + (_box.Width - drawW) / 2.0,
                            _box.Y + (_box.Height - drawH) / 2.0, drawW, drawH));
                    }
                    catch
                    {
                        // 읽지 못한 쪽은 빈 쪽으로 내보내고 다음 쪽으로 넘어간다
                    }
                }
                // Each page reports the whole paper as its size, bleed box and content box. A page
                // that failed to render still comes out as a blank sheet.
                return new DocumentPage(visual, _paper, new Rect(_paper), new Rect(_paper));
            }

            public override bool IsPageCountValid { get { return true; } }
            /// <summary>
            /// The count covers the inclusive range, so from 2 to 4 gives 3 pages. It is known
            /// before printing starts, which is why IsPageCountValid is always true.
            /// </summary>
            public override int PageCount { get { return _to - _from + 1; } }
            /// <summary>
            /// The setter lets the print system replace the stored paper size that later pages
            /// report.
            /// </summary>
            public override Size PageSize { get { return _paper; } set { _paper = value; } }
            public override IDocumentPaginatorSource Source { get { return null; } }
        }
    }
}
