/*
 * Runs the reader window. It connects a PageViewer to the scroll view and canvas, fills the
 * thumbnail list from the open page source, and handles opening files, closing the window and
 * switching to the editor. A PDF reaches the screen through OpenFileAsync. OpenPdfAsync runs the
 * password loop and hands the document to ShowSource, which resets search, ink mode and thumbnails
 * before the viewer takes the new source. The _busy flag, set through SetBusy, blocks most
 * commands while a file loads or saves. The Closing handler checks for unsaved marks and unsaved
 * editor work before the window may close.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Pidief
{
    public partial class MainWindow : Window
    {
        // ---- 판서 · 주석 --------------------------------------------------
        // 종이 위에 펜으로 표시를 남기고 파일에 저장합니다.

        private readonly List<InkAction> _inkUndo = new List<InkAction>();   // 되돌리기
        /// <summary>
        /// Together with _savedTop this records the undo list at the point counted as saved.
        /// MarksDirty compares the list against both, because undoing one step and then drawing
        /// another gives the same length but a different top entry.
        /// </summary>
        private int _savedCount;            // 저장했을 때의 되돌리기 길이
        private InkAction _savedTop;        // 저장했을 때의 맨 위
        /// <summary>
        /// True while the ink canvas and pen panel are shown. Pen, eraser and memo clicks on the
        /// canvas only happen in this state.
        /// </summary>
        private bool _inking;
        /// <summary>
        /// True only while the left button is held down with the eraser tool and the ink canvas has
        /// captured the mouse.
        /// </summary>
        private bool _erasing;
        /// <summary>
        /// SessionNewMarks and ClearSession only look at undo entries from this index on. UndoMark
        /// pulls the index back whenever the list becomes shorter than it.
        /// </summary>
        private int _sessionStart = -1;     // 이번 판서에서 넣은 것의 시작 (-1 = 판서 밖)
        /// <summary>
        /// Used directly as an index into both PenWidths and MarkerWidths, so it has to stay within
        /// those three slots.
        /// </summary>
        private int _penSize = 1;           // 0 가늘게 · 1 보통 · 2 굵게 (펜·형광펜 공용)
        /// <summary>
        /// Either a colour string for ColorConverter or one of the words marker, eraser or memo.
        /// ApplyPen and OnStrokeCollected pick their branch by comparing against those words.
        /// </summary>
        private string _penTool = "#111111"; // #111111 검정 · #E5484D 빨강 · #2E7BD6 파랑 · "marker" 형광펜 · "eraser" · "memo"
        /// <summary>
        /// OnStrokeCollected divides these DIP widths by the page's drawn width, so the stored
        /// width is a fraction of the page. For example, 3.5 DIP on a page drawn 700 DIP wide is
        /// stored as 0.005, and the line keeps its size on paper at any zoom.
        /// </summary>
        private static readonly double[] PenWidths = { 2.0, 3.5, 6.0 };          // DIP
        private static readonly double[] MarkerWidths = { 10, 16, 24 };          // DIP
        /// <summary>
        /// The alpha is stripped for the live highlighter stroke in ApplyPen. It is kept in the
        /// colour handed to Marks.InkFromNorm, so the stored mark is see-through.
        /// </summary>
        private static readonly Color MarkerColor = Color.FromArgb(0x60, 0xFF, 0xD8, 0x1F); // 노란 형광

        // 만들기가 끝난 뒤에도 표시 상자를 잠시 쥐고 있는 획
        private Task _inkQueue = Task.FromResult(0);
        /// <summary>
        /// Each entry pairs a live canvas stroke with an array holding its page and the page-image
        /// version that replaces it. The version starts at int.MaxValue, so OnPageImageUpdated
        /// cannot remove the stroke before the mark is really in the document. Document work for
        /// strokes is chained on _inkQueue one task at a time.
        /// </summary>
        private readonly List<KeyValuePair<Stroke, int[]>> _pendingStrokes = new List<KeyValuePair<Stroke, int[]>>();

        // 메모 — 쪽의 한 점에 붙은 말풍선
        private int _memoPage = -1;       // 편집 중인 메모의 쪽
        /// <summary>
        /// Set by TryStartMemoDrag and read when the button is released, so the memo moves within
        /// the page it was picked up on.
        /// </summary>
        private int _dragPage = -1;       // 끌고 있는 메모의 쪽
        /// <summary>
        /// EraseAt divides this by the page's drawn width. At 500 DIP the erase radius is 0.02 of
        /// the page, and it shrinks on paper as the zoom grows.
        /// </summary>
        private const double EraserDip = 10;  // 지우개 크기 (DIP — 화면에서 늘 같은 크기입니다)

        // 전체 화면
        private bool _full;
        /// <summary>
        /// _prevState and _prevSide are captured when full screen turns on and restored when it
        /// turns off.
        /// </summary>
        private WindowState _prevState;
        private bool _prevSide;

        #region 썸네일

        /// <summary>
        /// Thumbnail box size in DIPs. ThumbPx multiplies it by the monitor scale.
        /// </summary>
        private const double ThumbBox = 100;           // 보이는 크기 (DIP — HiDPI에서도 이 값입니다)
        /// <summary>
        /// One PageItem per page of the current source. The item's index equals the page number,
        /// and the side list is bound to this collection.
        /// </summary>
        private readonly ObservableCollection<PageItem> _pages = new ObservableCollection<PageItem>();
        /// <summary>
        /// Created in the constructor before any handler that uses it is wired, and closed in
        /// Closed or before the file is overwritten on save.
        /// </summary>
        private readonly PageViewer _viewer;
        /// <summary>
        /// Replaced only in ShowSource, which disposes the previous source after the viewer has
        /// opened the new one.
        /// </summary>
        private IPageSource _src;                      // 지금 보이는 쪽들 — 판서·저장은 PDF일 때만 됩니다
        /// <summary>
        /// Null whenever the source is not a PdfDoc. Ink, memos, saving and marking text all return
        /// early on that.
        /// </summary>
        private PdfDoc Pdf { get { return _src as PdfDoc; } }
        private string _path;
        /// <summary>
        /// SetBusy sets this while a file opens or saves. OpenPdfAsync, OnDrop,
        /// OpenWithDialogAsync, StartInk, SaveMarks, OnOcr and PrintNow refuse to start while it is
        /// true.
        /// </summary>
        private bool _busy;                            // 파일을 여는 동안은 명령을 걸러 냅니다
        /// <summary>
        /// True only while OnViewerPage moves the list selection, so OnSideSelect does not send the
        /// viewer to the page it is already on.
        /// </summary>
        private bool _syncingSide;
        /// <summary>
        /// Picked up from OnSideScroll. NextThumb reads its offset and height as item positions to
        /// find the visible rows.
        /// </summary>
        private ScrollViewer _sideScroll;              // 차례 쪽이면 이 스크롤 — 보이는 범위만 만듭니다
        /// <summary>
        /// The rotation the thumbnail boxes were last sized for. OnViewerZoom compares it with the
        /// viewer's rotation to resize the boxes only when it changes.
        /// </summary>
        private int _thumbRotShown;
        /// <summary>
        /// The pan fields work together. _panStart is in window coordinates, _panH and _panV are
        /// the scroll offsets at the press, _panHost has captured the mouse, and _panMoved
        /// separates a drag from a plain right click.
        /// </summary>
        private bool _panning;                         // 가운데 단추로 화면을 끌고 다니기
        private MouseButton _panButton;
        private Point _panStart;
        private double _panH, _panV;
        private UIElement _panHost;
        private bool _panMoved;

        #endregion
        #region 검색

        /// <summary>
        /// Kept in page order by StartSearch, which inserts each page's hits before the first hit
        /// on a later page.
        /// </summary>
        private List<SearchHit> _hits = new List<SearchHit>();  // 모든 쪽의 자리
        /// <summary>
        /// Index into _hits of the hit shown now, or -1 when there is none.
        /// </summary>
        private int _hitIndex = -1;
        /// <summary>
        /// The query the current hits belong to. FindOrMove and OnSearchKey start a new search only
        /// when the box text differs from it.
        /// </summary>
        private string _searchText = "";
        /// <summary>
        /// Replaced by every search. Cancelling it stops the page loop after the page being
        /// searched.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// False while pages are still being searched. UpdateSearchCount then adds a plus sign and
        /// a progress tooltip.
        /// </summary>
        private bool _searchDone;
        #endregion

        /// <summary>
        /// Set once the close questions are answered. The Close queued through the Dispatcher then
        /// passes straight through the Closing handler.
        /// </summary>
        private bool _closeOk;

        /// <summary>저장하지 않은 판서 · 주석이 있습니다.</summary>
        private bool MarksDirty
        {
            // Dirty when the length differs from the saved length, or when it matches but the top
            // entry differs. For example, saved at length 2 with top A, then one undo and a new
            // stroke B gives length 2 with top B, which counts as dirty.
            get
            {
                if (_inkUndo.Count != _savedCount) return true;
                return _inkUndo.Count > 0 && _inkUndo[_inkUndo.Count - 1] != _savedTop;
            }
        }

        /// <summary>
        /// One undo step. Added true means Mark was put into the document, so undo removes it and
        /// puts Replaced back. Added false means Mark was taken out, so undo adds it again.
        /// </summary>
        private sealed class InkAction
        {
            public bool Added;
            public MarkData Mark;
            public MarkData Replaced;
        }

        /// <summary>
        /// The viewer is created before BuildViewMenu and InitInk, because InitInk subscribes to
        /// the viewer's events and the menu delegates call into it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The version chip also tells whether this copy runs as the installed or the portable
            // build.
            ChipVersion.Text = "v" + AppInfo.Version + (AppInfo.IsInstalled ? " · 설치판" : " · 휴대용");
            UpdateDefaultAppButton();
            // Rechecked on every activation, so the button follows a default-app change made in
            // system settings while the window was in the background.
            Activated += delegate { UpdateDefaultAppButton(); };
            SideList.ItemsSource = _pages;
            _viewer = new PageViewer(ViewScroll, ViewCanvas);
            _viewer.CurrentPageChanged += OnViewerPage;
            _viewer.ZoomChanged += OnViewerZoom;
            // The viewer asks NextThumb which thumbnail to draw next, ThumbPx for its pixel width,
            // and reports each finished image to OnThumbRendered.
            _viewer.NextThumb = NextThumb;
            _viewer.ThumbPixelWidth = ThumbPx;
            _viewer.ThumbRendered = OnThumbRendered;
            // When a page's real size becomes known, its thumbnail box is resized. Pages beyond
            // the list and sizes with zero width are skipped.
            _viewer.PageSizeLearned = delegate(int page)
            {
                if (_src == null || page >= _pages.Count) return;
                Size size = _src.PageSize(page);
                if (size.Width <= 0) return;
                _pages[page].SetAspect(size.Height / size.Width);
                // An odd rotation step means the page lies on its side, so the box's width and
                // height swap, as in OnViewerZoom.
                _pages[page].SetBox(ThumbBox, _viewer.Rotation % 2 == 1);
            };
            _viewer.SelectionChanged += delegate
            {
                if (_viewer.HasSelection) SetStatus("글자를 골랐습니다 · Ctrl+C로 복사", "StIdle");
            };
            BuildViewMenu();
            InitInk();
            Editor.Closed += ShowReader;
            Editor.OpenRequested += async delegate(string path) { ShowReader(); await OpenFileAsync(path); };
            Editor.Status += delegate(string t, string c) { SetStatus(t, c); };
            // e.Cancel is set before the first await, because the window only reads it when the
            // handler returns. After the user answers, _closeOk is set and Close is queued again,
            // so the second Closing returns at once.
            Closing += async delegate(object s, CancelEventArgs e)
            {
                if (_closeOk) return;
                // With the editor hidden or clean, only unsaved marks on a PDF can hold the window
                // open.
                if (Editor.Visibility != Visibility.Visible || !Editor.IsDirty)
                {
                    if (!MarksDirty || Pdf == null) return;
                    e.Cancel = true;
                    if (!await ConfirmMarks("끄면")) return;
                    _closeOk = true;
                    Dispatcher.BeginInvoke(new Action(Close));
                    return;
                }
                e.Cancel = true;
                // Choice 0 saves then closes, 1 closes without saving, and 2 keeps editing.
                int c = MessageDialog.Choose(this, "편집한 내용을 저장하고 끝낼까요?",
                    "저장하지 않고 끝내면 편집한 내용이 사라집니다.\n(원본 PDF는 그대로입니다)",
                    "저장하고 끝내기", "저장 안 하고 끝내기", "계속 편집");
                if (c == 2) return;
                // A failed or cancelled save leaves the window open.
                if (c == 0 && !await Editor.SaveResult(false)) return;
                _closeOk = true;
                Dispatcher.BeginInvoke(new Action(Close));
            };
            UpdateToolbar();
            Loaded += OnLoaded;
            // Search, viewer and source are released before Pdfium.Shutdown, since they use the
            // library until then.
            Closed += delegate
            {
                CancelSearch();
                _viewer.Close();
                if (_src != null) _src.Dispose();
                Pdfium.Shutdown();
            };
        }

        /// <summary>
        /// Opens the first command-line argument that ends in .pdf and exists. It then either shows
        /// the after-update step or runs the automatic update check, which can read _busy through
        /// the delegate.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            string arg = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(delegate(string a) { return CanOpen(a) && File.Exists(a); });
            if (arg != null) await OpenFileAsync(arg);
            if (App.JustUpdated) UpdateService.AfterUpdate(this);
            else await UpdateService.AutoCheckAsync(this, delegate { return _busy; });
        }

        private async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this, delegate { return _busy; });
        }

        // ---------------------------------------------------------------
        // 파일 열기
        // ---------------------------------------------------------------

        private async void OnOpen(object sender, RoutedEventArgs e) { await OpenWithDialogAsync(); }

        /// <summary>
        /// Checks only the extension, ignoring case. Callers test whether the file exists.
        /// </summary>
        private static bool CanOpen(string path)
        {
            return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When a file is already open, the dialog starts in its folder. A path that
        /// GetDirectoryName rejects is ignored.
        /// </summary>
        private async Task OpenWithDialogAsync()
        {
            if (_busy) return;
            var dlg = new OpenFileDialog { Title = "PDF 파일 열기", Filter = "PDF 파일 (*.pdf)|*.pdf" };
            if (_path != null)
            {
                try { dlg.InitialDirectory = Path.GetDirectoryName(_path); } catch { }
            }
            if (dlg.ShowDialog(this) == true) await OpenFileAsync(dlg.FileName);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only when the drop holds an existing PDF or image and nothing is
            // loading. Otherwise the drop is refused.
            e.Effects = (DroppedFile(e) == null && DroppedImages(e).Length == 0) || _busy ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        /// <summary>
        /// A PDF in the drop wins over any images. Images alone go to the editor, which is opened
        /// first if needed.
        /// </summary>
        private async void OnDrop(object sender, DragEventArgs e)
        {
            if (_busy) return;
            string file = DroppedFile(e);
            string[] images = DroppedImages(e);
            if (file == null && images.Length != 0)
            {
                // 그림만 놓으면 편집 화면에서 PDF로 만듭니다
                if (Editor.Visibility != Visibility.Visible) OnEdit(null, null);
                // Files are added only if the editor actually became visible.
                if (Editor.Visibility == Visibility.Visible) Editor.AddFiles(images, int.MaxValue);
                return;
            }
            if (file == null)
            {
                MessageDialog.Show(this, "PDF 파일이 아닙니다",
                    "PDF 파일(.pdf)을 열 수 있습니다.\n그림(JPG · PNG 등)을 놓으면 편집 화면에서 PDF로 만들 수 있습니다.");
                return;
            }
            await OpenFileAsync(file);
        }

        /// <summary>
        /// Returns the first dropped path that ends in .pdf and exists, or null.
        /// </summary>
        private static string DroppedFile(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return null;
            return files.FirstOrDefault(delegate(string f) { return CanOpen(f) && File.Exists(f); });
        }

        /// <summary>
        /// Returns an empty array rather than null, so callers can test Length directly.
        /// </summary>
        private static string[] DroppedImages(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return new string[0];
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return new string[0];
            return files.Where(delegate(string f) { return ImagePdf.IsImage(f) && File.Exists(f); }).ToArray();
        }

        /// <summary>
        /// The single route for opening a file. The window, drops, the editor's open request and
        /// ReopenAt all go through it.
        /// </summary>
        private Task OpenFileAsync(string path)
        {
            return OpenPdfAsync(path);
        }

        /// <summary>
        /// Unsaved marks are asked about first. Opening starts with no password. Each time the file
        /// asks for one, the busy state is lifted for the dialog, and the dialog is told whether an
        /// earlier password was already tried. Cancelling ends the open with the current file
        /// untouched.
        /// </summary>
        private async Task OpenPdfAsync(string path)
        {
            if (_busy) return;
            if (!await ConfirmMarks("다른 파일을 열면")) return;
            SetBusy(true, "PDF 파일을 여는 중...");
            PdfDoc doc = null;
            try
            {
                string password = null;
                while (true)
                {
                    try
                    {
                        doc = await PdfDoc.OpenAsync(path, password);
                        break;
                    }
                    catch (PdfOpenException ex) when (ex.NeedsPassword)
                    {
                        SetBusy(false, null);
                        string pw = PasswordDialog.Ask(this, Path.GetFileName(path), password != null);
                        if (pw == null) { SetStatus("열기를 취소했습니다", "StIdle"); return; }
                        password = pw;
                        SetBusy(true, "PDF 파일을 여는 중...");
                    }
                }
            }
            catch (PdfOpenException ex)
            {
                SetStatus("열지 못했습니다", "StErr");
                MessageDialog.Show(this, "PDF를 열지 못했습니다", ex.Message);
                return;
            }
            catch (Exception ex)
            {
                SetStatus("열지 못했습니다", "StErr");
                MessageDialog.Show(this, "PDF를 열지 못했습니다", "원인: " + ex.Message + "\n\n파일이 깨졌거나 다른 프로그램이 쓰고 있을 수 있습니다.");
                return;
            }
            finally
            {
                // Runs on every exit, so the wait cursor is gone before ShowSource or any message
                // box.
                SetBusy(false, null);
            }
            // A new file always starts in continuous layout, one page per row, left to right, with
            // no separate cover, at page 0.
            ShowSource(doc, path, ViewLayout.Continuous, 1, false, false, 0, "열었습니다 · 모두 " + doc.PageCount + "쪽");
        }

        /// <summary>
        /// Order matters here. Search and ink mode are torn down before _src changes, ResetMarks
        /// drops the old undo history, and the old source is disposed only after the viewer has
        /// opened the new one.
        /// </summary>
        private void ShowSource(IPageSource src, string path, ViewLayout layout, int perSpread, bool rtl, bool cover, int start, string status)
        {
            CancelSearch();
            ClearSearch();
            SearchBox.Text = "";
            SearchPanel.Visibility = Visibility.Collapsed;
            if (_inking) { _inking = false; Ink.Visibility = Visibility.Collapsed; PenPanel.Visibility = Visibility.Collapsed; }
            if (_full) SetFullScreen(false);
            var old = _src;
            _src = src;
            ResetMarks();
            _path = path;
            _thumbRotShown = 0;
            _pages.Clear();
            var items = new List<PageItem>(src.PageCount);
            for (int i = 0; i < src.PageCount; i++)
            {
                Size size = src.PageSize(i);
                // Until PageSizeLearned reports a real size, a page with zero width gets the
                // fallback aspect 1.414.
                var item = new PageItem(i, size.Width > 0 ? size.Height / size.Width : 1.414);
                item.SetBox(ThumbBox, false);
                items.Add(item);
            }
            // Items are built in a list first and then added to the bound collection one by one.
            foreach (var item in items) _pages.Add(item);
            DropGuide.Visibility = Visibility.Collapsed;
            ViewScroll.Visibility = Visibility.Visible;
            // Lays out the scroll view that was just made visible, so it has a size before the
            // viewer opens the source.
            ViewScroll.UpdateLayout();
            _viewer.Open(src, layout, perSpread, rtl, cover, start);
            if (old != null) old.Dispose();
            ChipFileBox.Visibility = Visibility.Visible;
            ChipFileBox.ToolTip = path;
            SetStatus(status, "StOk");
            UpdateToolbar();
            UpdateTitle();
            ViewScroll.Focus();
        }

        private void UpdateTitle()
        {
            if (_src == null) return;
            string title = Path.GetFileName(_path);
            // Appends the current page's name when the source supplies one.
            string name = _src.PageName(_viewer.CurrentPage);
            if (name != null) title = title + " · " + name;
            ChipFile.Text = title;
            Title = title + " - pidief";
        }

        /// <summary>
        /// Runs whenever the viewer's page changes. The page box is left alone while it has focus,
        /// so typing is not overwritten. The list selection is moved under _syncingSide, and the
        /// list scrolls only when the side card is showing.
        /// </summary>
        private void OnViewerPage()
        {
            if (!PageBox.IsKeyboardFocused) PageBox.Text = _viewer.HasDocument ? (_viewer.CurrentPage + 1).ToString() : "";
            BtnPrev.IsEnabled = _viewer.HasDocument && _viewer.CanStep(-1);
            BtnNext.IsEnabled = _viewer.HasDocument && _viewer.CanStep(1);
            UpdateTitle();
            if (_viewer.HasDocument && _viewer.CurrentPage < _pages.Count)
            {
                _syncingSide = true;
                try
                {
                    SideList.SelectedIndex = _viewer.CurrentPage;
                    if (SideCard.Visibility == Visibility.Visible) SideList.ScrollIntoView(_pages[_viewer.CurrentPage]);
                }
                finally { _syncingSide = false; }
            }
        }

        private void OnViewerZoom()
        {
            // A zoom of 1.25 shows as 125%.
            string pct = Math.Round(_viewer.Zoom * 100) + "%";
            ZoomText.Text = pct;
            BtnZoom.ToolTip = _viewer.Mode == ZoomMode.FitWidth ? "지금: 폭 맞춤 " + pct
                            : _viewer.Mode == ZoomMode.FitPage ? "지금: 쪽 맞춤 " + pct
                            : "배율 고르기 · 폭 맞춤 (Ctrl+0) · 쪽 맞춤";
            // The rotation is compared on every zoom notice. When it differs from the last one,
            // every thumbnail box is resized and the viewer is kicked to draw them again.
            if (_thumbRotShown != _viewer.Rotation)      // 돌리면 차례 그림의 틀도 돌립니다
            {
                _thumbRotShown = _viewer.Rotation;
                bool turned = _viewer.Rotation % 2 == 1;
                foreach (var p in _pages) p.SetBox(ThumbBox, turned);
                _viewer.Kick();
            }
        }

        // ---------------------------------------------------------------
        // 편집 · 기타
        // ---------------------------------------------------------------

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            // doc is null when the source is not a PDF. The editor then starts with no document at
            // page 0.
            var doc = _src as PdfDoc;
            if (_busy) return;
            // Ink mode is dropped here without EndInk's question. Marks already added stay in the
            // undo list.
            if (_inking)
            {
                _inking = false;
                Ink.Visibility = Visibility.Collapsed;
                PenPanel.Visibility = Visibility.Collapsed;
                if (_full) SetFullScreen(false);
            }
            CancelSearch();
            Toolbar.Visibility = Visibility.Collapsed;
            MainArea.Visibility = Visibility.Collapsed;
            Editor.Visibility = Visibility.Visible;
            Editor.Begin(doc, doc != null ? _viewer.CurrentPage : 0);
            SetStatus("편집 중 · 원본은 바뀌지 않습니다", "StIdle");
        }

        private void ShowReader()
        {
            // Only the views change here. The open source and unsaved marks are kept as they were.
            Editor.Visibility = Visibility.Collapsed;
            Toolbar.Visibility = Visibility.Visible;
            MainArea.Visibility = Visibility.Visible;
            SetStatus(_src != null ? "보기로 돌아왔습니다" : "대기 중", "StIdle");
            ViewScroll.Focus();
        }

        private void UpdateDefaultAppButton()
        {
            // The button is shown only for the installed build when the app is not yet the default
            // for PDF.
            BtnDefaultApp.Visibility = AppInfo.IsInstalled && !AppInfo.IsDefaultPdfApp() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDefaultApp(object sender, RoutedEventArgs e)
        {
            AppInfo.OpenDefaultAppsSettings();
            SetStatus("설정 창에서 .pdf 를 pidief로 골라 주세요", "StIdle");
        }

        private void OnHome(object sender, RoutedEventArgs e) { AppInfo.OpenHomepage(); }

        private void OnManual(object sender, RoutedEventArgs e)
        {
            new ManualDialog { Owner = this }.ShowDialog();
        }
    }
}
