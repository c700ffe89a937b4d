/*
 * Handles page navigation, zoom and layout menus, the thumbnail side list, text search, copying,
 * printing, the window's keyboard shortcuts and the toolbar and status bar. Most handlers forward
 * to the PageViewer. The side list follows the viewer through _syncingSide, and thumbnails are
 * drawn on demand: NextThumb, handed to the viewer, names the next visible item that needs one,
 * and OnThumbRendered stores the result. Search runs page by page from the current page on the
 * thread pool, inserting hits in page order as they arrive. OnPreviewKeyDown offers each key to
 * the editor, then to HandleInkKey, then to the viewer shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Pidief
{
    // pidief — 쪽 다루기 (MainWindow.xaml.cs의 MainWindow를 나눈 조각)
    public partial class MainWindow
    {
        // ---------------------------------------------------------------
        // 쪽 · 배율
        // ---------------------------------------------------------------

        private void OnPrevPage(object sender, RoutedEventArgs e) { _viewer.Step(-1); }
        private void OnNextPage(object sender, RoutedEventArgs e) { _viewer.Step(1); }

        private void OnPageBoxFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting the whole number lets the user type a new page straight over it.
            PageBox.SelectAll();                 // 누르면 바로 고쳐 적합니다
        }

        private void OnPageBoxKey(object sender, KeyEventArgs e)
        {
            // The typed number counts from 1, so 12 goes to page index 11. Text that is not a
            // number is ignored, and the box is reset to the real current page either way.
            if (e.Key == Key.Return) { int n; if (int.TryParse(PageBox.Text.Trim(), out n)) _viewer.GoToPage(n - 1); ViewScroll.Focus(); PageBox.Text = (_viewer.CurrentPage + 1).ToString(); e.Handled = true; }
            else if (e.Key == Key.Escape) { PageBox.Text = (_viewer.CurrentPage + 1).ToString(); ViewScroll.Focus(); e.Handled = true; }
        }

        private void OnZoomIn(object sender, RoutedEventArgs e) { _viewer.ZoomIn(); }

        private void OnZoomOut(object sender, RoutedEventArgs e) { _viewer.ZoomOut(); }

        private void OnRotate(object sender, RoutedEventArgs e) { _viewer.Rotate(); }

        /// <summary>
        /// A preset is ticked only in custom mode, when the zoom is within half a percent of it.
        /// For example, 1.249 ticks 125%.
        /// </summary>
        private void OnZoomMenu(object sender, RoutedEventArgs e)
        {
            if (!_viewer.HasDocument) return;
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            AddMenu(menu, "폭 맞춤  (Ctrl+0)", _viewer.Mode == ZoomMode.FitWidth, delegate { _viewer.Fit(ZoomMode.FitWidth); });
            AddMenu(menu, "쪽 맞춤",           _viewer.Mode == ZoomMode.FitPage,  delegate { _viewer.Fit(ZoomMode.FitPage); });
            menu.Items.Add(new Separator());
            foreach (int v in new[] { 50, 75, 100, 125, 150, 200, 300, 400 })
            {
                AddMenu(menu, v + "%", _viewer.Mode == ZoomMode.Custom && Math.Abs(_viewer.Zoom * 100 - v) < 0.5,
                        delegate { _viewer.SetZoom(v / 100.0); });
            }
            menu.PlacementTarget = BtnZoom;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>보기 버튼이 지금 배치에 맞는 말을 보입니다 (탭 없음 — 단추 하나와 메뉴)</summary>
        private void UpdateViewButton()
        {
            // With no document the button shows the continuous wording.
            ViewText.Text = !_viewer.HasDocument || _viewer.Layout == ViewLayout.Continuous
                ? (_viewer.PagesPerSpread == 2 ? "연속 · 두 쪽" : "연속 보기")
                : (_viewer.PagesPerSpread == 1 ? "한 쪽씩" : "두 쪽씩");
        }

        private void OnViewMenu(object sender, RoutedEventArgs e)
        {
            if (!_viewer.HasDocument) return;
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            // Every layout choice here sets right-to-left off and keeps the current cover setting.
            var l = _viewer.Layout; int per = _viewer.PagesPerSpread; bool cover = _viewer.CoverAlone;
            Action<ViewLayout, int, bool, bool> apply = delegate(ViewLayout a, int b, bool c, bool d)
            { _viewer.SetLayout(a, b, c, d); UpdateViewButton(); };
            AddMenu(menu, "연속 보기 (위아래로 이어서)",     l == ViewLayout.Continuous && per == 1, delegate { apply(ViewLayout.Continuous, 1, false, cover); });
            AddMenu(menu, "연속 보기 · 두 쪽씩",             l == ViewLayout.Continuous && per == 2, delegate { apply(ViewLayout.Continuous, 2, false, cover); });
            menu.Items.Add(new Separator());
            AddMenu(menu, "한 쪽씩 넘겨 보기",                l == ViewLayout.Flip && per == 1,       delegate { apply(ViewLayout.Flip, 1, false, cover); });
            AddMenu(menu, "두 쪽씩 넘겨 보기 (책처럼)",       l == ViewLayout.Flip && per == 2,       delegate { apply(ViewLayout.Flip, 2, false, cover); });
            menu.Items.Add(new Separator());
            // The cover option only matters with two pages per spread. Clicking it flips the
            // setting and keeps the current layout.
            var cov = new MenuItem { Header = "첫 쪽(표지)은 따로", IsCheckable = true, IsChecked = cover, IsEnabled = per == 2 };
            cov.Click += delegate { apply(l, per, false, !cover); };
            menu.Items.Add(cov);
            menu.PlacementTarget = BtnView;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private static void AddMenu(ContextMenu menu, string text, bool check, Action act)
        {
            var it = new MenuItem { Header = text, IsChecked = check };
            it.Click += delegate { act(); };
            menu.Items.Add(it);
        }

        private void OnViewWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel zooms, and other wheel use is left to scrolling. Each notch scales
            // by 1.12 around the mouse, so 100% becomes 112% up or about 89.3% down.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || !_viewer.HasDocument) return;
            e.Handled = true;
            Point at = e.GetPosition(ViewScroll);
            _viewer.SetZoom(_viewer.Zoom * (e.Delta > 0 ? 1.12 : 1 / 1.12), at);
        }

        // ---------------------------------------------------------------
        // 차례
        // ---------------------------------------------------------------

        private void OnToggleSide(object sender, RoutedEventArgs e) { ToggleSide(); }

        private void ToggleSide()
        {
            // The side column is 206 DIP with a 10 DIP gap when shown, and both collapse to 0 when
            // hidden.
            bool on = SideCard.Visibility != Visibility.Visible;
            SideCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            SideCol.Width = on ? new GridLength(206) : new GridLength(0);
            SideGap.Width = on ? new GridLength(10) : new GridLength(0);
            if (on && _viewer.HasDocument && _viewer.CurrentPage < _pages.Count)
                SideList.ScrollIntoView(_pages[_viewer.CurrentPage]);
            // The kick lets the viewer draw thumbnails for rows that just became visible.
            _viewer.Kick();
        }

        private void OnSideSelect(object sender, SelectionChangedEventArgs e)
        {
            // A selection made by OnViewerPage, or a cleared one, does not move the viewer.
            if (_syncingSide || SideList.SelectedIndex < 0) return;
            _viewer.GoToPage(SideList.SelectedIndex);
        }

        private void OnSideScroll(object sender, ScrollChangedEventArgs e)
        {
            // The event comes from the list's inner scroll viewer, which is kept for NextThumb.
            var sv = e.OriginalSource as ScrollViewer;
            if (sv != null) _sideScroll = sv;
            _viewer.Kick();                      // 드문드문 건너뛴 뒤에도 보이는 줄부터 채웁니다
        }

        private int? NextThumb()                 // 보이는 줄에서 아직 그리지 않은 첫 쪽
        {
            // Returns null when the list is hidden or empty, so no thumbnails are drawn then. The
            // offset and height are read as item positions. For example, offset 12.6 and height
            // 4.3 check items 12 to 18.
            if (SideCard.Visibility != Visibility.Visible || _pages.Count == 0) return null;
            // Before any scroll event has supplied the scroll viewer, the first 8 items are
            // checked.
            int first = 0, span = 8;
            if (_sideScroll != null)
            {
                first = (int)Math.Floor(_sideScroll.VerticalOffset);
                span = (int)Math.Ceiling(_sideScroll.ViewportHeight) + 2;
            }
            int pr = _viewer.Rotation;
            for (int i = Math.Max(0, first); i < Math.Min(_pages.Count, first + span); i++)
                if (_pages[i].ThumbRot != pr) return i;
            return null;
        }

        private int ThumbPx(int page)            // 보이는 크기에 모니터 배율을 곱합니다 (HiDPI)
        {
            double dpi = 1.0;
            var src = PresentationSource.FromVisual(this);
            // M11 is the monitor's horizontal device scale. It stays 1 when the window is not yet
            // on screen.
            if (src != null && src.CompositionTarget != null) dpi = src.CompositionTarget.TransformToDevice.M11;
            var p = _pages[page];
            // At least 40 DIP wide. A 100 DIP box at 150% scale asks for 150 pixels.
            return (int)Math.Ceiling(Math.Max(40, p.DisplayWidth) * dpi);
        }

        private void OnThumbRendered(int page, BitmapSource bmp, int rot)
        {
            if (page >= _pages.Count) return;
            // The rotation is stored even when no image came back, so NextThumb does not ask for
            // this page again at this rotation.
            _pages[page].ThumbRot = rot;
            if (bmp != null) _pages[page].Thumb = bmp;
        }

        // ---------------------------------------------------------------
        // 글 찾기
        // ---------------------------------------------------------------

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            // Enter starts a search when the text changed and otherwise steps to the next hit.
            // Shift+Enter steps backwards.
            if (e.Key == Key.Return) { bool back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0; string q = SearchBox.Text.Trim(); if (q != _searchText) StartSearch(q); else MoveHit(back ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
        }

        private void OnSearchToggle(object sender, RoutedEventArgs e) { if (SearchPanel.Visibility == Visibility.Visible) CloseSearch(); else OpenSearch(); }
        private void OnSearchClose(object sender, RoutedEventArgs e) { CloseSearch(); }

        private void OpenSearch()
        {
            // Search opens only for a document with a text layer.
            if (!_viewer.HasDocument || !_viewer.HasText) return;
            SearchPanel.Visibility = Visibility.Visible;
            SearchBox.Focus(); SearchBox.SelectAll();
        }

        private void CloseSearch()
        {
            // Cancelling stops any running search loop, then the hits, count and box are cleared.
            CancelSearch();
            ClearSearch();
            SearchBox.Text = "";
            SearchPanel.Visibility = Visibility.Collapsed;
            ViewScroll.Focus();
        }

        private void OnHitNext(object sender, RoutedEventArgs e) { FindOrMove(1); }

        private void OnHitPrev(object sender, RoutedEventArgs e) { FindOrMove(-1); }

        /// <summary>적은 말이 바뀌었으면 새로 찾고, 아니면 다음 · 앞 자리로 옮깁니다.</summary>
        private void FindOrMove(int dir)
        {
            string q = SearchBox.Text.Trim();
            // An empty box just gets focus.
            if (q.Length == 0) { SearchBox.Focus(); return; }
            if (q != _searchText) { StartSearch(q); return; }
            MoveHit(dir);
        }

        private void CancelSearch()
        {
            if (_searchCts != null) { _searchCts.Cancel(); _searchCts = null; }
        }

        private void ClearSearch()
        {
            // A new list replaces the old one, and the viewer is given it with no current hit.
            _searchText = ""; _hits = new List<SearchHit>(); _hitIndex = -1; _searchDone = false;
            SearchCount.Text = "";
            SearchCount.ToolTip = null;
            _viewer.SetHits(_hits, -1);
        }

        private async void StartSearch(string text)
        {
            // Any earlier search is cancelled first, so only one loop updates _hits.
            CancelSearch();
            ClearSearch();
            var doc = _src as PdfDoc;
            if (text.Length == 0 || doc == null) return;
            _searchText = text;
            var cts = new CancellationTokenSource(); _searchCts = cts;

            // Pages are visited from the current one and wrap around. With 10 pages starting at 7,
            // the order is 7, 8, 9, 0 and on to 6.
            int n = doc.PageCount; int start = _viewer.CurrentPage; bool jumped = false;
            SearchCount.Text = "찾는 중";
            SetStatus("'" + text + "' 찾는 중...", "StWarn");
            for (int k = 0; k < n; k++)
            {
                int page = (start + k) % n;
                List<Rect[]> hits;
                // A page whose search throws counts as having no hits.
                try { hits = await Task.Run(delegate { return doc.Find(page, text, false); }); }
                catch { hits = new List<Rect[]>(); }
                // After each await the loop stops if it was cancelled or the source changed, so
                // old hits never reach a new document.
                if (cts.IsCancellationRequested || doc != _src) return;
                if (hits.Count > 0)
                {
                    // Hits go in before the first hit on a later page, keeping _hits in page order
                    // even though pages arrive wrapped.
                    int pos = _hits.FindIndex(delegate(SearchHit h) { return h.Page > page; });
                    if (pos < 0) pos = _hits.Count;
                    _hits.InsertRange(pos, hits.Select(delegate(Rect[] r) { return new SearchHit(page, r); }));
                    // If hits land at or before the current one, the index moves with them. For
                    // example, after jumping to the only hit on page 8 at index 0, two hits from
                    // page 2 are inserted at 0 and the index becomes 2.
                    if (jumped && _hitIndex >= pos) _hitIndex += hits.Count;
                    // The first page with hits jumps the view there, and later pages only update
                    // the highlights.
                    if (!jumped) { jumped = true; _hitIndex = pos; _viewer.SetHits(_hits, _hitIndex); _viewer.ShowHit(_hitIndex); }
                    else _viewer.SetHits(_hits, _hitIndex);
                }
                // The count is refreshed every fifth page and on the last.
                if (k % 5 == 0 || k == n - 1) UpdateSearchCount(k + 1, n);
            }
            _searchDone = true;
            UpdateSearchCount(n, n);
            if (_hits.Count == 0) SetStatus("'" + text + "'을(를) 찾지 못했습니다", "StWarn");
            else SetStatus("'" + text + "' " + _hits.Count + "곳 찾음", "StOk");
        }

        private void UpdateSearchCount(int doneP, int total)
        {
            // While pages remain, a plus sign follows the total and the tooltip shows how many
            // pages are done.
            if (_hits.Count == 0) SearchCount.Text = _searchDone ? "없음" : "찾는 중";
            else SearchCount.Text = (_hitIndex + 1) + " / " + _hits.Count + (_searchDone ? "" : "+");
            SearchCount.ToolTip = _searchDone ? null : doneP + " / " + total + "쪽 찾음";
        }

        private void MoveHit(int dir)
        {
            if (_hits.Count == 0) return;
            // Wraps both ways. With 5 hits, stepping back from 0 gives 4.
            _hitIndex = ((_hitIndex + dir) % _hits.Count + _hits.Count) % _hits.Count;
            _viewer.ShowHit(_hitIndex);
            UpdateSearchCount(0, 0);
        }

        private void OnPrint(object sender, RoutedEventArgs e) { PrintNow(); }

        private void OnOcr(object sender, RoutedEventArgs e)
        {
            // OCR is offered only for a PDF, and not while a file is loading or saving.
            if (!(_src is PdfDoc) || _busy) return;   // OCR은 PDF일 때만
            OcrDialog.Open(this, (PdfDoc)_src, _viewer.CurrentPage, _path);
        }

        private void PrintNow()
        {
            if (_src == null || _busy) return;
            // Any exception from printing is caught and reported, with a hint to check the printer
            // connection.
            try { SetStatus("인쇄하는 중...", "StWarn"); PdfPrint.Print(this, _src, _viewer.CurrentPage, Path.GetFileName(_path)); SetStatus("인쇄 준비를 마쳤습니다", "StOk"); }
            catch (Exception ex) { SetStatus("인쇄하지 못했습니다", "StErr"); MessageDialog.Show(this, "인쇄하지 못했습니다", "원인: " + ex.Message + "\n\n프린터 연결을 확인해 주세요."); }
        }
        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 편집 작업장이 열려 있으면 그쪽 단축키를 씁니다 (보기의 것은 쉬고)
            if (Editor.Visibility == Visibility.Visible)
            {
                // While the editor is visible it takes every key unless a text box has focus, and
                // the reader shortcuts stay off.
                if (!(Keyboard.FocusedElement is TextBox) && Editor.HandleKey(e)) { e.Handled = true; }
                return;
            }

            // 판서 단축키 — 글 상자에 글을 적는 동안은 막지 않습니다
            if (!(Keyboard.FocusedElement is TextBox) && HandleInkKey(e)) { e.Handled = true; return; }

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Ink shortcuts are skipped while typing in a text box. Open, find and the side list
            // below still work everywhere.
            bool typing = Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is PasswordBox;
            if (ctrl && e.Key == Key.O) { e.Handled = true; await OpenWithDialogAsync(); return; }   // Ctrl+O는 어디서든
            if (ctrl && e.Key == Key.F) { e.Handled = true; OpenSearch(); return; }                  // 글 찾기
            if (e.Key == Key.F4)        { e.Handled = true; ToggleSide(); return; }                  // 차례
            // Everything after this needs an open document.
            if (!_viewer.HasDocument) return;

            if (ctrl && e.Key == Key.P)                  { e.Handled = true; PrintNow(); return; }   // 인쇄
            if (e.Key == Key.F3)                         { e.Handled = true; if (_viewer.HasText) { if (SearchPanel.Visibility != Visibility.Visible) OpenSearch(); else FindOrMove(shift ? -1 : 1); } return; }
            if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add))       { e.Handled = true; _viewer.ZoomIn(); return; }
            if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) { e.Handled = true; _viewer.ZoomOut(); return; }
            if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))        { e.Handled = true; _viewer.Fit(ZoomMode.FitWidth); return; }
            if (ctrl && e.Key == Key.R)                   { e.Handled = true; _viewer.Rotate(); return; }
            // While a text box or password box has focus, copy, selection, arrow and page keys
            // stay with that box.
            if (typing) return;                          // 쪽 번호 칸에 적는 중이면 키를 빼앗지 않습니다
            if (ctrl && e.Key == Key.C)                  { e.Handled = true; CopySelection(); return; }
            // A source without a text layer swallows Ctrl+A, since there is nothing to select.
            if (!_viewer.HasText && ctrl && (e.Key == Key.A || e.Key == Key.C)) { e.Handled = true; return; }   // 글자가 없는 PDF — 고를 것이 없습니다
            if (ctrl && shift && e.Key == Key.A)         { e.Handled = true; _viewer.SelectPage(_viewer.CurrentPage); return; }
            if (ctrl && e.Key == Key.A)                  { e.Handled = true; _viewer.SelectAll(); return; }
            if (e.Key == Key.Escape && _viewer.HasSelection) { e.Handled = true; _viewer.ClearSelection(); return; }
            if (e.Key == Key.Escape && SearchPanel.Visibility == Visibility.Visible) { e.Handled = true; CloseSearch(); return; }
            bool flip = _viewer.Layout == ViewLayout.Flip;
            // Home and End jump to the ends with Ctrl, or bare in flip layout, where the view does
            // not scroll through pages.
            if (e.Key == Key.Home && (ctrl || flip))     { e.Handled = true; _viewer.GoToPage(0); return; }
            if (e.Key == Key.End && (ctrl || flip))      { e.Handled = true; _viewer.GoToPage(_viewer.PageCount - 1); return; }
            // Arrows turn pages only when the view cannot scroll sideways. For flip layout with
            // two right-to-left pages per spread, left and right swap.
            if (!_viewer.CanScrollHorizontally && !ctrl)
            {
                int dir = (flip && _viewer.RightToLeft && _viewer.PagesPerSpread == 2) ? -1 : 1;
                if (e.Key == Key.Left)  { e.Handled = true; _viewer.Step(-dir); return; }
                if (e.Key == Key.Right) { e.Handled = true; _viewer.Step(dir); return; }
            }
            if (flip && !ctrl)
            {
                // In flip layout Space and Page Down go forward, Shift+Space goes back, and Page
                // Up and Backspace go back.
                if (e.Key == Key.Space || e.Key == Key.Next) { e.Handled = true; _viewer.Step(shift && e.Key == Key.Space ? -1 : 1); return; }
                if (e.Key == Key.Prior || e.Key == Key.Back) { e.Handled = true; _viewer.Step(-1); return; }
            }
        }

        private void BuildViewMenu()
        {
            // The menu is built once. menuPage, menuAt and menuMemo are shared with the click
            // handlers, and the Opening handler sets them from the mouse position before the menu
            // shows.
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            var copy = new MenuItem { Header = "복사", InputGestureText = "Ctrl+C" };
            copy.Click += delegate { CopySelection(); };
            var page = new MenuItem { InputGestureText = "Ctrl+Shift+A" };
            int menuPage = 0;
            page.Click += delegate { _viewer.SelectPage(menuPage); };
            var all = new MenuItem { Header = "모든 쪽 글자 고르기", InputGestureText = "Ctrl+A" };
            all.Click += delegate { _viewer.SelectAll(); };
            var hl = new MenuItem { Header = "형광펜 칠하기" }; hl.Click += delegate { MarkSelection(Pdfium.FPDF_ANNOT_HIGHLIGHT); };
            var ul = new MenuItem { Header = "밑줄 긋기" };    ul.Click += delegate { MarkSelection(Pdfium.FPDF_ANNOT_UNDERLINE); };
            var so = new MenuItem { Header = "취소선 긋기" };  so.Click += delegate { MarkSelection(Pdfium.FPDF_ANNOT_STRIKEOUT); };
            var pen = new MenuItem { Header = "판서하기", InputGestureText = "Ctrl+D" }; pen.Click += delegate { StartInk(); };
            Point menuAt = new Point();
            var memo = new MenuItem { Header = "여기에 메모 붙이기" }; memo.Click += delegate { MemoHere(menuAt); };
            MarkData menuMemo = null;
            var memoEdit = new MenuItem { Header = "메모 고치기" }; memoEdit.Click += delegate { OpenMemo(menuAt); };
            var memoDel = new MenuItem { Header = "메모 지우기" }; memoDel.Click += delegate { DeleteMemo(menuMemo); };
            var memoSep = new Separator();
            menu.Items.Add(memoEdit); menu.Items.Add(memoDel); menu.Items.Add(memoSep);
            menu.Items.Add(copy);
            menu.Items.Add(new Separator());
            menu.Items.Add(hl); menu.Items.Add(ul); menu.Items.Add(so);
            menu.Items.Add(new Separator());
            menu.Items.Add(pen); menu.Items.Add(memo);
            menu.Items.Add(new Separator());
            menu.Items.Add(page);
            menu.Items.Add(all);
            ViewScroll.ContextMenu = menu;
            ViewScroll.ContextMenuOpening += delegate(object s, ContextMenuEventArgs e)
            {
                // With no document the menu does not open.
                if (!_viewer.HasDocument) { e.Handled = true; return; }
                // Page and all-text selection need a text layer. Pen and memo need a PDF, and copy
                // and marking need a selection.
                page.IsEnabled = all.IsEnabled = _viewer.HasText;
                pen.IsEnabled = memo.IsEnabled = _src is PdfDoc;
                copy.IsEnabled = _viewer.HasSelection;
                hl.IsEnabled = ul.IsEnabled = so.IsEnabled = _viewer.HasSelection;
                menuPage = _viewer.PageAtView(Mouse.GetPosition(ViewScroll));
                menuAt = Mouse.GetPosition(ViewScroll);
                menuMemo = MemoUnder(menuAt);
                // The memo edit and delete items and their separator appear only when the right
                // click landed on a memo.
                memoEdit.Visibility = memoDel.Visibility = memoSep.Visibility = menuMemo != null ? Visibility.Visible : Visibility.Collapsed;
                page.Header = "이 쪽(" + (menuPage + 1) + "쪽) 글자 고르기";
            };
        }

        private void CopySelection()
        {
            if (!_viewer.HasSelection) return;
            string txt;
            // The wait cursor covers text extraction, and the finally removes it even if
            // extraction throws.
            try { Mouse.OverrideCursor = Cursors.Wait; txt = _viewer.SelectedText(); }
            finally { Mouse.OverrideCursor = null; }
            if (string.IsNullOrEmpty(txt)) { SetStatus("고른 곳에 글자가 없습니다 (그림으로 된 쪽일 수 있습니다)", "StWarn"); return; }
            // Setting the clipboard throws while another program holds it. Up to five tries are
            // made 80 ms apart, blocking the window for at most about 400 ms.
            for (int i = 0; i < 5; i++)   // 다른 프로그램이 클립보드를 잡고 있으면 잠시 뒤에 다시 합니다
            {
                try { Clipboard.SetText(txt); SetStatus("복사했습니다 · " + txt.Length.ToString("N0") + "자", "StOk"); return; }
                catch { Thread.Sleep(80); }
            }
            SetStatus("복사하지 못했습니다 · 잠시 뒤 다시 해 주세요", "StErr");
        }

        // ---------------------------------------------------------------
        // 모양 고치기
        // ---------------------------------------------------------------

        private void UpdateToolbar()
        {
            // Page, zoom, rotate, layout and print controls follow whether a document is open. The
            // editor button stays on in every state.
            bool has = _viewer.HasDocument;
            foreach (var el in new UIElement[] { BtnPrev, BtnNext, PageBox, BtnZoomOut, BtnZoom, BtnZoomIn, BtnRotate, BtnView, BtnPrint })
                el.IsEnabled = has;
            UpdateMarksButton();
            BtnEdit.IsEnabled = true;                 // 부가 도구는 어느 상태에서도 열립니다 (빈 시트부터)
            bool canFind = has && _viewer.HasText;
            BtnSearch.IsEnabled = canFind;
            // Search needs a text layer, and OCR needs a PDF. The search panel is hidden when
            // search is not possible.
            BtnOcr.IsEnabled = has && _src is PdfDoc; // OCR은 PDF일 때만
            if (!canFind) SearchPanel.Visibility = Visibility.Collapsed;
            UpdateViewButton();
            PageTotal.Text = "/ " + (has ? _viewer.PageCount : 0);
            if (!has) { PageBox.Text = ""; ZoomText.Text = "100%"; }
            // OnViewerPage refreshes the page box, the step buttons, the title and the list
            // selection for the new state.
            OnViewerPage();
        }

        #region 바쁨 · 상태

        private void SetBusy(bool busy, string status)
        {
            // The wait cursor overrides the cursor for the whole application until busy is
            // cleared.
            _busy = busy;
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            // A null status leaves the status text as it is. Any other text is shown with the
            // warning colour.
            if (status != null) SetStatus(status, "StWarn");
        }

        private void SetStatus(string text, string colorKey)
        {
            StatusText.Text = text;
            // colorKey names a brush resource such as StOk, StWarn, StErr or StIdle.
            StatusDot.Fill = (Brush)FindResource(colorKey);
        }
        #endregion
    }
}
