/*
 * Shows the pages of an IPageSource on a WPF Canvas inside a ScrollViewer, either as a vertical
 * column of spreads (Continuous) or as one spread at a time (Flip). Relayout computes per-page
 * canvas rectangles (_x, _top, _w, _h) from the zoom, rotation and spread arrangement.
 * Hit-testing, overlay drawing, scrolling and render sizing all read those rectangles.
 * UpdateVisible keeps a visual for each page near the viewport, shows any cached bitmap at once,
 * and starts Pump. Pump renders one job at a time on a worker task and uses the document
 * generation and per-page versions to discard results that went stale while awaiting. Open must
 * run first; most members return early while PageCount is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Pidief
{
    /// <summary>
    /// The core view: every page of the open document, laid out on a vertically scrolling
    /// canvas (continuous scrolling) or on a single flippable spread (two-page view).
    /// Pages are drawn from a per-page bitmap cache: visible pages are rendered at their
    /// on-screen width in device pixels by a background render pump, the cache is bounded
    /// by pixel count, and spare pump slots render thumbnails for a page navigator.
    /// </summary>
    internal sealed class PageViewer
    {
        /// <summary>
        /// Used only between consecutive spreads of the continuous column; Relayout swaps the last
        /// gap for the bottom margin.
        /// </summary>
        private const double Gap = 14;         // vertical space between pages
        private const double SpreadGap = 6;    // horizontal space between facing pages
        /// <summary>
        /// Also taken off the viewport in FitZoom on both sides, so a fitted spread keeps this
        /// space around it.
        /// </summary>
        private const double Margin = 18;      // space around a flip-layout spread
        /// <summary>
        /// MinZoom and MaxZoom clamp ApplyZoom and FitZoom, and NextStep returns them when stepping
        /// past either end of Steps.
        /// </summary>
        private const double MinZoom = 0.05;   // lowest zoom
        private const double MaxZoom = 8.0;    // highest zoom

        // Zoom-in / zoom-out steps.
        private static readonly double[] Steps = { .10, .25, .33, .50, .67, .75, .90, 1, 1.10, 1.25, 1.50, 1.75, 2, 2.5, 3, 4, 5, 6, 8 };

        /// <summary>
        /// One render request, snapshotted when picked: Px is the target pixel width, Rot the
        /// quarter-turn count and Ver the page version at that moment. Thumb sends the result to
        /// ThumbRendered instead of the cache.
        /// </summary>
        private sealed class Job
        {
            public int Page;
            public int Px;
            public int Rot;
            public int Ver;
            public bool Thumb;
        }

        /// <summary>
        /// On-screen page: a white, shadowed Grid holding the rendered Image with an overlay Canvas
        /// on top for selection and search rectangles.
        /// </summary>
        private sealed class PageVisual
        {
            public Grid Root;
            public Image Image;
            public Canvas Overlay;
        }

        /// <summary>
        /// Px is the width that was requested and is compared against WantedPx. Pixels is the
        /// bitmap's real pixel area, which counts toward CacheLimitPixels. Rot keeps a bitmap from
        /// another rotation off screen.
        /// </summary>
        private sealed class CacheEntry
        {
            public BitmapSource Bitmap;
            public int Px;
            public int Rot;
            public long Pixels;
        }

        /// <summary>
        /// Frozen so one instance can be shared by every overlay rectangle; the alpha byte below
        /// 0xFF keeps the page visible through the highlight.
        /// </summary>
        private static readonly Brush HitBrush = Frozen(Color.FromArgb(0x66, 0xFF, 0xD4, 0x00));
        private static readonly Brush HitCurrentBrush = Frozen(Color.FromArgb(0x80, 0xFF, 0x7A, 0x00));
        /// <summary>
        /// Opaque outline stroke drawn only around the rectangles of the current search match.
        /// </summary>
        private static readonly Brush HitCurrentLine = Frozen(Color.FromRgb(0xB4, 0x23, 0x18));
        private static readonly Brush SelBrush = Frozen(Color.FromArgb(0x48, 0x1E, 0x78, 0xE6));

        /// <summary>
        /// Supplies the scroll offsets and viewport size that every view-to-canvas conversion adds
        /// or subtracts.
        /// </summary>
        private readonly ScrollViewer _sv;
        /// <summary>
        /// Sized by Relayout; hosts one PageVisual Root per live page at canvas coordinates.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// Null means no document is open; HasDocument and Pump test it.
        /// </summary>
        private IPageSource _src;
        private PdfDoc _text;           // same instance as _src for PDFs; the text surface
        /// <summary>
        /// Open and Close increment it; Pump captures it before awaiting and drops a result if it
        /// has changed since.
        /// </summary>
        private int _docGen;            // bumped per document: aborts stale background work

        /// <summary>
        /// CheckLearnedSize may overwrite entries when a render reports a different size.
        /// </summary>
        private Size[] _base = new Size[0]; // per-page size at 72 dpi, at rotation 0
        /// <summary>
        /// Quarter turns, 0 to 3, advanced by Rotate; odd values swap a page's width and height in
        /// Rotated.
        /// </summary>
        private int _rot;
        /// <summary>
        /// At 1.0 a 72-dpi page unit is drawn as 96/72 DIPs (see Scale).
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Always the first page of a spread. GoToPage sets it, and so does UpdateVisible in the
        /// continuous column.
        /// </summary>
        private int _current;
        /// <summary>
        /// Set by Relayout, ApplyZoom and RelayoutKeepingPosition around their own scrolling, so
        /// the ScrollChanged handler does not react to it.
        /// </summary>
        private bool _layingOut;    // layout moves content under the scroll viewer; suppress scroll feedback
        private ViewLayout _layout;
        /// <summary>
        /// BuildSpreads pairs pages only when this is 2; any other value gives one page per spread.
        /// </summary>
        private int _perSpread = 1;
        /// <summary>
        /// Affects only the on-screen order of paired pages (DisplayOrder), never the reading order
        /// in _spreads.
        /// </summary>
        private bool _rtl;
        /// <summary>
        /// Has an effect only when _perSpread is 2.
        /// </summary>
        private bool _cover;
        private List<int[]> _spreads = new List<int[]>();   // each: 1 or 2 page indices, reading order
        private int[] _spreadOf = new int[0];               // page -> spread index
        /// <summary>
        /// Filled by PlaceSpread. In Flip layout only the displayed spread's pages are rewritten;
        /// other entries keep whatever an earlier layout left.
        /// </summary>
        private double[] _x = new double[0], _top = new double[0], _w = new double[0], _h = new double[0]; // per page, DIPs, canvas coords
        private double[] _sTop = new double[0], _sH = new double[0];                                          // per spread
        /// <summary>
        /// The spread shown in Flip layout; Open, SetLayout and GoToPage keep it in step with
        /// _current.
        /// </summary>
        private int _curSpread;

        // Render cache: the most recently rendered bitmap per page.
        private readonly Dictionary<int, CacheEntry> _cache = new Dictionary<int, CacheEntry>();
        /// <summary>
        /// Running sum of CacheEntry.Pixels; Store adds and subtracts it as entries are replaced or
        /// evicted.
        /// </summary>
        private long _cachePixels;
        /// <summary>
        /// Store trims down to 80 % of this limit, i.e. 48,000,000 pixels. For example, 2000x2600
        /// bitmaps are 5.2 M pixels each, so about eleven fit.
        /// </summary>
        private const long CacheLimitPixels = 60000000L;
        private readonly HashSet<int> _failed = new HashSet<int>();          // pages that threw; don't retry
        /// <summary>
        /// A page with no entry reads as version 0 (PageVersion).
        /// </summary>
        private readonly Dictionary<int, int> _ver = new Dictionary<int, int>(); // bumped per refreshed page: superseded renders drop
        /// <summary>
        /// Only one Pump loop runs at a time. Later calls return at once, and the running loop
        /// finds their work through PickNext.
        /// </summary>
        private bool _pumping;
        private readonly Dictionary<int, PageVisual> _visuals = new Dictionary<int, PageVisual>(); // live on-screen page visuals
        /// <summary>
        /// Coalesces size changes from CheckLearnedSize, so a burst of renders triggers only one
        /// RelayoutKeepingPosition.
        /// </summary>
        private bool _relayoutQueued;

        // Thumb pool: the page navigator renders thumbnails through the same pump, using
        // slots the main views leave idle.
        public Func<int?> NextThumb;
        /// <summary>
        /// Pixel width to render a page's thumbnail at; PickNext uses 200 when this is unset.
        /// </summary>
        public Func<int, int> ThumbPixelWidth;
        /// <summary>
        /// Receives the page, the bitmap (null when rendering failed) and the rotation; Pump skips
        /// the call if the page was refreshed during the render.
        /// </summary>
        public Action<int, BitmapSource, int> ThumbRendered;
        /// <summary>
        /// Raised from CheckLearnedSize after _base is updated, before the queued relayout runs.
        /// </summary>
        public Action<int> PageSizeLearned;

        // Text search results to highlight, against the CURRENT rotation. Every page
        // sharing a match is overlaid, the current match more strongly.
        private List<SearchHit> _hits = new List<SearchHit>();
        /// <summary>
        /// Index into _hits of the current match; -1 or any out-of-range value means no match is
        /// drawn as current.
        /// </summary>
        private int _hitIndex = -1;

        // Text selection. Page number + character index; empty when _selPageA < 0.
        private int _selIdxA, _selIdxB;
        /// <summary>
        /// SetSelection keeps (A page, A index) no later than (B page, B index), so loops run from
        /// A to B.
        /// </summary>
        private int _selPageA = -1, _selPageB = -1;
        /// <summary>
        /// _dragMoved turns true only after the pointer moves 3 DIPs; a release before that counts
        /// as a click and clears the selection.
        /// </summary>
        private bool _dragging, _dragMoved;
        /// <summary>
        /// Canvas coordinates of the press that started the drag.
        /// </summary>
        private Point _downPoint;
        /// <summary>
        /// Fixed end of a drag selection. It stays -1 when the press is not over a character, and
        /// the first move onto one sets it.
        /// </summary>
        private int _anchorPage = -1, _anchorIdx = -1;
        /// <summary>
        /// Normalized source-page rectangles per page, filled lazily by SelectionRects and emptied
        /// on every selection change.
        /// </summary>
        private readonly Dictionary<int, Rect[]> _selRects = new Dictionary<int, Rect[]>();

        /// <summary>
        /// All three are raised synchronously through the Raise helpers at the end of this file.
        /// </summary>
        public event Action CurrentPageChanged;
        public event Action ZoomChanged;
        public event Action SelectionChanged;

        public bool HasDocument { get { return _src != null; } }
        public bool HasText { get { return _text != null; } }
        /// <summary>
        /// Derived from _base, so it is zero before Open and after Close; most public members
        /// return early on zero.
        /// </summary>
        public int PageCount { get { return _base.Length; } }
        public int CurrentPage { get { return _current; } }
        public double Zoom { get { return _zoom; } }
        public ZoomMode Mode { get; private set; }
        public int Rotation { get { return _rot; } }
        public ViewLayout Layout { get { return _layout; } }
        public int PagesPerSpread { get { return _perSpread; } }
        public bool RightToLeft { get { return _rtl; } }
        public bool CoverAlone { get { return _cover; } }
        /// <summary>
        /// The 1-DIP tolerance ignores rounding differences between extent and viewport.
        /// </summary>
        public bool CanScrollHorizontally { get { return _sv.ExtentWidth > _sv.ViewportWidth + 1; } }

        /// <summary>
        /// Only wires event handlers; nothing is laid out or rendered until Open.
        /// </summary>
        public PageViewer(ScrollViewer sv, Canvas canvas)
        {
            _sv = sv;
            _canvas = canvas;
            _sv.ScrollChanged += (s, e) =>
            {
                if (_layingOut) return;
                // A change of viewport size may call for a new fit zoom; a plain scroll only
                // changes which pages are live.
                if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0)
                    OnViewportResized();
                else
                    UpdateVisible();
            };
            // Queued instead of run inline; at Loaded priority it runs after the pending layout
            // work, when the new size is known.
            _sv.SizeChanged += (s, e) => _sv.Dispatcher.BeginInvoke(new Action(OnViewportResized), System.Windows.Threading.DispatcherPriority.Loaded);

            // OnWheel only acts in Flip layout, where the wheel can turn spreads.
            _sv.PreviewMouseWheel += OnWheel;

            // Selection. The transparent background keeps the whole canvas (page gaps
            // included) hit-testable, so a drag can run past a page edge.
            _canvas.Background = Brushes.Transparent;
            _canvas.MouseLeftButtonDown += OnMouseDown;
            _canvas.MouseMove += OnMouseMove;
            _canvas.MouseLeftButtonUp += OnMouseUp;
            // Losing capture ends the drag without raising SelectionChanged.
            _canvas.LostMouseCapture += (s, e) => { if (_dragging) EndDrag(); };
        }

        // ---- document lifecycle -----------------------------------------------------
        public void Open(IPageSource src, ViewLayout layout, int perSpread, bool rtl, bool cover, int startPage)
        {
            _src = src;
            _text = src as PdfDoc;
            // Bumping _docGen makes any render still in flight for the previous document be
            // ignored when it returns.
            _docGen++; _cache.Clear(); _ver.Clear(); _cachePixels = 0; _failed.Clear();
            _hits = new List<SearchHit>();
            _hitIndex = -1;
            ResetSelection();
            // The I-beam appears only when the source also provides text, since selection needs
            // it.
            _canvas.Cursor = _text != null ? Cursors.IBeam : Cursors.Arrow;
            _rot = 0;
            int n = src.PageCount;
            _base = new Size[n];
            // Sizes are read up front for layout; CheckLearnedSize can correct them after a page
            // renders.
            for (int i = 0; i < n; i++) _base[i] = src.PageSize(i);
            _x = new double[n]; _top = new double[n]; _w = new double[n]; _h = new double[n];
            // Forces CommonWidth to recompute for the new pages.
            _commonW = -1;
            _layout = layout; _perSpread = perSpread; _rtl = rtl; _cover = cover;
            BuildSpreads();
            // With n = 0 this still gives 0; GoToPage and UpdateVisible then return early on
            // PageCount.
            _current = Math.Max(0, Math.Min(n - 1, startPage));
            _curSpread = _spreadOf.Length > 0 ? _spreadOf[_current] : 0;
            ClearVisuals();
            // Flip starts fitted to the whole spread, the continuous column fitted to width.
            Mode = layout == ViewLayout.Flip ? ZoomMode.FitPage : ZoomMode.FitWidth;
            _zoom = FitZoom(Mode);
            Relayout();
            // Starts from the origin, and UpdateLayout lets the scroll viewer pick up the new
            // canvas extent before GoToPage scrolls within it.
            _sv.ScrollToHorizontalOffset(0);
            _sv.ScrollToVerticalOffset(0);
            _sv.UpdateLayout();
            GoToPage(_current);
            UpdateVisible();
            RaiseZoom();
            RaisePage();
        }

        public void Close()
        {
            _src = null;
            _text = null;
            // Only _failed is not cleared here; Open clears it before the next document is used.
            _docGen++; _cache.Clear(); _ver.Clear(); _cachePixels = 0;
            _base = new Size[0]; _x = new double[0]; _top = new double[0]; _w = new double[0]; _h = new double[0];
            _spreads = new List<int[]>(); _spreadOf = new int[0];
            _hits = new List<SearchHit>();
            ResetSelection();
            // A null cursor lets the canvas inherit its parent's cursor again.
            _canvas.Cursor = null;
            ClearVisuals();
            _canvas.Width = 0; _canvas.Height = 0;
        }

        // Re-derives the spread arrangement and resets zoom (mode-aware) after a layout option change.
        public void SetLayout(ViewLayout layout, int perSpread, bool rtl, bool cover)
        {
            // Keeps the current page visible across the change by mapping it into the rebuilt
            // spreads.
            if (PageCount == 0) return;
            int cur = _current;
            bool layoutChanged = layout != _layout;
            _layout = layout; _perSpread = perSpread; _rtl = rtl; _cover = cover;
            BuildSpreads();
            // Looked up after BuildSpreads, because the spread indices change with the
            // arrangement.
            _curSpread = _spreadOf[cur];
            _commonW = -1;
            ClearVisuals();
            // The fit mode resets only when switching between Flip and Continuous; a custom zoom
            // survives other option changes.
            if (layoutChanged) Mode = layout == ViewLayout.Flip ? ZoomMode.FitPage : ZoomMode.FitWidth;
            if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
            Relayout();
            _sv.UpdateLayout();
            // Set beforehand so GoToPage finds _current unchanged and does not raise the page
            // event; RaisePage below raises it once.
            _current = _spreads[_curSpread][0];
            GoToPage(cur);
            UpdateVisible();
            RaiseZoom();
            RaisePage();
        }

        // ---- navigation ---------------------------------------------------------------
        public void GoToPage(int page)
        {
            if (PageCount == 0) return;
            // Out-of-range pages clamp to the first or last page.
            page = Math.Max(0, Math.Min(PageCount - 1, page));
            int s = _spreadOf[page];
            if (_layout == ViewLayout.Flip)
            {
                // Moving to another spread in Flip replaces all visuals and refits the zoom for
                // that spread, whose pages may differ in size.
                if (s != _curSpread)
                {
                    _curSpread = s;
                    ClearVisuals();
                    if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode, s);
                    Relayout();
                    _sv.UpdateLayout();
                    RaiseZoom();
                }
                // A newly shown spread always starts scrolled to its top.
                _sv.ScrollToVerticalOffset(0);
                CenterHorizontally(s);
                UpdateVisible();
            }
            else
            {
                // Leaves 7 DIPs above the spread; for the first spread, whose top is at Margin 18,
                // the offset is 11.
                _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[s] - 7));
                CenterHorizontally(s);
            }
            int first = _spreads[s][0];
            // _current becomes the spread's first page, so going to page 5 of the pair {4, 5}
            // reports page 4.
            if (first != _current) { _current = first; RaisePage(); }
        }

        public void Step(int dir)
        {
            if (PageCount == 0) return;
            // The spread index is clamped, so stepping past either end goes to the same first or
            // last spread again.
            int s = Math.Max(0, Math.Min(_spreads.Count - 1, _spreadOf[_current] + dir));
            GoToPage(_spreads[s][0]);
        }

        public bool CanStep(int dir)
        {
            if (PageCount == 0) return false;
            int s = _spreadOf[_current] + dir;
            return s >= 0 && s < _spreads.Count;
        }

        // Keeps the point under `anchor` (view coords, centre if null) fixed while zooming,
        // the way a map or image viewer zooms instead of jumping to the page top.
        public void SetZoom(double zoom, Point? anchor = null) { ApplyZoom(zoom, ZoomMode.Custom, anchor); }
        /// <summary>
        /// NextStep moves to the neighbouring entry of Steps; see its tolerance below.
        /// </summary>
        public void ZoomIn(Point? anchor = null) { ApplyZoom(NextStep(_zoom, +1), ZoomMode.Custom, anchor); }
        public void ZoomOut(Point? anchor = null) { ApplyZoom(NextStep(_zoom, -1), ZoomMode.Custom, anchor); }

        public void Fit(ZoomMode mode)
        {
            if (PageCount == 0) return;
            int cur = _current;
            // Sets the zoom and the given fit mode together, unlike SetZoom, which switches to
            // Custom.
            ApplyZoom(FitZoom(mode), mode, null);
            GoToPage(cur); // a zoom change must not strand the view between pages
        }

        public void Rotate()
        {
            if (PageCount == 0) return;
            int cur = _current;
            // Cycles 0, 1, 2, 3 and back to 0.
            _rot = (_rot + 1) % 4;
            _commonW = -1;
            // Bitmaps rendered for the old rotation would be drawn stretched, so they are blanked
            // until Pump renders the new rotation and Store sets them.
            foreach (var v in _visuals.Values) v.Image.Source = null;
            if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
            Relayout();
            _sv.UpdateLayout();
            GoToPage(cur);
            UpdateVisible();
            RaiseZoom();
        }

        public void SetHits(List<SearchHit> hits, int index)
        {
            // A null list clears all highlights.
            _hits = hits ?? new List<SearchHit>();
            _hitIndex = index;
            RedrawOverlays();
        }

        public void ShowHit(int index)
        {
            // Stored even when out of range, which leaves no match drawn as current.
            _hitIndex = index;
            if (index < 0 || index >= _hits.Count) return;
            SearchHit h = _hits[index];
            if (h.Page >= PageCount) return;
            // In Flip the match's spread must be shown first, or the geometry arrays would not
            // describe its page.
            if (_layout == ViewLayout.Flip && _spreadOf[h.Page] != _curSpread) GoToPage(h.Page);
            // Only the first rectangle of a match steers scrolling.
            Rect r = RotateRect(h.Rects[0], _rot);
            int p = h.Page;
            // Normalized coordinates times the displayed page size give canvas coordinates.
            double yAbs = _top[p] + r.Y * _h[p];
            double xAbs = _x[p] + r.X * _w[p];
            double vTop = _sv.VerticalOffset, vH = _sv.ViewportHeight;
            // Scrolls only when the match is within 20 DIPs of the top or bottom edge, or outside;
            // it then sits a third down. For example, vH = 900 and yAbs = 5000 give offset 4700.
            if (yAbs < vTop + 20 || yAbs + r.Height * _h[p] > vTop + vH - 20)
                _sv.ScrollToVerticalOffset(Math.Max(0, yAbs - vH / 3));
            double hTop = _sv.HorizontalOffset, hW = _sv.ViewportWidth;
            // Horizontal scrolling follows the same rule, with a 40-DIP margin on the right.
            if (xAbs < hTop || xAbs > hTop + hW - 40)
                _sv.ScrollToHorizontalOffset(Math.Max(0, xAbs - hW / 3));
            RedrawOverlays();
        }

        /// <summary>
        /// Restarts the render pump so new work, such as a thumbnail now offered by NextThumb, is
        /// picked up; it does nothing while a pump loop runs.
        /// </summary>
        public void Kick() { Pump(); }

        // ---- layout math ----------------------------------------------------------------
        // Spread: pages laid side by side in reading order (`_perSpread` ones normally,
        // or a lone cover followed by spreads when `_cover` is on).
        private void BuildSpreads()
        {
            int n = PageCount;
            _spreads = new List<int[]>();
            _spreadOf = new int[n];
            int p = 0;
            // For n = 5 with the cover on this gives {0}, {1,2}, {3,4}; without it, {0,1}, {2,3},
            // {4}.
            if (_perSpread == 2 && _cover && n > 0) { _spreads.Add(new[] { 0 }); p = 1; }
            while (p < n)
            {
                if (_perSpread == 2 && p + 1 < n) { _spreads.Add(new[] { p, p + 1 }); p += 2; }
                else { _spreads.Add(new[] { p }); p += 1; }
            }
            for (int s = 0; s < _spreads.Count; s++)
                foreach (int q in _spreads[s]) _spreadOf[q] = s;
            // The per-spread geometry arrays are resized here; Relayout fills them.
            _sTop = new double[_spreads.Count]; _sH = new double[_spreads.Count];
        }

        // Display order of a pair's pages: RTL reading order flips them on screen.
        private int[] DisplayOrder(int s)
        {
            var pp = _spreads[s];
            // Non-swapped spreads return the stored array itself, so callers must not modify the
            // result.
            if (!_rtl || pp.Length != 2) return pp;
            return new[] { pp[1], pp[0] };
        }

        /// <summary>
        /// At zoom 1 this is about 1.333, so a 612-unit-wide page is 816 DIPs wide.
        /// </summary>
        private double Scale { get { return _zoom * 96.0 / 72.0; } } // DIPs per 72-dpi page unit

        private Size Rotated(int i)
        {
            Size s = _base[i];
            return _rot % 2 == 1 ? new Size(s.Height, s.Width) : s;
        }

        private Size SpreadSize(int s, double scale)
        {
            double w = 0, h = 0;
            int[] pp = _spreads[s];
            for (int j = 0; j < pp.Length; j++)
            {
                Size sz = Rotated(pp[j]);
                w += sz.Width * scale;
                h = Math.Max(h, sz.Height * scale);
            }
            if (pp.Length == 2) w += SpreadGap;
            // A minimum of 4 DIPs keeps degenerate page sizes from producing a zero-sized layout.
            return new Size(Math.Max(4, w), Math.Max(4, h));
        }

        private void Relayout()
        {
            _layingOut = true;
            try {
            double scale = Scale;
            // Before the first layout pass the viewport size is still 0, so ActualWidth and
            // ActualHeight stand in.
            double vw = _sv.ViewportWidth > 0 ? _sv.ViewportWidth : _sv.ActualWidth;
            double vh = _sv.ViewportHeight > 0 ? _sv.ViewportHeight : _sv.ActualHeight;
            if (PageCount == 0) { _canvas.Width = 0; _canvas.Height = 0; return; }
            if (_layout == ViewLayout.Flip)
            {
                Size sz = SpreadSize(_curSpread, scale);
                // The canvas is at least the viewport size, so a small spread is centred and a
                // large one scrolls.
                _canvas.Width = Math.Max(sz.Width + 2 * Margin, Math.Max(0, vw));
                _canvas.Height = Math.Max(sz.Height + 2 * Margin, Math.Max(0, vh));
                double sx = (_canvas.Width - sz.Width) / 2, sy = (_canvas.Height - sz.Height) / 2;
                PlaceSpread(_curSpread, sx, sy, sz.Height, scale);
                _sTop[_curSpread] = sy; _sH[_curSpread] = sz.Height;
            }
            else
            {
                double maxW = 0;
                var sizes = new Size[_spreads.Count];
                for (int s = 0; s < _spreads.Count; s++)
                {
                    sizes[s] = SpreadSize(s, scale);
                    maxW = Math.Max(maxW, sizes[s].Width);
                }
                // The continuous column is as wide as its widest spread plus margins, and never
                // narrower than the viewport.
                _canvas.Width = Math.Max(maxW + 2 * Margin, Math.Max(0, vw));
                double y = Margin;
                for (int s = 0; s < _spreads.Count; s++)
                {
                    // Each spread is centred on its own, but never starts closer than Margin to
                    // the left edge.
                    double sx = Math.Max(Margin, (_canvas.Width - sizes[s].Width) / 2);
                    PlaceSpread(s, sx, y, sizes[s].Height, scale);
                    _sTop[s] = y; _sH[s] = sizes[s].Height;
                    y += sizes[s].Height + Gap;
                }
                // The trailing Gap is removed and the bottom margin added in its place.
                _canvas.Height = y - Gap + Margin;
            }
            // Live visuals are moved to the new rectangles, and Place redraws their overlays.
            foreach (var kv in _visuals) Place(kv.Key, kv.Value);
            } finally { _layingOut = false; }
        }

        private void PlaceSpread(int s, double sx, double sy, double sh, double scale)
        {
            double ax = sx;
            foreach (int i in DisplayOrder(s))
            {
                Size sz = Rotated(i);
                _w[i] = Math.Max(4, sz.Width * scale);
                _h[i] = Math.Max(4, sz.Height * scale);
                _x[i] = ax;
                // The shorter page of a pair is centred vertically within the spread height.
                _top[i] = sy + (sh - _h[i]) / 2;
                // Adds the gap after every page; for a pair this gives the single SpreadGap that
                // SpreadSize counts.
                ax += _w[i] + SpreadGap;
            }
        }

        private void OnViewportResized()
        {
            if (PageCount == 0) return;
            if (Mode != ZoomMode.Custom)
            {
                // The fit mode is fixed by the choice — the zoom follows the viewport.
                double z = FitZoom(Mode);
                // ApplyZoom already relays out and updates the visible pages; the 0.001 threshold
                // avoids refitting over rounding noise.
                if (Math.Abs(z - _zoom) > 0.001) { ApplyZoom(z, Mode, null); return; }
            }
            Relayout();
            UpdateVisible();
        }

        private double FitZoom(ZoomMode mode) { return FitZoom(mode, _spreadOf.Length > 0 ? _spreadOf[Math.Max(0, Math.Min(PageCount - 1, _current))] : 0); }
        private double FitZoom(ZoomMode mode, int spread)
        {
            if (PageCount == 0 || _spreads.Count == 0) return 1.0;
            // Before the viewer is measured, 900x700 stands in. The vertical scrollbar width and
            // both margins are taken off the width.
            double vw = (_sv.ActualWidth > 0 ? _sv.ActualWidth : 900) - SystemParameters.VerticalScrollBarWidth - 2 * Margin;
            double vh = (_sv.ActualHeight > 0 ? _sv.ActualHeight : 700) - 2 * Margin;
            // The spread's size at zoom 1. For example, width 1000 gives vw = 1000 - 17 - 36 = 947
            // (with a 17-DIP scrollbar), and an 816-DIP spread gives z of about 1.16.
            Size ss = SpreadSize(Math.Max(0, Math.Min(_spreads.Count - 1, spread)), 96.0 / 72.0);
            double z;
            if (mode == ZoomMode.FitPage)
                z = Math.Min(vw / ss.Width, vh / ss.Height);
            else if (_layout == ViewLayout.Flip)
                z = vw / ss.Width;
            else
            {
                // Continuous column: fit the median spread width, so one odd-sized page
                // doesn't set the zoom for the whole document.
                z = vw / CommonWidth();
            }
            // The result is clamped to the zoom range, so extreme viewports or pages still give a
            // usable zoom.
            return Math.Max(MinZoom, Math.Min(MaxZoom, z));
        }

        private double _commonW = -1;
        private int _commonRot = -1;
        private double CommonWidth()
        {
            // Cached per rotation; writers invalidate it by setting _commonW to -1 when page sizes
            // or spreads change.
            if (_commonRot == _rot && _commonW > 0) return _commonW;
            double[] ws = new double[_spreads.Count];
            for (int s = 0; s < _spreads.Count; s++) ws[s] = SpreadSize(s, 96.0 / 72.0).Width;
            Array.Sort(ws);
            // Takes the upper median for an even count. Widths 816, 816 and 1200 give 816;
            // Math.Max keeps the divisor at least 1.
            _commonW = Math.Max(1, ws[ws.Length / 2]);
            _commonRot = _rot;
            return _commonW;
        }

        private void CenterHorizontally(int s)
        {
            if (s < 0 || s >= _spreads.Count) return;
            double vw = _sv.ViewportWidth;
            // No horizontal scroll is needed when the canvas fits the viewport.
            if (_canvas.Width <= vw + 1) return;
            int[] pp = DisplayOrder(s);
            // Spans from the left edge of the leftmost displayed page to the right edge of the
            // rightmost.
            double l = _x[pp[0]], r = _x[pp[pp.Length - 1]] + _w[pp[pp.Length - 1]];
            double off = (l + r) / 2 - vw / 2;
            _sv.ScrollToHorizontalOffset(Math.Max(0, Math.Min(_canvas.Width - vw, off)));
        }

        private static double NextStep(double z, int dir)
        {
            if (dir > 0)
            {
                // The 0.005 tolerance makes a zoom equal to a step advance past it. Zoom 1.0 and
                // 1.004 both step up to 1.10; 0.12 steps down to 0.10, and 0.07 to MinZoom.
                foreach (double st in Steps) if (st > z + 0.005) return st;
                return MaxZoom;
            }
            for (int i = Steps.Length - 1; i >= 0; i--)
                if (Steps[i] < z - 0.005) return Steps[i];
            return MinZoom;
        }

        // Changes the zoom while holding one point still: the spread + fraction under
        // `anchor` (the viewport centre if null) is what stays under it, which for a
        // continuous column means it stays on the same page. Horizontal position is
        // held as a fraction of the canvas, so centred documents stay centred.
        private void ApplyZoom(double zoom, ZoomMode mode, Point? anchor)
        {
            if (PageCount == 0) return;
            zoom = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
            Point a = anchor ?? new Point(_sv.ViewportWidth / 2, _sv.ViewportHeight / 2);
            // The anchor in canvas coordinates, before the zoom changes.
            double anchorY = _sv.VerticalOffset + a.Y;
            int fs = FindSpread(anchorY);
            // Stored as a fraction of the spread height. A spread at top 1000 and height 1000 with
            // the anchor at 1500 gives 0.5; after doubling, its top is 2000 and height 2000, so
            // the new offset is 3000 - a.Y.
            double fsf = _sH[fs] > 0 ? (anchorY - _sTop[fs]) / _sH[fs] : 0;
            // Stored as a fraction of canvas width; with an empty canvas the anchor is taken as
            // the centre.
            double fx = _canvas.Width > 0 ? (_sv.HorizontalOffset + a.X) / _canvas.Width : .5;
            _zoom = zoom; Mode = mode;
            Relayout();
            _sv.UpdateLayout();
            // Suppresses the ScrollChanged handler for these two scrolls; UpdateVisible is called
            // once afterwards instead.
            _layingOut = true;
            try
            {
                _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[fs] + fsf * _sH[fs] - a.Y));
                _sv.ScrollToHorizontalOffset(Math.Max(0, fx * _canvas.Width - a.X));
            }
            finally { _layingOut = false; }
            _sv.UpdateLayout();
            UpdateVisible();
            RaiseZoom();
        }

        private int FindSpread(double y)
        {
            if (_spreads.Count == 0) return 0;
            if (_layout == ViewLayout.Flip) return _curSpread;
            // Binary search for the last spread whose top is at or above y (top <= y); a y above
            // the first spread gives 0. It relies on _sTop rising, which the continuous layout
            // guarantees.
            int lo = 0, hi = _spreads.Count - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when lo and hi are adjacent.
                int mid = (lo + hi + 1) / 2;
                if (_sTop[mid] <= y) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        // The on-screen width to render a page at: its displayed width in device pixels,
        // rounded up to a multiple of 32 and capped at 8000.
        private int WantedPx(int page)
        {
            const double RoundStep = 32;
            double displayed = _w[page] * DeviceScale();
            // For example, 816 DIPs at device scale 1.5 is 1224 pixels, which rounds up to 1248.
            return (int)Math.Min(8000, Math.Ceiling(displayed / RoundStep) * RoundStep);
        }

        // A rendered page may now report a different size than first known. The new size
        // is taken over and the layout refreshed once per batch of such changes.
        private void CheckLearnedSize(int page)
        {
            if (_src == null || page >= PageCount) return;
            Size fresh = _src.PageSize(page);
            Size old = _base[page];
            // Differences under half a 72-dpi unit are treated as the same size.
            if (Math.Abs(fresh.Width - old.Width) < 0.5 && Math.Abs(fresh.Height - old.Height) < 0.5) return;
            _base[page] = fresh; // the new 72 dpi size
            _commonW = -1; // the fit widths were computed from the old sizes
            if (PageSizeLearned != null) PageSizeLearned(page);
            if (_relayoutQueued) return;
            _relayoutQueued = true;
            // Background priority lets pending work run first, so several pages learned together
            // cause one relayout.
            _sv.Dispatcher.BeginInvoke(new Action(() =>
            {
                _relayoutQueued = false;
                RelayoutKeepingPosition();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // Re-lays out WITHOUT moving: in the continuous column the reader keeps the same
        // spread at the same offset. Fit modes re-fit.
        private void RelayoutKeepingPosition()
        {
            if (PageCount == 0) return;
            int fs = FindSpread(_sv.VerticalOffset);
            // Despite its name this is a distance in DIPs from the spread's top, not a fraction,
            // so the same offset is restored after relayout.
            double frac = _sv.VerticalOffset - _sTop[fs];
            if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
            Relayout();
            _sv.UpdateLayout();
            _layingOut = true;
            try
            {
                // Only the continuous column restores the scroll offset; a Flip spread is
                // re-centred below.
                if (_layout == ViewLayout.Continuous) _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[fs] + frac));
            }
            finally { _layingOut = false; }
            if (_layout == ViewLayout.Flip) CenterHorizontally(_curSpread);
            UpdateVisible();
            RaiseZoom();
        }

        // ---- visible pages + render pump --------------------------------------------------
        private void UpdateVisible()
        {
            if (PageCount == 0) return;
            var show = new HashSet<int>();
            if (_layout == ViewLayout.Flip)
            {
                foreach (int p in _spreads[_curSpread]) show.Add(p);
            }
            else
            {
                double top = _sv.VerticalOffset, vh = Math.Max(1, _sv.ViewportHeight);
                // Pages from half a viewport above to half a viewport below the visible area get
                // visuals, so rendering starts before they scroll into view.
                for (int s = FindSpread(top - vh * .5), e = FindSpread(top + vh * 1.5), q = s; q <= e; q++)
                    foreach (int p in _spreads[q]) show.Add(p);
                // The current page is taken from a third of the way down. At the very bottom the
                // last spread becomes current, and at the very top the first; when both hold, the
                // top wins.
                int centre = FindSpread(top + vh / 3);
                if (top + vh >= _sv.ExtentHeight - 2) centre = _spreads.Count - 1;
                if (top <= 1) centre = 0;
                int first = _spreads[centre][0];
                if (first != _current) { _current = first; RaisePage(); }
            }
            // Visuals leaving the range are removed; their bitmaps stay in _cache.
            foreach (int p in _visuals.Keys.Where(k => !show.Contains(k)).ToList()) { _canvas.Children.Remove(_visuals[p].Root); _visuals.Remove(p); }
            foreach (int p in show)
            {
                if (_visuals.ContainsKey(p)) continue;
                var pv = MakeVisual();
                _visuals[p] = pv;
                _canvas.Children.Add(pv.Root);
                Place(p, pv);
                CacheEntry entry;
                // A cached bitmap of the current rotation is shown at once, even at a lower
                // resolution, while Pump renders a sharper one.
                if (_cache.TryGetValue(p, out entry) && entry.Rot == _rot) pv.Image.Source = entry.Bitmap;
            }
            Pump();
        }

        private void Place(int i, PageVisual v)
        {
            v.Root.Width = _w[i]; v.Root.Height = _h[i];
            Canvas.SetLeft(v.Root, _x[i]); Canvas.SetTop(v.Root, _top[i]);
            // Sizes may have changed, so the overlay is rebuilt at the new scale.
            DrawOverlay(i, v);
        }

        private static PageVisual MakeVisual()
        {
            // Fill stretches a bitmap of any resolution to the page box, so low-resolution cached
            // images still cover the page.
            var img = new Image { Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // Not hit-testable, so the highlight rectangles never catch the mouse meant for
            // selection.
            var overlay = new Canvas { IsHitTestVisible = false };
            var root = new Grid
            {
                Background = Brushes.White,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = .12, Color = Colors.Black }
            };
            root.Children.Add(img);
            root.Children.Add(overlay);
            return new PageVisual { Root = root, Image = img, Overlay = overlay };
        }

        private void ClearVisuals()
        {
            foreach (var v in _visuals.Values) _canvas.Children.Remove(v.Root);
            _visuals.Clear();
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            if (_layout != ViewLayout.Flip || PageCount == 0) return;
            // With Ctrl held the event is left alone for whatever zooms on Ctrl+wheel.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return; // ctrl+wheel zooms
            bool down = e.Delta < 0;
            bool noScroll = _sv.ExtentHeight <= _sv.ViewportHeight + 1;
            bool atTop = _sv.VerticalOffset <= 1;
            bool atBottom = _sv.VerticalOffset + _sv.ViewportHeight >= _sv.ExtentHeight - 1;
            // The wheel turns the spread only when the spread cannot scroll further in that
            // direction, or cannot scroll at all.
            if (noScroll || (down && atBottom) || (!down && atTop))
            {
                // Marking the event handled stops the scroll viewer from also scrolling.
                e.Handled = true;
                if (CanStep(down ? +1 : -1))
                {
                    Step(down ? +1 : -1);
                    // Going back lands on the bottom of the previous spread, so backward reading
                    // continues upward.
                    if (!down && !noScroll) _sv.ScrollToBottom();
                }
            }
        }

        // ---- selection overlays -------------------------------------------------------------
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // Redraws every live page's overlay (search hits + selection) at the current
        // rotation: cheap (a few rectangles per page) and needed whenever rects change.
        private void RedrawOverlays()
        {
            foreach (var kv in _visuals) DrawOverlay(kv.Key, kv.Value);
        }

        private void DrawOverlay(int page, PageVisual v)
        {
            // Rebuilt from scratch each time; rectangles are sized from normalized coordinates
            // times the displayed page size.
            v.Overlay.Children.Clear();
            double dw = _w[page], dh = _h[page];
            Rect[] sel = SelectionRects(page);
            if (sel != null)
                foreach (Rect r in sel)
                {
                    Rect rr = RotateRect(r, _rot);
                    // At least 1 DIP, so a zero-width selection still shows.
                    var bar = new Rectangle { Width = Math.Max(1, rr.Width * dw), Height = Math.Max(1, rr.Height * dh), Fill = SelBrush };
                    Canvas.SetLeft(bar, rr.X * dw); Canvas.SetTop(bar, rr.Y * dh);
                    v.Overlay.Children.Add(bar);
                }
            if (_hits.Count == 0) return;
            for (int i = 0; i < _hits.Count; i++)
            {
                SearchHit h = _hits[i];
                if (h.Page != page) continue;
                // The current match gets the stronger fill and an outline; others get the lighter
                // fill only.
                bool cur = i == _hitIndex;
                foreach (Rect r in h.Rects)
                {
                    Rect rr = RotateRect(r, _rot);
                    var bar = new Rectangle
                    {
                        Width = Math.Max(2, rr.Width * dw), Height = Math.Max(2, rr.Height * dh),
                        Fill = cur ? HitCurrentBrush : HitBrush,
                        Stroke = cur ? HitCurrentLine : null, StrokeThickness = cur ? 1.5 : 0,
                        RadiusX = 2, RadiusY = 2
                    };
                    Canvas.SetLeft(bar, rr.X * dw); Canvas.SetTop(bar, rr.Y * dh);
                    v.Overlay.Children.Add(bar);
                }
            }
        }

        // Source-page (unrotated, [0,1]) coords -> displayed-page (rotated) coords.
        private static Rect RotateRect(Rect r, int rot)
        {
            switch (rot)
            {
                // For example, (0.1, 0.2, 0.3 wide, 0.05 high) at +90 becomes (0.75, 0.1, 0.05
                // wide, 0.3 high).
                case 1: return new Rect(1 - r.Bottom, r.Left, r.Height, r.Width);  // +90
                case 2: return new Rect(1 - r.Right, 1 - r.Bottom, r.Width, r.Height); // 180
                case 3: return new Rect(r.Top, 1 - r.Right, r.Height, r.Width);    // -90
                default: return r;
            }
        }

        // Displayed-page (rotated) coords -> source-page coords: the inverse map.
        private static Point UnrotatePoint(Point p, int rot)
        {
            switch (rot)
            {
                // Inverting the example above: displayed (0.75, 0.1) at +90 gives source (0.1,
                // 0.25).
                case 1: return new Point(p.Y, 1 - p.X);     // +90
                case 2: return new Point(1 - p.X, 1 - p.Y); // 180
                case 3: return new Point(1 - p.Y, p.X);     // -90
                default: return p;
            }
        }

        // ===== Text selection & page refresh ===================================================

        public bool HasSelection { get { return _selPageA >= 0 && _selPageB >= 0; } }

        private void ResetSelection()
        {
            // Resets state only; callers redraw overlays and raise events as needed.
            _selPageA = _selPageB = -1;
            _anchorPage = _anchorIdx = -1;
            _dragging = false;
            _selRects.Clear();
        }

        public void ClearSelection()
        {
            if (!HasSelection) return;
            ResetSelection();
            RedrawOverlays();
            RaiseSelection();
        }

        /// <summary>
        /// int.MaxValue as the end index is clamped to the page's last character in RangeOf.
        /// </summary>
        public void SelectAll() { if (PageCount > 0 && _text != null) { SetSelection(0, 0, PageCount - 1, int.MaxValue); RaiseSelection(); } }
        public void SelectPage(int page) { if (PageCount == 0 || _text == null) return; page = Math.Max(0, Math.Min(PageCount - 1, page)); SetSelection(page, 0, page, int.MaxValue); RaiseSelection(); }

        // Which page a view point is over.
        public int PageAtView(Point inView)
        {
            if (PageCount == 0) return 0;
            // Adds the scroll offsets to turn the view point into canvas coordinates before
            // hit-testing.
            Point ignored; return HitPage(new Point(inView.X + _sv.HorizontalOffset, inView.Y + _sv.VerticalOffset), out ignored);
        }

        // ---- view <-> page coordinates ---------------------------------------------------------
        // Hit-testing in view coordinates; a point in no page's rectangle maps to the
        // nearest page and its nearest edge.
        public int ViewToPage(Point inView, out Point local) { local = default(Point); if (PageCount == 0) return -1; return HitPage(new Point(inView.X + _sv.HorizontalOffset, inView.Y + _sv.VerticalOffset), out local); }
        /// <summary>
        /// Unlike ViewToPage, the page is fixed and the point is clamped into it, so a drag can
        /// keep mapping onto a given page.
        /// </summary>
        public void ViewToPageOn(int page, Point inView, out Point local)
        {
            local = default(Point);
            if (page < 0 || page >= PageCount) return;
            double nx = (inView.X + _sv.HorizontalOffset - _x[page]) / _w[page];
            double ny = (inView.Y + _sv.VerticalOffset - _top[page]) / _h[page];
            local = UnrotatePoint(new Point(Math.Max(0, Math.Min(1, nx)), Math.Max(0, Math.Min(1, ny))), _rot);
        }

        // A normalized source-page point to a view point, at the current rotation.
        public Point NormToView(int page, Point norm)
        {
            if (page < 0 || page >= PageCount) return default(Point);
            // Unrotating by the complementary quarter turns is the same as rotating forward by
            // _rot.
            Point u = UnrotatePoint(norm, (4 - _rot) % 4);
            return new Point(_x[page] + u.X * _w[page] - _sv.HorizontalOffset, _top[page] + u.Y * _h[page] - _sv.VerticalOffset);
        }

        // A page's source width as displayed, in DIPs.
        public double PageDipWidth(int page) { return page < 0 || page >= PageCount ? 1 : Math.Max(1, (_rot % 2 == 0 ? _w[page] : _h[page])); }

        public void RefreshPage(int page)
        {
            if (page < 0 || page >= PageCount) return;
            // The version bump makes any render of this page still in flight be dropped when it
            // returns.
            int v; _ver.TryGetValue(page, out v); _ver[page] = v + 1;
            _failed.Remove(page);
            // Px = 0 makes PickNext treat the cached bitmap as too small, so the page re-renders
            // while the old image stays on screen.
            CacheEntry c; if (_cache.TryGetValue(page, out c)) c.Px = 0;
            Pump();
        }

        public int PageVersion(int page) { int v; _ver.TryGetValue(page, out v); return v; }

        // Fired when a render of a page at the current rotation lands: (page, version).
        public event Action<int, int> PageImageUpdated;

        // Selected ranges, ascending: (page, start, count).
        public List<int[]> SelectionRanges()
        {
            var rs = new List<int[]>();
            if (!HasSelection || _text == null) return rs;
            // Pages whose slice is empty, such as pages without characters, are left out.
            for (int p = _selPageA; p <= _selPageB; p++)
            {
                int start, count;
                if (RangeOf(p, out start, out count) && count > 0) rs.Add(new[] { p, start, count });
            }
            return rs;
        }

        public string SelectedText()
        {
            if (!HasSelection || _text == null) return "";
            var sb = new StringBuilder();
            for (int p = _selPageA; p <= _selPageB; p++)
            {
                int start, count;
                if (!RangeOf(p, out start, out count)) continue;
                string t = _text.GetText(p, start, count);
                // Page texts are joined with CRLF unless the previous text already ended in a line
                // break.
                if (sb.Length > 0 && t.Length > 0 && !EndsWithBreak(sb)) sb.Append("\r\n");
                sb.Append(t);
            }
            return sb.ToString();
        }

        private static bool EndsWithBreak(StringBuilder sb) { char c = sb[sb.Length - 1]; return c == '\n' || c == '\r'; }

        private void SetSelection(int pa, int ia, int pb, int ib)
        {
            // Normalizes a backward drag so that A comes before B.
            if (pb < pa || (pb == pa && ib < ia)) { int tp = pa; pa = pb; pb = tp; int ti = ia; ia = ib; ib = ti; }
            // An unchanged selection skips clearing the rect cache and redrawing.
            if (pa == _selPageA && ia == _selIdxA && pb == _selPageB && ib == _selIdxB) return;
            _selPageA = pa; _selIdxA = ia; _selPageB = pb; _selIdxB = ib;
            _selRects.Clear();
            RedrawOverlays();
        }

        // The slice of page p covered by the selection (whole page when interior).
        private bool RangeOf(int page, out int start, out int count)
        {
            start = 0; count = 0;
            if (!HasSelection || _text == null || page < _selPageA || page > _selPageB) return false;
            int n = _text.CharCount(page);
            if (n <= 0) return false;
            // Indices are inclusive at both ends. Selecting 10 to 14 on one page gives count 5; an
            // end index past the last of 100 characters clamps to 99.
            start = page == _selPageA ? Math.Min(_selIdxA, n - 1) : 0;
            int end = page == _selPageB ? Math.Min(_selIdxB, n - 1) : n - 1;
            count = end - start + 1;
            return count > 0;
        }

        // Page-space selection bars, cached per page.
        private Rect[] SelectionRects(int page)
        {
            if (!HasSelection || _text == null || page < _selPageA || page > _selPageB) return null;
            Rect[] rs;
            if (_selRects.TryGetValue(page, out rs)) return rs;
            int start, count;
            // A page without a range caches an empty array, so it is not queried again until the
            // selection changes.
            rs = RangeOf(page, out start, out count) ? _text.RangeRects(page, start, count) : new Rect[0];
            _selRects[page] = rs;
            return rs;
        }

        // A canvas point -> (page, normalized point in source-page orientation). Points in
        // a gap between spreads go to the nearer spread; left/right of a spread's pages,
        // to the nearer of those.
        private int HitPage(Point pt, out Point local)
        {
            int s = FindSpread(pt.Y);
            // In the gap between spread s and s + 1 the nearer one wins. With the bottom of s at
            // 1000, the top of s + 1 at 1014 and y = 1010, 10 > 4 picks s + 1.
            if (_layout == ViewLayout.Continuous && s < _spreads.Count - 1
                && pt.Y > _sTop[s] + _sH[s] && pt.Y - (_sTop[s] + _sH[s]) > _sTop[s + 1] - pt.Y) s++;
            int best = _spreads[s][0];
            double bestD = double.MaxValue;
            foreach (int p in _spreads[s])
            {
                // Horizontal distance to the page's box, 0 inside it; on a tie the earlier
                // displayed page keeps the hit.
                double d = pt.X < _x[p] ? _x[p] - pt.X : pt.X > _x[p] + _w[p] ? pt.X - (_x[p] + _w[p]) : 0;
                if (d < bestD) { bestD = d; best = p; }
            }
            double nx = (pt.X - _x[best]) / _w[best];
            double ny = (pt.Y - _top[best]) / _h[best];
            var u = new Point(Math.Max(0, Math.Min(1, nx)), Math.Max(0, Math.Min(1, ny)));
            local = UnrotatePoint(u, _rot);
            return best;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_src == null || PageCount == 0) return;
            // Focusing the scroll viewer sends keyboard input there even when no text is
            // selectable.
            _sv.Focus();
            if (_text == null) return;
            Point pt = e.GetPosition(_canvas);
            Point local;
            int page = HitPage(pt, out local);
            // A double-click selects the word under the pointer instead of starting a drag.
            if (e.ClickCount == 2)
            {
                int ci = _text.CharAt(page, local.X, local.Y, false);
                if (ci >= 0)
                {
                    int wordStart, wordEnd;
                    _text.WordAt(page, ci, out wordStart, out wordEnd);
                    SetSelection(page, wordStart, page, wordEnd);
                    RaiseSelection();
                }
                e.Handled = true;
                return;
            }
            _anchorPage = page;
            // The result may be -1; OnMouseMove then takes the first character it reaches as the
            // anchor.
            _anchorIdx = _text.CharAt(page, local.X, local.Y, true);
            _dragging = true;
            _dragMoved = false;
            _downPoint = pt;
            // Capture keeps move and up events coming while the pointer is outside the canvas.
            _canvas.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _text == null) return;
            Point pt = e.GetPosition(_canvas);
            if (!_dragMoved)
            {
                double dx = pt.X - _downPoint.X, dy = pt.Y - _downPoint.Y;
                // Moves under 3 DIPs in both directions are ignored, so a click does not select.
                if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
                _dragMoved = true;
            }
            Point v = e.GetPosition(_sv);
            const int EdgeDip = 24;
            // Within 24 DIPs of the top or bottom edge the view auto-scrolls by the depth into
            // that band plus 8, capped at 60 per move; v.Y = 10 scrolls up 22.
            if (v.Y < EdgeDip)
                _sv.ScrollToVerticalOffset(_sv.VerticalOffset - Math.Min(60, EdgeDip - v.Y + 8));
            else if (v.Y > _sv.ViewportHeight - EdgeDip)
                _sv.ScrollToVerticalOffset(_sv.VerticalOffset + Math.Min(60, v.Y - _sv.ViewportHeight + EdgeDip + 8));

            Point local;
            int page = HitPage(pt, out local);
            int idx = _text.CharAt(page, local.X, local.Y, true);
            // The anchor is set from the first character the drag reaches when the press was not
            // on one.
            if (_anchorPage < 0 || _anchorIdx < 0)
            {
                if (idx < 0) return;
                _anchorPage = page;
                _anchorIdx = idx;
            }
            if (idx < 0) return;
            SetSelection(_anchorPage, _anchorIdx, page, idx);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            EndDrag();
            // A release without movement clears the selection, as a plain click on the page.
            if (!_dragMoved) ClearSelection();
            else RaiseSelection();
            e.Handled = true;
        }

        private void EndDrag()
        {
            _dragging = false;
            // The capture check avoids releasing a capture the canvas no longer holds.
            if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        }

        private double DeviceScale()
        {
            var src = PresentationSource.FromVisual(_sv);
            // M11 is the horizontal DIP-to-pixel factor; 1.0 stands in until the viewer is
            // connected to a window.
            return src != null && src.CompositionTarget != null ? src.CompositionTarget.TransformToDevice.M11 : 1.0;
        }

        private Job PickNext()
        {
            if (_src == null || PageCount == 0) return null;
            // Live pages nearest the current page are served first.
            foreach (int i in _visuals.Keys.OrderBy(k => Math.Abs(k - _current)))
            {
                if (_failed.Contains(i)) continue;
                int want = WantedPx(i);
                CacheEntry e;
                // A page re-renders when missing, at another rotation, or below 92 % of the wanted
                // width. With want 1248, a cached 1152 is kept (at least 1148.16) and 1120 is
                // redone.
                if (!_cache.TryGetValue(i, out e) || e.Rot != _rot || e.Px < want * .92)
                    return new Job { Page = i, Px = want, Rot = _rot, Ver = PageVersion(i) };
            }
            // Thumbnails fill spare slots last.
            if (NextThumb != null)
            {
                var t = NextThumb();
                if (t != null && t.Value >= 0 && t.Value < PageCount)
                {
                    int px = ThumbPixelWidth != null ? ThumbPixelWidth(t.Value) : 200;
                    // Thumb jobs carry the page version too, so Pump can drop a thumbnail whose
                    // page was refreshed while it rendered.
                    return new Job { Page = t.Value, Px = px, Rot = _rot, Ver = PageVersion(t.Value), Thumb = true };
                }
            }
            return null;
        }

        /// <summary>
        /// async void: the loop runs on the UI thread between awaits, and only the Render call runs
        /// on a worker task.
        /// </summary>
        private async void Pump()
        {
            if (_pumping) return;
            _pumping = true;
            try
            {
                for (;;)
                {
                    Job job = PickNext();
                    if (job == null) break;
                    // The generation and source are captured so the result can be checked against,
                    // and the render can use, the document at pick time.
                    int gen = _docGen;
                    IPageSource src = _src;
                    BitmapSource bmp = null;
                    try { bmp = await Task.Run(() => src.Render(job.Page, job.Px, job.Rot, false)); }
                    catch { bmp = null; }
                    if (gen != _docGen) continue;     // a different document was opened meanwhile
                    // Sizes are only checked after a successful render.
                    if (bmp != null) CheckLearnedSize(job.Page);
                    // Thumbnails bypass the cache and the failed set, and a null bitmap is handed
                    // on as is, so a failed thumbnail does not stop the main view from retrying
                    // that page. One whose page was refreshed meanwhile is dropped: its ThumbRot
                    // stays -1 and it is drawn again.
                    if (job.Thumb) { if (ThumbRendered != null && job.Ver == PageVersion(job.Page)) ThumbRendered(job.Page, bmp, job.Rot); continue; }
                    // The page is marked failed, so PickNext skips it until RefreshPage or Open
                    // clears the mark.
                    if (bmp == null) { _failed.Add(job.Page); continue; }
                    if (job.Ver != PageVersion(job.Page)) continue;   // refreshed meanwhile; its own run will paint
                    Store(job.Page, bmp, job.Px, job.Rot);
                    var updated = PageImageUpdated;
                    // The event fires only if the rotation has not changed since the job was
                    // picked.
                    if (updated != null && job.Rot == _rot) updated(job.Page, job.Ver);
                }
            }
            finally { _pumping = false; }
        }

        private void Store(int page, BitmapSource bmp, int px, int rot)
        {
            CacheEntry old;
            // Replacing an entry first removes its old pixel count from the total.
            if (_cache.TryGetValue(page, out old)) _cachePixels -= old.Pixels;
            var e = new CacheEntry { Bitmap = bmp, Px = px, Rot = rot, Pixels = (long)bmp.PixelWidth * bmp.PixelHeight };
            _cache[page] = e;
            _cachePixels += e.Pixels;
            PageVisual v;
            // A bitmap of another rotation is stored but not shown; UpdateVisible and PickNext
            // ignore it.
            if (rot == _rot && _visuals.TryGetValue(page, out v)) v.Image.Source = bmp; // old bitmap freed by GC
            // Bound: drop the pages furthest from the reading position (never the on-screen ones).
            if (_cachePixels > CacheLimitPixels)
                foreach (int k in _cache.Keys.Where(k => !_visuals.ContainsKey(k)).OrderByDescending(k => Math.Abs(k - _current)).ToList())
                {
                    _cachePixels -= _cache[k].Pixels; _cache.Remove(k);
                    if (_cachePixels <= CacheLimitPixels * .8) break;
                }
        }

        /// <summary>
        /// The handler is copied to a local before the null check, the usual pattern for raising an
        /// event.
        /// </summary>
        private void RaisePage() { var h = CurrentPageChanged; if (h != null) h(); }
        private void RaiseZoom() { var h = ZoomChanged; if (h != null) h(); }
        private void RaiseSelection() { var h = SelectionChanged; if (h != null) h(); }
    }
}
