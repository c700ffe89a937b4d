/*
 * Lets the user draw, erase, mark selected text and place text memos on the open PDF. Every change
 * is recorded as an InkAction in _inkUndo, so it can be undone in order and written out by
 * SaveMarks. A finished stroke is turned into page-relative points on the UI thread and then added
 * to the document on _inkQueue, which runs its tasks one after another. The live stroke stays on
 * the ink canvas until OnPageImageUpdated receives a page image new enough to contain it. Erasing,
 * undo and saving wait for that queue, and memo dragging and panning share the same preview mouse
 * events, each guarded by its own state fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Pidief
{
    public partial class MainWindow
    {
        // pidief — 펜으로 판서 · 주석하기 (MainWindow.xaml.cs의 MainWindow를 나눈 조각)
        //
        // 판서에서 가장 까다로운 것은 "만들기가 끝난 뒤에도 그 획을 쥐고 있다가, 알맞은 때에
        // 걷어" 내는 일입니다. 획을 바로 걷으면 쪽 그림이 따라오기 전이라 획이 잠깐 사라집니다.
        // 그래서 표시 상자가 쪽 그림보다 앞선 획을 잠시 쥐고 있다가,
        // 쪽 그림이 따라온 것이 보이면 걷어 냅니다.

        private void InitInk()
        {
            // Strokes, the eraser, wheel forwarding and panning all hook the canvas's preview
            // events, so they run before the canvas handles the mouse itself.
            Ink.StrokeCollected += OnStrokeCollected;
            Ink.PreviewMouseWheel += OnInkWheel;
            Ink.PreviewMouseLeftButtonDown += OnEraseDown;
            Ink.PreviewMouseMove += OnEraseMove;
            Ink.PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { if (_erasing) { _erasing = false; Ink.ReleaseMouseCapture(); e.Handled = true; } };
            // Page image updates decide when live strokes held in _pendingStrokes can come off the
            // canvas.
            _viewer.PageImageUpdated += OnPageImageUpdated;
            Ink.PreviewMouseDown += OnPanDown;
            Ink.PreviewMouseMove += OnPanMove;
            Ink.PreviewMouseUp += OnPanUp;
            Ink.LostMouseCapture += delegate { EndPan(); };
            // Panning is hooked on the scroll view too, so the middle button pans when ink mode is
            // off.
            ViewScroll.PreviewMouseDown += OnPanDown;   // 보기 쪽을 쥐고 끌어도 잡힙니다
            ViewScroll.PreviewMouseMove += OnPanMove;
            ViewScroll.PreviewMouseUp += OnPanUp;
            ViewScroll.LostMouseCapture += delegate { EndPan(); };
            ViewScroll.ScrollChanged += delegate { if (MemoBox.Visibility == Visibility.Visible) PlaceMemo(); };   // 화면이 움직이면 메모 상자가 따라갑니다
            // These work without ink mode. A press on a memo in the plain view picks it up to move
            // it.
            ViewScroll.PreviewMouseLeftButtonDown += OnViewMemoDown;   // 판서를 끈 채 메모를 누르기만 해도 메모가 움직입니다
            ViewScroll.PreviewMouseMove += OnMemoDragMove;
            ViewScroll.PreviewMouseLeftButtonUp += OnMemoDragUp;
            Ink.PreviewMouseMove += OnMemoDragMove;
            Ink.PreviewMouseLeftButtonUp += OnMemoDragUp;
            // Sets the canvas tool once at start, before the user chooses one.
            ApplyPen();
        }

        /// <summary>
        /// Called when a new source replaces the old one and after a save. It clears history, the
        /// saved snapshot, the session start and the live strokes still waiting for their page
        /// image.
        /// </summary>
        private void ResetMarks()
        {
            _inkUndo.Clear();
            _savedCount = 0; _savedTop = null;
            _sessionStart = -1;
            _pendingStrokes.Clear();
            Ink.Strokes.Clear();
            UpdateMarksButton();
        }


        // ---------------------------------------------------------------
        // 판서 · 주석 모드
        // ---------------------------------------------------------------

        private void UpdateMarksButton()
        {
            // Undo is enabled whenever the list has entries. Saving also needs unsaved changes, a
            // PDF and no running load or save.
            BtnSaveMarks.IsEnabled = MarksDirty && Pdf != null && !_busy;
            BtnPen.IsEnabled       = Pdf != null && !_busy;
            BtnInkUndo.IsEnabled   = _inkUndo.Count > 0;
        }

        private void OnPenToggle(object sender, RoutedEventArgs e)
        {
            if (_inking) EndInk(); else StartInk();
        }

        private void OnPenEnd(object sender, RoutedEventArgs e) { EndInk(); }

        private void StartInk()
        {
            // Besides the checks, search is closed and any text selection cleared so clicks go to
            // the pen.
            if (Pdf == null || _busy || _inking) return;
            CloseSearch();
            _viewer.ClearSelection();
            _inking = true;
            // Everything added from this index on belongs to this ink session.
            _sessionStart = _inkUndo.Count;
            Ink.Visibility = Visibility.Visible;
            PenPanel.Visibility = Visibility.Visible;
            ApplyPen();
            SetStatus("판서 중 · 휠로 쪽 이동 · 1~5 도구 · Ctrl+Z 되돌리기 · Esc 끝내기", "StWarn");
        }

        /// <summary>판서를 거둡니다 — 새로 그은 선은 판서로 남기거나, 그대로 지우거나, 계속 그립니다.</summary>
        private void EndInk()
        {
            // An open memo box is committed first, and the question is skipped when the session
            // added nothing that still exists. Choice 0 keeps the marks, 1 clears the session
            // first, and 2 returns with ink mode still on.
            if (!_inking) return;
            if (MemoBox.Visibility == Visibility.Visible) CommitMemo();   // 상자를 치우기 전에 담긴 글을 넣어 둡니다
            if (SessionNewMarks().Count > 0)
            {
                int c = MessageDialog.Choose(this, "판서를 어떻게 할까요?",
                    "PDF에 남기면 저장 버튼(Ctrl+S)으로 파일에 저장할 수 있습니다.\n'그은 선 지우기'는 이번에 새로 그은 선과 붙인 메모만 지웁니다. (지우개로 지운 것은 지운 그대로)",
                    "PDF에 남기기", "그은 선 지우기", "계속 그리기");
                if (c == 2) return;              // 계속 그리기
                if (c == 1) ClearSession();      // 지우고 끝내기
            }
            _inking = false; _erasing = false;
            _sessionStart = -1;
            if (_full) SetFullScreen(false);
            Ink.Visibility = Visibility.Collapsed;
            PenPanel.Visibility = Visibility.Collapsed;
            UpdateMarksButton();
            SetStatus(MarksDirty ? "판서를 마쳤습니다 · 저장하려면 저장 버튼(Ctrl+S)" : "판서를 마쳤습니다",
                      MarksDirty ? "StWarn" : "StIdle");
            ViewScroll.Focus();
        }

        /// <summary>이번 판서에서 새로 그은 선, 그리고 거기 붙인 글.</summary>
        private List<InkAction> SessionNewMarks()
        {
            // First collects the ids the session removed, then returns the session's additions
            // whose id is not among them. For example, adding A, adding B, then erasing A returns
            // only B.
            var r = new List<InkAction>();
            if (_sessionStart < 0) return r;
            var erased = new HashSet<string>();
            for (int i = _sessionStart; i < _inkUndo.Count; i++)
                if (!_inkUndo[i].Added) erased.Add(_inkUndo[i].Mark.Id);
            for (int i = _sessionStart; i < _inkUndo.Count; i++)
            {
                var a = _inkUndo[i];
                if (!a.Added || erased.Contains(a.Mark.Id)) continue;
                r.Add(a);
            }
            return r;
        }

        /// <summary>이번 판서에서 새로 그은 표시를 모두 지웁니다 — 판서를 시작했던 때의 종이로 되돌립니다.</summary>
        private void ClearSession()
        {
            // The set gathers the id of every mark this session added. New marks are undone newest
            // first, and an edited memo gets its earlier version back. Then every session entry
            // with one of those ids is dropped, including erasures of such marks. Erasures of
            // marks that existed before the session stay, so undo can still restore them.
            var doc = Pdf;
            if (_sessionStart < 0 || doc == null) return;
            var erased = new HashSet<string>();
            for (int i = _sessionStart; i < _inkUndo.Count; i++)
                if (_inkUndo[i].Added) erased.Add(_inkUndo[i].Mark.Id);
            var pages = new HashSet<int>();
            var removed = SessionNewMarks();
            for (int i = removed.Count - 1; i >= 0; i--)                  // 뒤에서부터 되돌립니다
            {
                var a = removed[i];
                if (Marks.Remove(doc, a.Mark.Page, a.Mark.Id)) pages.Add(a.Mark.Page);
                if (a.Replaced != null && Marks.Add(doc, a.Replaced)) pages.Add(a.Replaced.Page);   // 글을 고친 것은 고치기 전 모습으로
            }
            for (int i = _inkUndo.Count - 1; i >= _sessionStart; i--)
                if (erased.Contains(_inkUndo[i].Mark.Id)) _inkUndo.RemoveAt(i);
            // Each touched page is refreshed once, however many marks it lost.
            foreach (int p in pages) { _viewer.RefreshPage(p); RefreshThumb(p); }
            UpdateMarksButton();
        }

        private void OnInkClear(object sender, RoutedEventArgs e)
        {
            // Returns without asking when the session has no new marks left.
            if (SessionNewMarks().Count == 0) return;
            if (!MessageDialog.Ask(this, "이번에 그은 선을 모두 지울까요?",
                    "판서를 시작한 뒤에 새로 그은 선을 모두 지웁니다.\n(지우개로 지운 것은 지운 그대로입니다)", "모두 지우기", "그대로 두기")) return;
            ClearSession();
        }

        private void OnPenTool(object sender, RoutedEventArgs e)
        {
            var r = sender as RadioButton;
            // Ink can still be unset when a button raises this before the canvas field exists, so
            // the call is ignored then.
            if (r == null || Ink == null) return;
            _penTool = r.Tag as string ?? "#111111";
            ApplyPen();
        }

        private void OnPenSize(object sender, RoutedEventArgs e)
        {
            var r = sender as RadioButton;
            if (r == null || Ink == null) return;
            // A tag that does not parse falls back to the middle size.
            int n; _penSize = int.TryParse(r.Tag as string, out n) ? n : 1;
            ApplyPen();
        }

        private void ApplyPen()
        {
            if (Ink == null) return;
            // Eraser and memo switch off the canvas's own editing, so presses reach OnEraseDown
            // instead of starting a stroke.
            if (_penTool == "eraser" || _penTool == "memo")
            {
                Ink.EditingMode = InkCanvasEditingMode.None;
                Ink.Cursor = _penTool == "memo" ? Cursors.IBeam : Cursors.Cross;
                return;
            }
            Ink.EditingMode = InkCanvasEditingMode.Ink;
            Ink.Cursor = Cursors.Pen;
            bool marker = _penTool == "marker";
            double w = marker ? MarkerWidths[_penSize] : PenWidths[_penSize];
            Color c = marker ? MarkerColor : (Color)ColorConverter.ConvertFromString(_penTool);
            // The live highlighter stroke gets the marker colour without its alpha and
            // IsHighlighter set. Pressure is ignored so the line matches the fixed width stored in
            // the mark.
            Ink.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = marker ? Color.FromRgb(c.R, c.G, c.B) : c,     // 형광펜은 밝기만 셉니다 (속 비침은 그릴 때 입힙니다)
                Width = w, Height = w,
                IsHighlighter = marker,
                FitToCurve = true,    // 손떨림을 매끈하게
                IgnorePressure = true,   // 압력이 있는 펜도 굵기가 한 가지로
                StylusTip = StylusTip.Ellipse
            };
        }

        /// <summary>
        /// Keys 1 to 6 map to the six tool buttons in this order. Any other number is ignored.
        /// </summary>
        private void SelectTool(int n)   // 1~5 펜 · 6 메모
        {
            var order = new RadioButton[] { PenBlack, PenRed, PenBlue, PenMarker, PenEraser, PenMemo };
            if (n >= 1 && n <= order.Length) order[n - 1].IsChecked = true;
        }

        /// <summary>손으로 그은 선 하나를 PDF 표시로 붙입니다 — 백그라운드에서 점을 정리해 붙이고, 저장 때 파일에 씁니다.</summary>
        private void OnStrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            var doc = Pdf;                     // PDF일 때만
            var stroke = e.Stroke;
            // A stroke made while the source is not a PDF, or with no points, is taken off the
            // canvas at once.
            if (doc == null || stroke.StylusPoints.Count == 0) { Ink.Strokes.Remove(stroke); return; }

            Point first = (Point)stroke.StylusPoints[0];
            Point inner;
            // The page under the first point receives the whole stroke. Later points are mapped
            // onto that same page with ViewToPageOn, even if they run past its edge.
            int page = _viewer.ViewToPage(first, out inner);             // 첫 점이 보이는 쪽 — 긋는 동안은 스크롤하지 않습니다
            if (page < 0) { Ink.Strokes.Remove(stroke); return; }

            double dip = _viewer.PageDipWidth(page);
            var pts = new List<Point>();
            // The NaN X makes sure the first point is always kept.
            Point last = new Point(double.NaN, 0);
            foreach (StylusPoint sp in stroke.StylusPoints)
            {
                Point q = new Point(sp.X, sp.Y);
                // A point closer than 0.6 DIP on both axes to the last kept point is skipped.
                // After (10, 10), the point (10.4, 10.5) is dropped and (10.7, 10) is kept.
                if (!double.IsNaN(last.X) && Math.Abs(q.X - last.X) < 0.6 && Math.Abs(q.Y - last.Y) < 0.6) continue;
                last = q;
                Point tp; _viewer.ViewToPageOn(page, q, out tp);
                pts.Add(tp);
            }
            // A mark needs two points, so a lone tap gets a second point a hair to the right and
            // shows as a dot.
            if (pts.Count == 1) pts.Add(new Point(pts[0].X + 0.0005, pts[0].Y));   // 점 하나 — 종이 위에서는 원 하나로 보이게
            bool marker = _penTool == "marker";
            double dipW = marker ? MarkerWidths[_penSize] : PenWidths[_penSize];
            Color color = marker ? MarkerColor : (Color)ColorConverter.ConvertFromString(_penTool);
            // Tool, width and colour are read now on the UI thread. Changing the pen while the
            // queue is busy does not alter this stroke.
            double widthNorm = dipW / dip;
            // The live stroke is registered at once with an unreachable version, so no page update
            // can remove it before its mark exists.
            var pending = new KeyValuePair<Stroke, int[]>(stroke, new[] { page, int.MaxValue });
            _pendingStrokes.Add(pending);
            // 만들기는 한 줄로 — 동시에 돌리면 PDFium에 한꺼번에 들어갑니다
            _inkQueue = _inkQueue.ContinueWith(delegate
            {
                // Runs on the thread pool after every earlier stroke's task. Only the document
                // work happens here. Undo and refresh are sent back to the UI thread.
                var mark = Marks.InkFromNorm(doc, page, pts, widthNorm, color);
                bool ok = mark != null && Marks.Add(doc, mark);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                // If another file was opened meanwhile, the result is dropped, since ResetMarks
                // already cleared the live strokes.
                if (doc != Pdf) return;                                 // 그새 다른 파일로 바뀌었습니다
                // On failure the live stroke is taken off the canvas, so nothing is shown that is
                // not in the document.
                if (!ok) { Ink.Strokes.Remove(stroke); _pendingStrokes.Remove(pending); SetStatus("판서를 넣지 못했습니다", "StErr"); return; }
                PushMark(new InkAction { Added = true, Mark = mark });
                _viewer.RefreshPage(page);
                // The version is read after RefreshPage and used as the threshold. The live stroke
                // stays until an image at least that new arrives.
                pending.Value[1] = _viewer.PageVersion(page);          // 이 그림이 오면 그으며 쓰던 표시 상자를 거둡니다
                RefreshThumb(page);
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>쪽 그림이 그새 바뀌었습니다 — 맞는 표시 상자를 거두고 쪽 그림에게 맡깁니다.</summary>
        private void OnPageImageUpdated(int page, int ver)
        {
            // Walks backwards because entries are removed while looping. With a threshold of 7, an
            // update with version 6 keeps the stroke and version 7 removes it.
            for (int i = _pendingStrokes.Count - 1; i >= 0; i--)
            {
                var p = _pendingStrokes[i];
                if (p.Value[0] == page && ver >= p.Value[1]) { Ink.Strokes.Remove(p.Key); _pendingStrokes.RemoveAt(i); }
            }
        }

        private void RefreshThumb(int page)      // 표시가 바뀐 쪽의 차례 그림을 새로 만듭니다
        {
            // NextThumb draws any visible page whose ThumbRot differs from the viewer's rotation.
            // Setting it to -1 queues this page, and Kick starts the work.
            if (page >= 0 && page < _pages.Count) _pages[page].ThumbRot = -1;
            _viewer.Kick();
        }

        // ---------------------------------------------------------------
        // 메모 — 쪽의 한 점에 붙은 글
        // ---------------------------------------------------------------

        private MarkData _memoOld;       // 고치던 메모 (null이면 새 메모)
        /// <summary>
        /// The memo's anchor in normalized page coordinates. PlaceMemo turns it back into view
        /// coordinates whenever the view scrolls.
        /// </summary>
        private Point _memoNorm;
        /// <summary>
        /// Non-null only between a press on a memo and the release. The drag move and release
        /// handlers act only then.
        /// </summary>
        private MarkData _dragMemo;      // 끄는 중인 메모
        private Point _dragStart;
        /// <summary>
        /// The memo's top-left corner in view coordinates at the press. The ghost and the final
        /// spot are this corner plus the mouse offset.
        /// </summary>
        private Point _dragTopLeft;      // 메모의 처음 자리 (보기 좌표)
        private bool _dragMoved;
        /// <summary>
        /// Only mouse events from this element move or drop the memo, because it holds the mouse
        /// capture.
        /// </summary>
        private UIElement _dragHost;     // 끌기를 잡은 그림

        /// <summary>누른 자리의 메모를 고치거나, 없으면 새 메모를 적는 상자를 엽니다.</summary>
        private void OpenMemo(Point inView)
        {
            // A memo under the point is opened for editing with its anchor at its own corner.
            // Otherwise the clicked point becomes the anchor of a new memo.
            var doc = Pdf;
            if (doc == null) return;
            Point inner;
            int page = _viewer.ViewToPage(inView, out inner);
            if (page < 0) return;
            var m = Marks.MemoAtPoint(doc, page, inner.X, inner.Y);
            _memoPage = page;
            _memoOld = m;
            _memoNorm = m != null ? Marks.PageToNorm(doc, page, m.ML, m.MT) : inner;
            MemoText.Text = m != null ? m.Text : "";
            // scale is drawn DIPs per page unit. A page 612 units wide drawn at 918 DIP gives 1.5,
            // a font of 16.5 and a maximum width of 356.
            double scale = _viewer.PageDipWidth(page) / Math.Max(1, doc.PageSize(page).Width);   // 종이의 글자 크기에 맞춥니다
            MemoText.FontSize = Math.Max(9, 11 * scale);
            MemoText.Padding = new Thickness(Math.Max(2, 4 * scale), Math.Max(2, 3 * scale), 4, 2);
            MemoText.MaxWidth = 232 * scale + 8;
            PlaceMemo();
            MemoBox.Visibility = Visibility.Visible;
            // Focus is set at Input priority, after the newly shown box has been laid out. The
            // caret goes to the end of any existing text.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                MemoText.Focus();
                MemoText.CaretIndex = MemoText.Text.Length;
            }), DispatcherPriority.Input);
        }

        private void PlaceMemo()
        {
            // Returns when no memo is being edited, which CloseMemo marks with -1.
            if (_memoPage < 0) return;
            Point at = _viewer.NormToView(_memoPage, _memoNorm);
            Canvas.SetLeft(MemoBox, at.X);
            Canvas.SetTop(MemoBox, at.Y);
        }

        private void OnMemoKey(object sender, KeyEventArgs e)
        {
            // Escape throws the typed text away. Ctrl+Enter commits it. A plain Enter is left to
            // the text box.
            if (e.Key == Key.Escape) { CloseMemo(); e.Handled = true; return; }
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { CommitMemo(); e.Handled = true; }
        }

        private void CloseMemo()
        {
            // Hides the box without saving anything, then gives focus back to whichever surface
            // takes input now.
            MemoBox.Visibility = Visibility.Collapsed;
            _memoPage = -1;
            _memoOld = null;
            if (_inking) Ink.Focus(); else ViewScroll.Focus();
        }

        /// <summary>적은 글을 메모로 붙입니다 — 비우면 메모를 지웁니다.</summary>
        private void CommitMemo()
        {
            // Page, old memo, text and anchor are read before CloseMemo clears the fields. Line
            // breaks are normalized and trailing space trimmed, so unchanged text compares equal.
            var doc = Pdf;
            int page = _memoPage;
            var old = _memoOld;
            string text = (MemoText.Text ?? "").Replace("\r\n", "\n").TrimEnd();
            Point norm = _memoNorm;
            CloseMemo();
            if (doc == null || page < 0) return;
            if (old != null && text == old.Text) return;
            // Cleared text deletes an existing memo and records a removal. A new memo left empty
            // adds nothing.
            if (text.Length == 0)
            {
                if (old == null) return;
                if (Marks.Remove(doc, page, old.Id)) PushMark(new InkAction { Added = false, Mark = old });
            }
            else
            {
                // An edited memo keeps its corner in page units. A new one is placed from the
                // normalized anchor.
                var next = old != null ? Marks.MemoAt(page, old.ML, old.MT, text, null) : Marks.MemoFromNorm(doc, page, norm.X, norm.Y, text);
                if (next == null) return;
                // The old memo is removed before the new one is added. If the add fails, the old
                // one goes back and nothing is recorded.
                if (old != null) Marks.Remove(doc, page, old.Id);
                if (!Marks.Add(doc, next))
                {
                    if (old != null) Marks.Add(doc, old);   // 못 붙였으면 고치기 전 메모를 되돌립니다
                    SetStatus("메모를 붙이지 못했습니다", "StErr");
                    return;
                }
                // One undo entry carries both memos, so a single undo restores the text before the
                // edit.
                PushMark(new InkAction { Added = true, Mark = next, Replaced = old });
            }
            _viewer.RefreshPage(page);
            RefreshThumb(page);
        }

        private void OnViewMemoDown(object sender, MouseButtonEventArgs e)
        {
            // In ink mode the canvas handles presses through OnEraseDown, so this only serves the
            // plain view.
            if (Pdf == null || _inking) return;
            // Clicks inside the memo box are left to the box. A click elsewhere while it is open
            // commits it and is swallowed. Double clicks pass through.
            if (MemoBox.IsMouseOver) return;
            if (MemoBox.Visibility == Visibility.Visible) { CommitMemo(); e.Handled = true; return; }
            if (e.ClickCount > 1) return;
            if (TryStartMemoDrag(ViewScroll, e.GetPosition(ViewScroll))) e.Handled = true;
        }

        /// <summary>누른 자리에 상자가 있으면 그 메모를 집고, 아니면 보기를 끌기로 넘깁니다 — true이면 집었습니다</summary>
        private bool TryStartMemoDrag(UIElement host, Point inView)
        {
            // Returns false when no memo is under the point, so the caller can pan or open a new
            // memo. Otherwise it records the drag state and sizes the ghost from the memo's box in
            // page units, at least 8 DIP each way.
            var doc = Pdf;
            if (doc == null) return false;
            Point inner;
            int page = _viewer.ViewToPage(inView, out inner);
            if (page < 0) return false;
            var m = Marks.MemoAtPoint(doc, page, inner.X, inner.Y);
            if (m == null) return false;                          // 상자가 아닌 곳은 넘깁니다 (쥐고 끌기)
            _dragMemo = m; _dragPage = page; _dragStart = inView; _dragMoved = false; _dragHost = host;
            _dragTopLeft = _viewer.NormToView(page, Marks.PageToNorm(doc, page, m.ML, m.MT));
            double scale = _viewer.PageDipWidth(page) / Math.Max(1, doc.PageSize(page).Width);
            MemoGhost.Width = Math.Max(8, (m.MR - m.ML) * scale);
            MemoGhost.Height = Math.Max(8, (m.MT - m.MB) * scale);
            // Capturing keeps move and release events on the host even when the mouse leaves it.
            host.CaptureMouse();
            return true;
        }

        private void OnMemoDragMove(object sender, MouseEventArgs e)
        {
            if (_dragMemo == null || sender != _dragHost) return;
            Point now = e.GetPosition((IInputElement)sender);
            // A memo only starts to move after the mouse travels 4 DIP on either axis. Below that,
            // the press still counts as a click.
            if (!_dragMoved && Math.Abs(now.X - _dragStart.X) < 4 && Math.Abs(now.Y - _dragStart.Y) < 4) return;
            _dragMoved = true;
            Canvas.SetLeft(MemoGhost, _dragTopLeft.X + now.X - _dragStart.X);
            Canvas.SetTop(MemoGhost, _dragTopLeft.Y + now.Y - _dragStart.Y);
            MemoGhost.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void OnMemoDragUp(object sender, MouseButtonEventArgs e)
        {
            // Drag state is cleared and the capture released before anything else, so a failure
            // below leaves no drag stuck.
            if (_dragMemo == null || sender != _dragHost) return;
            var old = _dragMemo;
            int page = _dragPage;
            Point now = e.GetPosition((IInputElement)sender);
            bool moved = _dragMoved;
            _dragMemo = null; _dragHost = null;
            MemoGhost.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            ((UIElement)sender).ReleaseMouseCapture();
            e.Handled = true;
            // A release where the press began opens the memo for editing instead.
            if (!moved) { OpenMemo(_dragStart); return; }         // 제자리에서 놓으면 그냥 고치기입니다
            var doc = Pdf; if (doc == null) return;
            // The new corner is the start corner plus the mouse offset, mapped onto the same page.
            Point p; _viewer.ViewToPageOn(page, new Point(_dragTopLeft.X + now.X - _dragStart.X, _dragTopLeft.Y + now.Y - _dragStart.Y), out p);
            var next = Marks.MemoFromNorm(doc, page, p.X, p.Y, old.Text);
            if (next == null) return;
            if (!Marks.Remove(doc, page, old.Id)) return;
            // If the memo cannot be added at the new spot, the old one is put back and no undo
            // entry is made.
            if (!Marks.Add(doc, next)) { Marks.Add(doc, old); return; }   // 못 놓았으면 처음 자리에 되돌립니다
            PushMark(new InkAction { Added = true, Mark = next, Replaced = old });   // 되돌리기 한 번이면 돌아갑니다
            _viewer.RefreshPage(page);
            RefreshThumb(page);
            SetStatus("메모를 옮겼습니다", "StWarn");
        }

        private void DeleteMemo(MarkData m)
        {
            var doc = Pdf;
            if (doc == null || m == null) return;
            // When the memo cannot be removed, nothing is recorded and the status stays as it was.
            if (!Marks.Remove(doc, m.Page, m.Id)) return;
            PushMark(new InkAction { Added = false, Mark = m });
            _viewer.RefreshPage(m.Page);
            RefreshThumb(m.Page);
            SetStatus("메모를 지웠습니다 · 되돌리려면 Ctrl+Z", "StWarn");
        }

        private MarkData MemoUnder(Point inView)
        {
            var doc = Pdf;
            if (doc == null) return null;
            Point inner;
            int page = _viewer.ViewToPage(inView, out inner);
            // Returns null when the point is on no page or no memo.
            return page < 0 ? null : Marks.MemoAtPoint(doc, page, inner.X, inner.Y);
        }

        private void ShowMemoMenu(Point inView, UIElement target)
        {
            var m = MemoUnder(inView);
            if (m == null) return;
            // The menu is built fresh for each right click and does nothing when no memo is under
            // the point.
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14, PlacementTarget = target };
            var edit = new MenuItem { Header = "메모 고치기" };
            edit.Click += delegate { OpenMemo(inView); };
            var del = new MenuItem { Header = "메모 지우기" };
            del.Click += delegate { DeleteMemo(m); };
            menu.Items.Add(edit); menu.Items.Add(del);
            menu.IsOpen = true;
        }

        /// <summary>판서 도구 "메모" — 누른 자리에 붙이거나(이미 있으면 고칩니다).</summary>
        private void MemoHere(Point inView)
        {
            if (Pdf == null) return;
            // In ink mode the memo tool is checked as well, so the next presses on the canvas also
            // create or move memos.
            if (_inking) PenMemo.IsChecked = true;     // 판서판 도구칸에 "메모"가 들어 있습니다
            OpenMemo(inView);
        }

        #region 빈손 쥐고 끌기

        private void OnPanDown(object sender, MouseButtonEventArgs e)
        {
            // The middle button pans anywhere. The right button pans only on the ink canvas, where
            // it has no other use.
            if (_panning || !_viewer.HasDocument) return;
            bool onInk = sender == Ink;
            if (e.ChangedButton != MouseButton.Middle && !(onInk && e.ChangedButton == MouseButton.Right)) return;
            _panning = true; _panButton = e.ChangedButton;
            _panHost = (UIElement)sender;
            // The start is taken in window coordinates, so scrolling the view does not shift the
            // reference point.
            _panStart = e.GetPosition(this);
            _panH = ViewScroll.HorizontalOffset; _panV = ViewScroll.VerticalOffset;
            _panMoved = false;
            _panHost.CaptureMouse();
            Mouse.OverrideCursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void OnPanMove(object sender, MouseEventArgs e)
        {
            if (!_panning || sender != _panHost) return;
            Point now = e.GetPosition(this);
            if (Math.Abs(now.X - _panStart.X) > 3 || Math.Abs(now.Y - _panStart.Y) > 3) _panMoved = true;
            // Scrolling goes against the drag. Dragging 50 DIP to the right lowers the horizontal
            // offset by 50.
            ViewScroll.ScrollToHorizontalOffset(_panH - (now.X - _panStart.X));
            ViewScroll.ScrollToVerticalOffset(_panV - (now.Y - _panStart.Y));
            e.Handled = true;
        }

        private void OnPanUp(object sender, MouseButtonEventArgs e)
        {
            // Only the button that began the pan ends it.
            if (!_panning || e.ChangedButton != _panButton) return;
            e.Handled = true;
            var host = _panHost;
            bool moved = _panMoved;
            // EndPan runs before the capture is released, and the LostMouseCapture call that
            // follows finds the pan already over.
            EndPan();
            if (host != null) host.ReleaseMouseCapture();
            // A right click that did not pan opens the memo menu for that point.
            if (!moved && host == Ink && e.ChangedButton == MouseButton.Right)
                ShowMemoMenu(e.GetPosition(Ink), Ink);   // 판서를 한 번 오른쪽 누르면 그 점의 메모 메뉴입니다
        }

        private void EndPan()
        {
            // Safe to call repeatedly, because it does nothing once the pan is over.
            if (!_panning) return;
            _panning = false; _panHost = null;
            Mouse.OverrideCursor = null;
        }

        #endregion

        private void OnEraseDown(object sender, MouseButtonEventArgs e)
        {
            // An open memo box is committed by any press on the canvas, and that press does
            // nothing else.
            if (MemoBox.Visibility == Visibility.Visible) { CommitMemo(); e.Handled = true; return; }
            if (_penTool == "memo")
            {
                Point pm = e.GetPosition(Ink);
                if (!TryStartMemoDrag(Ink, pm)) OpenMemo(pm);   // 메모를 잡으면 옮깁니다 — 아니면 새 메모입니다
                e.Handled = true; return;
            }
            if (_penTool != "eraser") return;
            // The canvas captures the mouse so erasing continues while the button is held, even
            // outside it.
            _erasing = true; Ink.CaptureMouse();
            EraseAt(e.GetPosition(Ink)); e.Handled = true;
        }

        private void OnEraseMove(object sender, MouseEventArgs e)
        {
            if (!_erasing || e.LeftButton != MouseButtonState.Pressed) return;
            EraseAt(e.GetPosition(Ink));
        }

        private void EraseAt(Point inView)
        {
            var doc = Pdf; if (doc == null) return;
            // A stroke still being added lands after this erase, so the erase waits for it and
            // the undo steps keep their order.
            if (!_inkQueue.IsCompleted) { _inkQueue.ContinueWith(delegate { Dispatcher.BeginInvoke(new Action(delegate { EraseAt(inView); })); }, TaskScheduler.Default); return; }
            Point inner;
            int page = _viewer.ViewToPage(inView, out inner);
            if (page < 0) return;
            // The eraser's radius is the fixed DIP size turned into a fraction of the page's drawn
            // width.
            var removed = Marks.EraseAt(doc, page, inner.X, inner.Y, EraserDip / _viewer.PageDipWidth(page));
            if (removed == null) return;                              // 지울 것이 없었으면 손대지 않습니다
            PushMark(new InkAction { Added = false, Mark = removed });
            _viewer.RefreshPage(page);
            RefreshThumb(page);
        }

        private void PushMark(InkAction a)
        {
            // Every change goes onto the undo list through this method, which also refreshes the
            // save and undo buttons.
            _inkUndo.Add(a);
            UpdateMarksButton();
        }

        private void OnInkUndo(object sender, RoutedEventArgs e) { UndoMark(); }

        private void UndoMark()
        {
            var doc = Pdf;
            if (doc == null || _inkUndo.Count == 0) return;
            // 아직 붙는 중인 획이 있으면 그 뒤에 되돌립니다 — 먼저 되돌리면 그 앞의 표시가 지워집니다
            if (!_inkQueue.IsCompleted) { _inkQueue.ContinueWith(delegate { Dispatcher.BeginInvoke(new Action(UndoMark)); }, TaskScheduler.Default); return; }
            // The last entry is popped before the document changes.
            var a = _inkUndo[_inkUndo.Count - 1];
            _inkUndo.RemoveAt(_inkUndo.Count - 1);
            // Keeps the session start no further than the end of the list, so actions added later
            // in the same session still count as new.
            if (_sessionStart > _inkUndo.Count) _sessionStart = _inkUndo.Count;
            if (a.Added) { Marks.Remove(doc, a.Mark.Page, a.Mark.Id); if (a.Replaced != null) Marks.Add(doc, a.Replaced); }   // 고치기의 되돌림은 고치기 전 글입니다
            else Marks.Add(doc, a.Mark);
            _viewer.RefreshPage(a.Mark.Page);
            RefreshThumb(a.Mark.Page);
            UpdateMarksButton();
            SetStatus("되돌렸습니다", "StIdle");
        }

        /// <summary>고른 글에 표시 — 글줄 조각마다 그림을 하나씩 붙입니다.</summary>
        private void MarkSelection(int subtype)      // 9 형광 · 10 밑줄 · 12 취소선
        {
            // seg[0] is the page of each selection range. Every range that yields rectangles and
            // is accepted becomes its own mark and undo entry.
            var doc = Pdf;
            if (doc == null || !_viewer.HasSelection) return;
            // Underline and highlight have their own colours, and any other subtype gets the third
            // one.
            Color c = subtype == Pdfium.FPDF_ANNOT_UNDERLINE ? Color.FromArgb(0xFF, 0x1E, 0x63, 0xE6)
                    : subtype == Pdfium.FPDF_ANNOT_HIGHLIGHT ? Color.FromArgb(0xFF, 0xFF, 0xE1, 0x4D)   // 노랑
                    :                 Color.FromArgb(0xFF, 0xD9, 0x2D, 0x20);
            int n = 0;
            foreach (var seg in _viewer.SelectionRanges())
            {
                var quad = doc.RangePageRects(seg[0], seg[1], seg[2]);
                if (quad.Count == 0) continue;
                var m = Marks.TextMark(seg[0], subtype, quad, c);
                if (!Marks.Add(doc, m)) continue;
                PushMark(new InkAction { Added = true, Mark = m });
                _viewer.RefreshPage(seg[0]);
                RefreshThumb(seg[0]);
                n++;
            }
            _viewer.ClearSelection();
            string what = subtype == Pdfium.FPDF_ANNOT_UNDERLINE ? "밑줄을 그었습니다" : subtype == Pdfium.FPDF_ANNOT_HIGHLIGHT ? "형광펜을 칠했습니다" : "취소선을 그었습니다";
            // The count reports success when at least one range was marked.
            SetStatus(n > 0 ? what + " · 저장하려면 Ctrl+S" : "표시하지 못했습니다", n > 0 ? "StWarn" : "StErr");
        }

        private async void OnSaveMarks(object sender, RoutedEventArgs e) { await SaveMarks(); }

        /// <summary>판서한 표시를 파일에 씁니다. true — 저장했습니다 (닫기가 이것을 보고 창을 닫을지 정합니다).</summary>
        private async Task<bool> SaveMarks()
        {
            // Ink mode ends without asking, since the marks are being saved anyway. Choice 0
            // overwrites the open file, 1 saves under a new name and then opens that file, and 2
            // cancels.
            var doc = Pdf;                            // PDF일 때만 — 저장 버튼은 Pdf != null 일 때만 켜집니다
            if (doc == null || _busy) return false;
            if (_inking) { _inking = false; Ink.Visibility = Visibility.Collapsed; PenPanel.Visibility = Visibility.Collapsed; if (_full) SetFullScreen(false); }
            int c = MessageDialog.Choose(this, "판서 · 주석을 저장할까요?",
                "원본에 저장: 지금 연 PDF 파일을 덮어씁니다. 되돌릴 수 없습니다.\n새 PDF로 저장: 원본은 그대로 두고 다른 이름으로 저장한 뒤 그 파일을 엽니다.",
                "원본에 저장", "새 PDF로 저장", "취소");
            if (c == 2) return false;
            string path = _path;
            int page = _viewer.CurrentPage;
            string dest = path;
            if (c == 1)
            {
                var dlg = new SaveFileDialog
                {
                    Title = "새 PDF로 저장", Filter = "PDF 파일 (*.pdf)|*.pdf",
                    FileName = Path.GetFileNameWithoutExtension(path) + "_판서.pdf",
                    InitialDirectory = Path.GetDirectoryName(path), OverwritePrompt = true, AddExtension = true, DefaultExt = ".pdf"
                };
                if (dlg.ShowDialog(this) != true) return false;
                dest = Path.GetFullPath(dlg.FileName);
            }
            bool toOriginal = string.Equals(dest, path, StringComparison.OrdinalIgnoreCase);
            // The temp file sits beside the destination, with its name starting with a dot and
            // ending in .pidief-tmp. Copy and move then stay in one folder.
            string temp = Path.Combine(Path.GetDirectoryName(dest), "." + Path.GetFileName(dest) + ".pidief-tmp");
            SetBusy(true, "저장하는 중...");
            string opened = dest;
            try
            {
                // Strokes still queued go into the document (and onto undo) before it is copied.
                await _inkQueue.ContinueWith(delegate { }, TaskScheduler.Default);
                await Task.Run(delegate { doc.SaveCopy(temp); });
                if (toOriginal)
                {
                    _viewer.Close();
                    // The viewer is closed and the document disposed first, because their file
                    // handle would block the overwrite.
                    doc.Dispose();                    // 파일 손잡이를 놓아야 덮어쓸 수 있습니다
                    try
                    {
                        File.Copy(temp, dest, true);
                        File.Delete(temp);
                    }
                    catch (Exception ex)
                    {
                        // 다른 프로그램이 잡고 있을 때 — 판서를 새 파일로 남기고 알립니다
                        string alt = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + "_판서.pdf");
                        // When the fallback name is taken, a number is added from 2 up. For
                        // example, "a_판서.pdf" existing leads to "a_판서 (2).pdf".
                        for (int n = 2; File.Exists(alt); n++) alt = Path.Combine(Path.GetDirectoryName(dest), Path.GetFileNameWithoutExtension(dest) + "_판서 (" + n + ").pdf");
                        File.Move(temp, alt);
                        opened = alt;
                        SetBusy(false, null);
                        MessageDialog.Show(this, "원본에 저장하지 못했습니다",
                            "원인: " + ex.Message + "\n\n다른 프로그램이 원본을 쓰고 있거나 읽기 전용일 수 있습니다.\n판서는 아래 파일로 저장했습니다.\n" + Path.GetFileName(alt));
                    }
                }
                else
                {
                    // The dialog has already confirmed the overwrite, so an existing destination
                    // is deleted before the temp file is moved in.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(temp, dest);
                }
            }
            catch (Exception ex)
            {
                // The temp file is removed if it exists. If the original had already been closed
                // for overwriting, it is opened again at the same page.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                SetBusy(false, null);
                SetStatus("저장하지 못했습니다", "StErr");
                MessageDialog.Show(this, "저장하지 못했습니다", "원인: " + ex.Message);
                if (toOriginal && doc.Handle == IntPtr.Zero) await ReopenAt(path, page);   // 원본 손잡이를 놓았으면 되돌립니다
                return false;
            }
            SetBusy(false, null);
            // The undo list is cleared because its marks are now in the file that is reopened
            // next.
            ResetMarks();
            await ReopenAt(opened, page);             // 반영된 파일을 다시 엽니다 (쪽은 최대한 같은 자리로)
            SetStatus("저장했습니다 · " + Path.GetFileName(opened), "StOk");
            return true;
        }

        // ---------------------------------------------------------------
        // 저장하지 않은 판서 · 주석 확인
        // ---------------------------------------------------------------

        private bool _skipMarksPrompt;

        private async Task ReopenAt(string path, int page)
        {
            // The flag stops ConfirmMarks from asking during this internal open. The finally
            // clears it even if opening throws.
            _skipMarksPrompt = true;
            try { await OpenFileAsync(path); } finally { _skipMarksPrompt = false; }
            // The old page index is clamped to the new page count.
            if (_viewer.HasDocument) _viewer.GoToPage(Math.Min(page, _viewer.PageCount - 1));
        }

        private async Task<bool> ConfirmMarks(string action)
        {
            // Returns true when the caller may go on. Choice 0 depends on whether the save
            // succeeded.
            if (_skipMarksPrompt || !MarksDirty || Pdf == null) return true;
            int c = MessageDialog.Choose(this, "판서 · 주석을 저장할까요?",
                "저장하지 않은 판서 · 주석이 있습니다.\n저장하지 않고 " + action + " 사라집니다.", "저장하기", "저장 안 함", "취소");
            if (c == 2) return false;
            // "Don't save" keeps the undo history: ShowSource resets it once another document
            // really replaces this one, so a failed or cancelled open leaves the marks tracked.
            if (c == 1) return true;
            return await SaveMarks();
        }

        // ---------------------------------------------------------------
        // 전체 화면
        // ---------------------------------------------------------------

        private void OnInkWheel(object sender, MouseWheelEventArgs e)
        {
            // 판서하는 동안에도 휠로 쪽을 넘깁니다 — 휠을 보기에 넘겨 줍니다.
            e.Handled = true;
            // The wheel is raised again on the scroll view, first as the preview event and then as
            // the bubbling one. The view's own wheel handling then turns pages while the canvas
            // covers it.
            var preview = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.PreviewMouseWheelEvent, Source = ViewScroll };
            ViewScroll.RaiseEvent(preview);
            if (preview.Handled) return;   // 미리 보기 단계에서 받았으면 끝
            var wheel = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = ViewScroll };
            ViewScroll.RaiseEvent(wheel);
        }

        private void OnFullScreen(object sender, RoutedEventArgs e) { SetFullScreen(!_full); }

        private void SetFullScreen(bool on)
        {
            // Calls that ask for the current state do nothing.
            if (on == _full) return;
            _full = on;
            if (on)
            {
                _prevState = WindowState;
                _prevSide = SideCard.Visibility == Visibility.Visible;
                WindowState = WindowState.Normal;            // 최대화를 풀어야 글자 없는 창이 됩니다
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;         // 작업 표시줄까지 덮습니다
                Header.Visibility = Visibility.Collapsed;
                Toolbar.Visibility = Visibility.Collapsed;
                StatusBar.Visibility = Visibility.Collapsed;
                RootGrid.Margin = new Thickness(0);          // 테두리 여백도 걷어 쪽을 넓게
                // The side card is hidden for full screen, and _prevSide remembers that it was
                // open.
                if (_prevSide) ToggleSide();
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = _prevState;
                Header.Visibility = Visibility.Visible;
                Toolbar.Visibility = Visibility.Visible;
                StatusBar.Visibility = Visibility.Visible;
                RootGrid.Margin = new Thickness(22, 16, 22, 12);
                // It is reopened only if it was open before and is not showing now.
                if (_prevSide && SideCard.Visibility != Visibility.Visible) ToggleSide();
            }
        }

        private bool HandleInkKey(KeyEventArgs e)   // 판서 단축키 — 끝냈으면 true
        {
            // Returns true when the key was used. Without a PDF every key is left to the viewer.
            // Ctrl+S only acts with unsaved marks and Ctrl+Z only with history, so otherwise those
            // keys fall through.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (Pdf == null) return false;       // 판서는 PDF일 때만 — 창이 비어 있을 때 받지 않습니다
            if (ctrl && e.Key == Key.D) { if (_inking) EndInk(); else StartInk(); return true; }
            if (e.Key == Key.F11) { SetFullScreen(!_full); return true; }
            if (ctrl && e.Key == Key.S && MarksDirty) { OnSaveMarks(null, null); return true; }
            if (ctrl && e.Key == Key.Z && _inkUndo.Count > 0) { UndoMark(); return true; }
            if (_inking)
            {
                if (MemoBox.Visibility == Visibility.Visible) return false;   // 메모를 적는 동안은 숫자 키를 글자로 둡니다
                // In full screen, Escape first leaves full screen and only a second press ends ink
                // mode.
                if (e.Key == Key.Escape) { if (_full) SetFullScreen(false); else EndInk(); return true; }
                // Subtracting the zero key gives the tool number. For example, the 3 key gives 3,
                // and the number pad works the same way.
                if (!ctrl && e.Key >= Key.D1 && e.Key <= Key.D6) { SelectTool(e.Key - Key.D0); return true; }
                if (!ctrl && e.Key >= Key.NumPad1 && e.Key <= Key.NumPad6) { SelectTool(e.Key - Key.NumPad0); return true; }
            }
            else if (_full && e.Key == Key.Escape) { SetFullScreen(false); return true; }
            return false;
        }
    }
}
