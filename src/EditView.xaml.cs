/*
 * Runs an edit screen over one or more loaded PDFs and images, where every page is an EditTile in
 * _tiles and the organize, split and merge tabs are different views and rules over that one
 * ordered list. Pairs (merge tabs) and blocks (files view) are rebuilt from _tiles by Refresh
 * whenever the tab or order changes. BuildOutput turns the list, plus each tile's Keep, KeepMerge
 * and Rot, into the OutPage list that the full-result saves write. Thumbnails are drawn lazily by
 * Pump, one visible page at a time on a worker task, and _gen lets it drop renders that finish
 * after Begin, End or a zoom. Reorders, rotations, deletions and additions push a whole-list
 * snapshot with SaveUndo first, and long saves set _saving so that buttons, drops and file adds
 * stay off until they finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Pidief
{
    /// <summary>
    /// 편집 화면. 불러온 PDF에 다른 PDF·그림을 더해
    /// 쪽 정리·나누기·합치기를 하고 새 PDF로 저장한다.
    /// </summary>
    public partial class EditView : UserControl
    {
        /// <summary>
        /// The five tabs. Current reads which tab is checked. Organize also covers the files view,
        /// which is a sub-view chosen by RbFiles.
        /// </summary>
        private enum Mode { Organize, SplitH, SplitV, MergeH, MergeV }
        /// <summary>
        /// Limits of _box in pixels for Ctrl+wheel zoom. Steps of 20 from the start value of 130
        /// reach 90 going down, then clamp to 80. Going up they reach 270, then clamp to 280.
        /// </summary>
        private const double MinBox = 80, MaxBox = 280;

        /// <summary>
        /// Frozen brushes shared by every instance. Freezing makes them read-only, so the same
        /// object can be reused by many elements.
        /// </summary>
        private static readonly Brush MergeLine = Frozen(Color.FromRgb(30, 120, 230));
        private static readonly Brush PillDarkBg = Frozen(Color.FromRgb(17, 17, 17));
        private static readonly Brush PillDarkFg = Brushes.White;
        private static readonly Brush PillLightBg = Brushes.White;
        private static readonly Brush PillLightFg = Frozen(Color.FromRgb(107, 112, 122));

        // ---------- 상태 ----------
        private readonly List<PdfDoc> _docs = new List<PdfDoc>();   // [0] = 처음에 연 PDF. [1..] = 더한 PDF
        /// <summary>
        /// _docNames and _docDirs run parallel to _docs: index i in each list describes the same
        /// document, and tiles point into all three by DocIndex.
        /// </summary>
        private readonly List<string> _docNames = new List<string>();
        private readonly List<string> _docDirs = new List<string>();
        private readonly List<string> _tempFiles = new List<string>();   // 그림을 PDF로 만들어 담아 둔 임시 파일
        /// <summary>
        /// The one ordered page list. Its order is the output order, and the pair and block
        /// collections are views derived from it.
        /// </summary>
        private readonly ObservableCollection<EditTile> _tiles = new ObservableCollection<EditTile>();
        /// <summary>
        /// Merge-tab view: one PairTile per tiles 2k and 2k+1, rebuilt by BuildPairs.
        /// </summary>
        private readonly ObservableCollection<PairTile> _pairs = new ObservableCollection<PairTile>();
        /// <summary>
        /// Files-view view: one BlockTile per run of adjacent tiles from the same document, rebuilt
        /// by BuildBlocks.
        /// </summary>
        private readonly ObservableCollection<BlockTile> _blocks = new ObservableCollection<BlockTile>();
        /// <summary>
        /// Stack of snapshots, newest on top. Begin clears it, each structural edit pushes one, and
        /// each Undo pops one.
        /// </summary>
        private readonly Stack<List<int[]>> _undo = new Stack<List<int[]>>();
        private readonly Dictionary<long, BitmapSource> _thumbs = new Dictionary<long, BitmapSource>();   // 쪽 사진 캐시 (칸 크기가 바뀌면 비운다)
        private double _box = 130;                 // 미리보기 한 칸의 너비. 실제 표시 크기는 탭마다 다르다
        /// <summary>
        /// _anchor is the tile index that Shift ranges start from. _dropIndex, _blockDrop and
        /// _fileDrop hold the insert slot found while dragging pages, blocks or outside files. All
        /// four use -1 for none.
        /// </summary>
        private int _anchor = -1, _dropIndex = -1, _blockDrop = -1, _fileDrop = -1;
        /// <summary>
        /// Generation counter. Any change that makes running renders stale bumps it, and Pump drops
        /// a bitmap whose generation no longer matches.
        /// </summary>
        private int _gen;
        /// <summary>
        /// True while a Pump loop runs, so a second call returns at once instead of starting a
        /// parallel loop over the same pages.
        /// </summary>
        private bool _pumping;
        /// <summary>
        /// Set by edits and cleared by Begin, a full save, a compressed save, a split save that
        /// covers every page, or Undo back to a clean state. TryClose asks before leaving while it
        /// is true.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// True during any save. It blocks new saves, file adds and TryClose, and UpdateButtons
        /// disables the save buttons while it holds.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Whether _docs[0] belongs to this view. It is false when the caller handed in its open
        /// document. It is true when editing started empty, so the first added file lands at index
        /// 0 and is closed here.
        /// </summary>
        private bool _ownsFirst;
        /// <summary>
        /// Press point shared by page and block drags. A move of under 6 px on both axes still
        /// counts as a click.
        /// </summary>
        private Point _downPt;
        /// <summary>
        /// Page-drag state. _pressed lasts from OnDown to OnUp, _dragging becomes true once the
        /// threshold is passed, and _clickedSelected records whether the pressed tile was already
        /// selected before the press.
        /// </summary>
        private bool _pressed;
        private bool _dragging;
        private bool _clickedSelected;
        private EditTile _downTile;
        private BlockTile _downBlock;
        /// <summary>
        /// Block-drag counterparts of _pressed and _dragging.
        /// </summary>
        private bool _bPressed;
        private bool _bDragging;
        // ---------- 이벤트 ----------
        public event Action Closed;
        /// <summary>
        /// Carries the full path of a just-saved PDF the user chose to open. End has already run
        /// when it fires.
        /// </summary>
        public event Action<string> OpenRequested;
        /// <summary>
        /// Status text plus a color key such as StIdle, StWarn, StOk or StErr. Say is the only
        /// place that raises it.
        /// </summary>
        public event Action<string, string> Status;

        public EditView()
        {
            InitializeComponent();
            // The three collections are bound once here and afterwards only mutated, never
            // replaced, so the bindings stay live.
            Tiles.ItemsSource = _tiles;
            Pairs.ItemsSource = _pairs;
            Blocks.ItemsSource = _blocks;
        }

        internal bool IsDirty => _dirty;

        /// <summary>
        /// The null checks let this run while XAML is still loading, before every tab button
        /// exists. With none checked it falls back to Organize.
        /// </summary>
        private Mode Current => TabSplitH != null && TabSplitH.IsChecked == true ? Mode.SplitH
                              : TabSplitV != null && TabSplitV.IsChecked == true ? Mode.SplitV
                              : TabMergeH != null && TabMergeH.IsChecked == true ? Mode.MergeH
                              : TabMergeV != null && TabMergeV.IsChecked == true ? Mode.MergeV
                              : Mode.Organize;
        private bool IsMerge => Current == Mode.MergeH || Current == Mode.MergeV;
        private bool IsSplit => Current == Mode.SplitH || Current == Mode.SplitV;
        /// <summary>
        /// The files view is only reachable in the organize tab. In other tabs RbFiles keeps its
        /// state but is ignored.
        /// </summary>
        private bool FileView => Current == Mode.Organize && RbFiles != null && RbFiles.IsChecked == true;

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // ============================================================
        //  시작: MainWindow가 처음에 연 PDF를 건네준다 (null = 비어서 시작)
        // ============================================================
        internal void Begin(PdfDoc doc, int currentPage)
        {
            _gen++;                // 그리던 미리보기를 버린다 (지금 문서를 닫기 전에!)
            CloseAddedDocs();               // 더해 두었던 PDF와 임시 그림 파일을 닫고 지운다
            _docs.Clear();
            _docNames.Clear();
            _docDirs.Clear();
            // Set after CloseAddedDocs, which therefore still used the previous session's
            // ownership when deciding whether to dispose index 0.
            _ownsFirst = doc == null;
            if (doc != null)
            {
                _docs.Add(doc);
                _docNames.Add(Path.GetFileNameWithoutExtension(doc.FilePath));
                _docDirs.Add(Path.GetDirectoryName(doc.FilePath));
            }
            // The thumbnail cache is keyed partly by DocIndex, so it must be emptied whenever
            // _docs is rebuilt, or old bitmaps would match pages of new documents.
            _thumbs.Clear();
            _undo.Clear();
            _dirty = false;
            _tiles.Clear();
            // Tile i starts as page i of document 0 with no rotation.
            if (doc != null)
                for (int i = 0; i < doc.PageCount; i++)
                    _tiles.Add(NewTile(0, i, 0));
            // Refresh runs explicitly below because setting a button that is already checked
            // raises no Checked event.
            TabOrganize.IsChecked = true;
            RbPages.IsChecked = true;
            ChkReverse.IsChecked = false;
            Refresh();
            // The anchor is reset because any old value indexed the previous list.
            _anchor = -1;
            // Deferred to Loaded priority so the item containers exist before ContainerFromIndex
            // is asked for the current page. Pump then draws whatever is visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A currentPage out of range, such as -1, skips the scroll.
                if (currentPage >= 0 && currentPage < _tiles.Count)
                {
                    var c = Tiles.ItemContainerGenerator.ContainerFromIndex(currentPage) as FrameworkElement;
                    if (c != null) c.BringIntoView();
                }
                Pump();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Every tile is made here so its KeepChanged callback marks the edit dirty and restyles
        /// just that tile. The lambda looks up the tile's index on each call, so the index stays
        /// right after reorders.
        /// </summary>
        private EditTile NewTile(int docIndex, int src, int rot)
        {
            var t = new EditTile { Doc = _docs[docIndex], DocIndex = docIndex, Src = src, Rot = rot };
            t.KeepChanged = x => { _dirty = true; StyleTile(x, _tiles.IndexOf(x)); UpdateHint(); };
            return t;
        }

        internal void End()
        {
            // _gen is bumped first so any render still running is dropped when it returns. The
            // views are then cleared before the documents they point to are disposed.
            _gen++;
            _tiles.Clear();
            _pairs.Clear();
            _blocks.Clear();
            _thumbs.Clear();
            CloseAddedDocs();
            _docs.Clear();
        }

        private void CloseAddedDocs()
        {
            // Index 0 is skipped unless owned, because a document passed into Begin stays open
            // after editing.
            for (int i = _ownsFirst ? 0 : 1; i < _docs.Count; i++)
                try { _docs[i].Dispose(); } catch { }
            // The temp PDFs made from images are deleted after their documents are disposed above.
            // A failed delete is ignored, and the list is cleared anyway.
            foreach (var f in _tempFiles)
                try { File.Delete(f); } catch { }
            _tempFiles.Clear();
        }

        private void OnBack(object sender, RoutedEventArgs e) => TryClose();

        internal async void TryClose()
        {
            // No leaving while a save is running.
            if (_saving) return;
            if (_dirty)
            {
                // Results used below: 0 saves and then leaves, 2 stays in the editor, and any
                // other value leaves without saving.
                int r = MessageDialog.Choose(Window.GetWindow(this), "편집한 내용을 저장할까요?",
                    "저장하지 않고 보기로 돌아가면 편집한 내용이 사라집니다.\n(원본 PDF는 그대로입니다)",
                    "저장하고 돌아가기", "저장 안 함", "계속 편집");
                if (r == 2) return;                         // 계속 편집
                if (r == 0 && !await SaveResult(false)) return;   // 저장 실패 → 돌아가지 않음
            }
            // Runs both after a discard and after a successful save. End is what closes the added
            // documents.
            End();
            var c = Closed;
            if (c != null) c();
        }

        // ============================================================
        //  탭·보기 방식 바꾸기
        // ============================================================
        private void OnTab(object sender, RoutedEventArgs e)
        {
            if (Hint == null) return;        // 아직 만드는 중
            ClearSel();
            Refresh();
            // Pump is posted at Background priority so layout of the newly shown list finishes
            // first and the visibility checks see real containers.
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
        }

        private void OnViewSwitch(object sender, RoutedEventArgs e)
        {
            if (Hint == null) return;
            ClearSel();
            Refresh();
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
        }

        private void OnReverse(object sender, RoutedEventArgs e)
        {
            if (Hint == null) return;
            // Only merge tabs read the reverse box, so the pairs are rebuilt to show the new
            // order. BuildOutput reads the box again at save time.
            if (IsMerge) { _dirty = true; BuildPairs(); UpdateHint(); }
        }

        /// <summary>
        /// 현재 탭에 맞추어 미리보기 모양을 만든다. 쪽 데이터는 그대로여서, 탭을 바꾸어도
        /// 그동안 정리한 순서·놓은 자리·돌린 방향은 없어지지 않는다.
        /// </summary>
        private void Refresh()
        {
            var mode = Current;
            bool merge = IsMerge;
            bool files = FileView;
            // Exactly one item list is shown: pages in the organize-pages view and the split tabs,
            // pairs in the merge tabs, blocks in the files view.
            Tiles.Visibility = !merge && !files ? Visibility.Visible : Visibility.Collapsed;
            Pairs.Visibility = merge ? Visibility.Visible : Visibility.Collapsed;
            Blocks.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
            ViewSwitch.Visibility = mode == Mode.Organize ? Visibility.Visible : Visibility.Collapsed;
            OrganizeTools.Visibility = mode == Mode.Organize ? Visibility.Visible : Visibility.Collapsed;
            MergeTools.Visibility = merge ? Visibility.Visible : Visibility.Collapsed;

            // The guide text shows only when no page is loaded.
            bool empty = _tiles.Count == 0;
            EmptyGuide.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = AppInfo.KeepWords(
                "· PDF나 그림(JPG · PNG 등)을 이 창에 끌어다 놓거나 아래 버튼으로 고릅니다. 여러 개를 고르면 고른 차례대로 이어 붙고, 그림은 한 장이 한 쪽(A4)이 됩니다.\n"
                + "· 위 탭에서 할 일을 고릅니다: 쪽 정리(순서 · 돌리기 · 빼기), 좌우 · 위아래로 나누기, 좌우 · 위아래로 합치기.\n"
                + "· 다 되면 [새 PDF로 저장하기]. 원본 PDF는 바뀌지 않습니다.");

            // Tiles are restyled first so their split lines and labels match the new tab. Pairs
            // and blocks are then rebuilt or emptied, so stale ones are not left bound in a hidden
            // list.
            ApplyBox();
            if (merge) BuildPairs(); else _pairs.Clear();
            if (files) BuildBlocks(); else _blocks.Clear();
            // Buttons and hint come last, since both read the final lists. UpdateHint counts the
            // pages BuildOutput would produce.
            UpdateButtons();
            UpdateHint();
        }

        /// <summary>보이는 쪽 제목에 붙일 파일 이름 (길면 앞 13자 + …).</summary>
        private string ShortName(int docIndex)
        {
            // Names of up to 14 characters pass unchanged. A 20-character name becomes its first
            // 13 characters plus an ellipsis, so 14 characters are shown.
            string n = _docNames[docIndex];
            return n.Length <= 14 ? n : n.Substring(0, 13) + "…";
        }

        /// <summary>결과에 실제로 놓일 쪽의 크기 — 돌리기를 반영한다.</summary>
        private Size Shown(EditTile t)
        {
            // A zero or negative size from the document falls back to a fixed portrait size, so
            // the later height/width ratio stays finite.
            Size s = t.Doc.PageSize(t.Src);
            if (s.Width <= 0 || s.Height <= 0) s = new Size(595, 842);
            // Odd quarter turns swap width and height. Rot 3 is treated like Rot 1.
            return t.Rot % 2 == 1 ? new Size(s.Height, s.Width) : s;
        }

        /// <summary>한 장의 모양·크기·글씨. 보기 방식과 자르기·방향 상태에 따라 달라진다.</summary>
        private void StyleTile(EditTile t, int i)
        {
            Mode m = Current;

            // Worked case: _box 130 gives a 184 px square cell. A 595×842 page has a ratio of
            // about 1.415, so size = min(184, 130.02) and the box is 130×184. The same page turned
            // once fits as 184×130.
            double cell = Math.Round(_box * 1.414);           // 쪽 한 장이 놓이는 정사각형 칸
            Size s = Shown(t);
            double ratio = s.Height / s.Width;
            double size = Math.Min(cell, cell / ratio);
            t.BoxW = Math.Round(size);
            t.BoxH = Math.Round(size * ratio);
            t.CellW = cell;
            t.CellH = cell;
            // Num is the position in the result list, not the source page number.
            t.Num = (i + 1).ToString();
            // 더한 파일의 쪽에는 출처 파일 이름을, 처음 PDF의 쪽에는 옮겨졌을 때 원래 쪽 번호를 보여 준다.
            t.Origin = t.DocIndex == 0 ? (t.Src != i ? "원래 " + (t.Src + 1) + "쪽" : " ")
                                                      : ShortName(t.DocIndex) + " · " + (t.Src + 1) + "쪽";
            // Rot 0 hides the rotation badge. Rot 1 shows 90° and Rot 3 shows 270°.
            t.RotVis = t.Rot % 4 == 0 ? Visibility.Collapsed : Visibility.Visible;
            t.RotText = (t.Rot % 4 * 90) + "°";

            // In split tabs, Keep means the page stays whole. So a cut line appears only on pages
            // that will be cut, and the result pill shows one of the two states.
            bool split = m == Mode.SplitH || m == Mode.SplitV;
            // 나누기 선은 자르는 쪽에만 보인다.
            t.LineV = m == Mode.SplitH && !t.Keep ? Visibility.Visible : Visibility.Collapsed;
            t.LineH = m == Mode.SplitV && !t.Keep ? Visibility.Visible : Visibility.Collapsed;
            t.KeptVis = split && t.Keep ? Visibility.Visible : Visibility.Collapsed;
            t.ResultVis = split ? Visibility.Visible : Visibility.Collapsed;
            // The tip describes what the next click does, so it states the opposite of the current
            // setting.
            if (split)
            {
                t.ResultText = t.Keep ? "그대로" : "→ 2쪽";
                t.ResultBg = t.Keep ? PillLightBg : PillDarkBg;
                t.ResultFg = t.Keep ? PillLightFg : PillDarkFg;
                t.Tip = t.Keep ? "누르면 빨간 선을 따라 두 쪽으로 자릅니다" : "누르면 이 쪽은 자르지 않습니다";
            }
            else
                t.Tip = "끌어서 옮기기 · Ctrl / Shift로 여러 쪽 고르기 · 오른쪽 클릭으로 돌리기 · 빼기";
        }

        private void ApplyBox()
        {
            if (_docs.Count == 0) return;
            // Numbering and origin labels come from each tile's index in _tiles, so this is rerun
            // after every reorder.
            for (int i = 0; i < _tiles.Count; i++) StyleTile(_tiles[i], i);
            foreach (var p in _pairs) SizePair(p);
        }

        private void BuildPairs()
        {
            // Pairs always take tiles 2k and 2k+1 of the current order, so moving one page shifts
            // every later pairing. A lone last tile forms a pair with B null. For example, 5 tiles
            // make the pairs (1,2), (3,4) and (5).
            _pairs.Clear();
            bool rev = ChkReverse.IsChecked == true;
            for (int i = 0; i < _tiles.Count; i += 2)
            {
                var p = new PairTile { A = _tiles[i], B = i + 1 < _tiles.Count ? _tiles[i + 1] : null, Reverse = rev };
                // Toggling a pair only redraws it and the hint. No undo step is pushed.
                p.KeepChanged = x => { _dirty = true; SizePair(x); UpdateHint(); };
                SizePair(p);
                _pairs.Add(p);
            }
        }

        private void SizePair(PairTile p)
        {
            // Worked case for the left-right tab with _box 130: the cell is 273×195. Two fused
            // 595×842 pages give sumW 1190 and sumH 842, and the usable width is 271. So fit =
            // min(271/1190, 195/842) ≈ 0.228, and each page draws at about 136×192 with a 2 px
            // line between them.
            bool mh = Current == Mode.MergeH;
            bool fused = !p.Keep;
            // 좌우로 합치면 넓은 칸, 위아래로 합치면 높은 칸
            double cellW = Math.Round(_box * (mh ? 2.1 : 1.5));
            double cellH = Math.Round(_box * (mh ? 1.5 : 2.1));

            Size sa = Shown(p.First);
            Size sb = p.Second != null ? Shown(p.Second) : new Size(0, 0);
            double sepGap = fused ? 2 : 16;      // 합친 면은 얇은 선, 합치지 않는 짝은 넓게 띄운다
            double sumW = mh ? sa.Width + sb.Width : Math.Max(sa.Width, sb.Width);
            double sumH = mh ? Math.Max(sa.Height, sb.Height) : sa.Height + sb.Height;
            double useW = cellW - (mh && p.Second != null ? sepGap : 0);
            double useH = cellH - (!mh && p.Second != null ? sepGap : 0);
            // Math.Max(1, …) keeps each divisor positive.
            double fit = Math.Min(useW / Math.Max(1, sumW), useH / Math.Max(1, sumH));

            p.Orient = mh ? Orientation.Horizontal : Orientation.Vertical;
            p.CellW = cellW;
            p.CellH = cellH;
            p.AW = Math.Round(sa.Width * fit);
            p.AH = Math.Round(sa.Height * fit);
            p.BW = Math.Round(sb.Width * fit);
            p.BH = Math.Round(sb.Height * fit);

            // 두 쪽 사이의 간격. 합치는 짝은 파란 선으로 잇는다
            p.SecondVis = p.Second != null ? Visibility.Visible : Visibility.Collapsed;
            // Without a second page the separator collapses. Otherwise it spans the pair's full
            // scaled height (left-right) or width (top-bottom).
            if (p.Second == null) { p.SepW = 0; p.SepH = 0; }
            else if (mh) { p.SepW = sepGap; p.SepH = Math.Round(sumH * fit); }
            else { p.SepW = Math.Round(sumW * fit); p.SepH = sepGap; }
            p.SepFill = fused && p.Second != null ? MergeLine : Brushes.Transparent;

            // The label uses A's place in _tiles, so a pair of tiles 3 and 4 reads "3 · 4"
            // whichever page reverse puts first.
            int i = _tiles.IndexOf(p.A);
            if (p.B == null) { p.Num = (i + 1).ToString(); p.ResultText = "혼자 남음"; p.ResultBg = PillLightBg; p.ResultFg = PillLightFg; p.Tip = "짝이 없어 그대로 둡니다"; }
            else
            {
                p.Num = (i + 1) + " · " + (i + 2);
                p.ResultText = fused ? "→ 1쪽" : "따로"; p.ResultBg = fused ? PillDarkBg : PillLightBg; p.ResultFg = fused ? PillDarkFg : PillLightFg;
                p.Tip = fused ? "누르면 이 짝은 합치지 않습니다" : "누르면 이 짝을 한 쪽으로 합칩니다";
            }
            p.ThumbsChanged();
        }

        /// <summary>같은 파일에서 온 잇닿은 쪽들을 뭉치 하나로 묶는다.</summary>
        private void BuildBlocks()
        {
            // Runs of equal DocIndex become one block. The same file split by other pages forms
            // two blocks, and two runs of one file join again once they are adjacent. For example,
            // docs 0,0,1,1,1,0 give blocks of 2, 3 and 1 pages.
            _blocks.Clear();
            // _box 130 gives a 195 px cell. The front sheet fits within 86% of it, about 168 px on
            // its long side.
            double box = Math.Round(_box * 1.5);
            int start = 0;
            var rng = new Random(7);    // 다시 만들 때마다 기울기가 바뀌지 않도록 같은 씨앗을 쓴다
            while (start < _tiles.Count)
            {
                int di = _tiles[start].DocIndex;
                // end is moved forward while the next tile comes from the same document, so
                // [start..end] is one run.
                int end = start;
                while (end + 1 < _tiles.Count && _tiles[end + 1].DocIndex == di) end++;
                var b = new BlockTile { DocIndex = di };
                for (int i = start; i <= end; i++) b.Members.Add(_tiles[i]);

                // Only the first member's size shapes the block, and only its thumbnail is drawn,
                // as NextToDraw shows.
                Size s = Shown(b.FirstTile);
                double r = s.Height / s.Width;
                double size = Math.Min(box * 0.86, box * 0.86 / r);
                b.BoxW = Math.Round(size);
                b.BoxH = Math.Round(size * r);
                b.CellW = box;
                b.CellH = box;

                // 쌓인 종이처럼 조금씩 기울인다 (뒤 장은 쪽이 여럿일 때만 보인다)
                b.Angle0 = Math.Round(rng.NextDouble() * 2 - 1, 1);
                // Angle0 lies within ±1°. Angle1 is 2.5–5° with a random sign. Angle2 leans the
                // other way at 0.6–1.2 times Angle1. The shifts lie within ±3 px.
                b.Angle1 = Math.Round(2.5 + rng.NextDouble() * 2.5, 1) * (rng.Next(2) == 0 ? 1 : -1);
                b.Angle2 = -b.Angle1 * (0.6 + rng.NextDouble() * 0.6);
                b.Shift1 = Math.Round(rng.NextDouble() * 6 - 3);
                b.Shift2 = Math.Round(rng.NextDouble() * 6 - 3);
                b.BackVis = b.Members.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                b.Name = _docNames[di];
                b.CountText = b.Members.Count + "쪽";
                // 파일 순서를 바꾸면 쪽 번호도 같이 바뀌므로, 결과에서 몇째 쪽인지 같이 쓴다.
                b.RangeText = "결과 " + (start + 1) + (end > start ? "~" + (end + 1) : "") + "쪽";
                b.Tip = _docNames[di] + ".pdf · 끌어서 파일 순서 바꾸기";
                _blocks.Add(b);
                // The next block starts right after this run.
                start = end + 1;
            }
        }

        private void UpdateHint()
        {
            string note;
            switch (Current)
            {
                case Mode.SplitH: note = "빨간 점선을 따라 왼쪽 · 오른쪽 두 쪽으로 자릅니다. 쪽을 누르면 자르지 않습니다."; break;
                case Mode.SplitV: note = "빨간 점선을 따라 위 · 아래 두 쪽으로 자릅니다. 쪽을 누르면 자르지 않습니다."; break;
                case Mode.MergeH: note = "두 쪽씩 왼쪽 · 오른쪽으로 붙입니다. 짝을 누르면 합치지 않습니다."; break;
                case Mode.MergeV: note = "두 쪽씩 위 · 아래로 붙입니다. 짝을 누르면 합치지 않습니다."; break;
                default: note = FileView ? "PDF 뭉치를 끌어서 파일 순서를 바꿉니다." : "쪽을 끌어서 순서를 바꿉니다. Ctrl · Shift로 여러 쪽."; break;
            }
            // The count comes from a full BuildOutput run, so it reflects splits, merges and
            // reverse exactly as a save would.
            Hint.Text = AppInfo.KeepWords(note + "  결과 " + BuildOutput().Count + "쪽");
        }

        private void UpdateButtons()
        {
            bool f = FileView;
            bool any = _tiles.Any(t => t.Selected);
            bool anyBlock = _blocks.Any(b => b.Selected);
            // Rotate and page delete follow the page selection. In the files view, delete follows
            // the block selection and needs at least two blocks, since one must remain.
            BtnRotL.IsEnabled = !f && any;
            BtnRotR.IsEnabled = !f && any;
            BtnDelete.IsEnabled = f ? anyBlock && _blocks.Count > 1 : any;
            BtnUndo.IsEnabled = _undo.Count > 0;
            BtnSave.IsEnabled = _tiles.Count > 0 && !_saving;
            // Splitting into files needs at least two pages.
            BtnSplitFiles.IsEnabled = _tiles.Count > 1 && !_saving;
            BtnSaveImages.IsEnabled = _tiles.Count > 0 && !_saving;
            BtnCompress.IsEnabled = _tiles.Count > 0 && !_saving;
        }

        /// <summary>지금 화면에 놓인 순서대로 출력 목록을 만든다 (합치기 모드는 짝 단위).</summary>
        private List<OutPage> BuildOutput()
        {
            // Output is built fresh from the tiles on each call. Nothing is cached, so each call
            // reflects the current order and flags.
            var list = new List<OutPage>();
            Mode mode = Current;
            // Merge tabs walk the tiles in steps of two. A kept pair or a lone last tile is copied
            // as separate pages, and any other pair becomes one merged page. For example, 5 tiles
            // with the middle pair kept give merged(1,2), 3, 4, 5: four pages.
            if (mode == Mode.MergeH || mode == Mode.MergeV)
            {
                bool rev = ChkReverse != null && ChkReverse.IsChecked == true;
                for (int i = 0; i < _tiles.Count; i += 2)
                {
                    EditTile a = _tiles[i], b = i + 1 < _tiles.Count ? _tiles[i + 1] : null;
                    if (b == null || a.KeepMerge)
                    {
                        list.Add(OutPage.Copy(a.Doc, a.Src, a.Rot % 4));
                        if (b != null) list.Add(OutPage.Copy(b.Doc, b.Src, b.Rot % 4));
                    }
                    else
                    {
                        // 역순이면 뒤 쪽을 왼쪽 · 위에 놓는다
                        EditTile first = rev ? b : a, second = rev ? a : b;
                        list.Add(OutPage.MergeOf(first.Doc, first.Src, first.Rot % 4, second.Doc, second.Src, second.Rot % 4, mode == Mode.MergeH));
                    }
                }
                return list;
            }
            // Split tabs add two halves for each page whose Keep is false. Other pages, and every
            // page in the organize tab, are copied whole. For example, 3 pages with one kept give
            // 5 output pages.
            foreach (EditTile t in _tiles)
            {
                if (mode == Mode.SplitH && !t.Keep)
                {
                    list.Add(OutPage.HalfOf(t.Doc, t.Src, t.Rot % 4, OutPage.Side.Left));
                    list.Add(OutPage.HalfOf(t.Doc, t.Src, t.Rot % 4, OutPage.Side.Right));
                }
                else if (mode == Mode.SplitV && !t.Keep)
                {
                    list.Add(OutPage.HalfOf(t.Doc, t.Src, t.Rot % 4, OutPage.Side.Top));
                    list.Add(OutPage.HalfOf(t.Doc, t.Src, t.Rot % 4, OutPage.Side.Bottom));
                }
                else list.Add(OutPage.Copy(t.Doc, t.Src, t.Rot % 4));
            }
            return list;
        }

        // ============================================================
        //  보이는 쪽만 그리기 (스크롤하면 따라 그린다)
        // ============================================================
        private void OnScroll(object sender, ScrollChangedEventArgs e) => Pump();

        /// <summary>쪽 사진 캐시 키 = 원본+돌리기 (칸 크기가 바뀌면 캐시를 비운다).</summary>
        private static long ThumbKeyOf(EditTile t) => ((long)t.DocIndex << 40) | ((long)t.Src << 2) | (t.Rot % 4);

        private double DeviceScale()
        {
            // M11 is the horizontal device scale, for example 1.5 at 150% display scaling. 1.0 is
            // used before the control is attached to a window.
            var s = PresentationSource.FromVisual(this);
            return s?.CompositionTarget == null ? 1.0 : s.CompositionTarget.TransformToDevice.M11;
        }

        /// <summary>보이는 영역(위아래 200px 여유)에 있으면 true.</summary>
        private bool Visible(FrameworkElement c)
        {
            if (c == null) return false;
            // TransformToAncestor throws when the container is not under Scroll, and that case is
            // read as not visible.
            try
            {
                Point p = c.TransformToAncestor(Scroll).Transform(new Point(0, 0));
                // The 200 px band above and below the viewport starts rendering pages just before
                // they scroll in.
                return p.Y + c.ActualHeight >= -200 && p.Y <= Scroll.ViewportHeight + 200;
            }
            catch { return false; }
        }

        private bool NeedsThumb(EditTile t)
        {
            if (t == null) return false;
            // The key packs DocIndex from bit 40, Src from bit 2 and Rot in the low two bits.
            // Document 1, page index 3, one turn gives (1<<40)|12|1. Tiles whose ThumbKey already
            // equals the key are up to date.
            long key = ThumbKeyOf(t);
            if (t.ThumbKey == key) return false;
            // A cache hit is applied here as a side effect, so NextToDraw walks past pages whose
            // image already exists without a render.
            if (_thumbs.TryGetValue(key, out BitmapSource got))
            {
                // 캐시에 이미 있으면 바로 켠다
                t.Thumb = got; t.ThumbKey = key; RefreshOwners(t);
                return false;
            }
            return true;
        }

        /// <summary>보이는 쪽 중에서 아직 사진이 없는 첫 쪽.</summary>
        private EditTile NextToDraw()
        {
            if (_docs.Count == 0) return null;
            // Scanning follows what is on screen: pairs in merge tabs, only each block's first
            // tile in the files view, and every tile otherwise. The first visible page needing an
            // image is returned, so drawing goes from top to bottom.
            if (IsMerge)
            {
                for (int i = 0; i < _pairs.Count; i++)
                    if (Visible(Pairs.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement))
                    {
                        if (NeedsThumb(_pairs[i].A)) return _pairs[i].A;
                        // B is null for a lone last tile, and NeedsThumb returns false for null.
                        if (NeedsThumb(_pairs[i].B)) return _pairs[i].B;
                    }
                return null;
            }
            if (FileView)
            {
                for (int i = 0; i < _blocks.Count; i++)
                    if (Visible(Blocks.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement)
                        && NeedsThumb(_blocks[i].FirstTile))
                        return _blocks[i].FirstTile;
                return null;
            }
            for (int i = 0; i < _tiles.Count; i++)
                if (Visible(Tiles.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement)
                    && NeedsThumb(_tiles[i])) return _tiles[i];
            return null;
        }

        private void RefreshOwners(EditTile t)
        {
            // Pairs and blocks show a tile's bitmap through their own properties, so they are told
            // to refresh when that tile's image changes.
            foreach (var p in _pairs) if (p.A == t || p.B == t) p.ThumbsChanged();
            // 파일 상자의 그림은 연속 묶음의 첫 쪽이다
            foreach (var b in _blocks) if (b.FirstTile == t) b.ThumbChanged();
        }

        private async void Pump()
        {
            if (_pumping) return;
            _pumping = true;
            try
            {
                // NextToDraw runs again after each render, so scrolling during a render changes
                // which page comes next.
                while (NextToDraw() is EditTile t)
                {
                    int gen = _gen;
                    // Page, rotation, key and document are copied before the await. The render
                    // then uses what the tile held when it was picked, even if the tile is rotated
                    // or removed meanwhile.
                    int src = t.Src;
                    int rot = t.Rot % 4;
                    long key = ThumbKeyOf(t);
                    PdfDoc doc = t.Doc;
                    // Bitmap width in device pixels: _box 130 at 150% scaling gives ceil(292.5) =
                    // 293.
                    int px = (int)Math.Ceiling(_box * 1.5 * DeviceScale());
                    BitmapSource bmp = null;
                    // A failed render leaves bmp null. The tiles still get the key below, so they
                    // are not picked again, and Pump does not loop on a page that keeps failing.
                    try { bmp = await Task.Run(() => doc.Render(src, px, rot, false)); } catch { }
                    // If Begin, End or Ctrl+wheel ran while this page rendered, _gen changed and
                    // the bitmap belongs to a closed document or an old cell size; it is dropped
                    // without touching tiles, and the loop picks its next page from the new state
                    // (a Pump posted meanwhile returned at once, since this one was running).
                    if (gen != _gen) continue;
                    // Only real bitmaps are cached.
                    if (bmp != null) _thumbs[key] = bmp;
                    // Every tile with this key is updated, because tiles rebuilt by Undo or
                    // repeated pages share the same key.
                    foreach (var x in _tiles.Where(x => ThumbKeyOf(x) == key))
                    {
                        x.Thumb = bmp;               // 같은 쪽을 가리키는 칸이 여럿이어도 전부 맞춘다
                        x.ThumbKey = key;
                        RefreshOwners(x);
                    }
                    bmp = null;
                }
            }
            finally { _pumping = false; }
        }

        // ============================================================
        //  칸 크기 바꾸기 (Ctrl + 휠)
        // ============================================================
        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel falls through to normal scrolling.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            // Each notch moves the cell by 20 px within 80–280. At 280, a further step up leaves
            // the size unchanged and returns without work.
            double nb = Math.Max(MinBox, Math.Min(MaxBox, _box + (e.Delta > 0 ? 20 : -20)));
            if (Math.Abs(nb - _box) < 0.5) return;
            _box = nb;
            // Cached bitmaps were made for the old size, so the cache is cleared and every tile's
            // key is reset to force a re-render; a render still running at the old size is dropped.
            _gen++;
            _thumbs.Clear();
            foreach (EditTile t in _tiles) t.ThumbKey = -1;
            Refresh();
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
        }

        // ============================================================
        //  쪽 정리: 선택 · 돌리기 · 순서 바꾸기(끌기 · 메뉴) · 빼기 · 되돌리기
        // ============================================================
        private void SaveUndo()
        {
            // A snapshot stores (DocIndex, Src, Rot, Keep, KeepMerge) per tile. Selection is not
            // part of it, so Undo rebuilds tiles unselected.
            _undo.Push(_tiles.Select(t => new[] { t.DocIndex, t.Src, t.Rot, t.Keep ? 1 : 0, t.KeepMerge ? 1 : 0 }).ToList());
            // Any change worth a snapshot is an edit, so dirtiness is set here rather than by each
            // caller.
            _dirty = true;
        }

        private void OnUndo(object sender, RoutedEventArgs e) => Undo();

        private void Undo()
        {
            // An empty stack leaves everything as it is.
            if (_undo.Count == 0) return;
            List<int[]> snap = _undo.Pop();
            _tiles.Clear();
            foreach (int[] s in snap)
            {
                // New tile objects are built from the snapshot, so thumbnails are not carried
                // over. Pump draws them again or NeedsThumb takes them from the cache.
                EditTile t = NewTile(s[0], s[1], s[2]);
                t.KeepMerge = s[4] != 0;
                _tiles.Add(t);
                // Keep is assigned after the tile is in the list, unlike KeepMerge. So if the
                // setter calls the KeepChanged callback from NewTile, its index lookup finds the
                // tile.
                t.Keep = s[3] != 0;
            }
            _anchor = -1;
            // While steps remain, the edit matches neither the original nor a saved file, so it
            // stays unsaved. With the undo stack emptied, the edit counts as clean only if no extra
            // documents are still loaded; added PDFs stay in _docs even after undo removes their
            // pages, so the state is left dirty when _docs holds more than the owned base.
            _dirty = _undo.Count > 0 || _docs.Count > (_ownsFirst ? 0 : 1);
            // Refresh rebuilds pairs and blocks from the restored order and restyles every tile.
            Refresh();
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
            Say("되돌렸습니다", "StIdle");
        }

        private void OnRotateLeft(object sender, RoutedEventArgs e) => RotateSelected(3);
        private void OnRotateRight(object sender, RoutedEventArgs e) => RotateSelected(1);

        /// <summary>
        /// quarter is 1 for right and 3 for left. Adding 3 modulo 4 is one step back, so a page at
        /// Rot 0 turned left becomes 3.
        /// </summary>
        private void RotateSelected(int quarter)
        {
            List<EditTile> sel = _tiles.Where(t => t.Selected).ToList();
            if (sel.Count == 0) return;
            SaveUndo();
            foreach (EditTile t in sel) t.Rot = (t.Rot + quarter) % 4;
            Refresh();
            // Pump is called at once, since the rotated tiles now have new keys and need images.
            Pump();
            Say(sel.Count + "쪽을 " + (quarter == 3 ? "왼쪽" : "오른쪽") + "으로 돌렸습니다", "StIdle");
        }

        private void OnDelete(object sender, RoutedEventArgs e) => DeleteSelected();

        private void DeleteSelected()
        {
            // In the files view, deleting a block removes all its member pages.
            List<EditTile> sel = FileView
                ? _blocks.Where(b => b.Selected).SelectMany(b => b.Members).ToList()
                : _tiles.Where(t => t.Selected).ToList();
            if (sel.Count == 0) return;
            // Removing every page is refused, so the list never becomes empty this way. The check
            // runs before the snapshot, so a refusal leaves no undo step.
            if (sel.Count >= _tiles.Count)
            {
                MessageDialog.Show(Window.GetWindow(this), "모두 뺄 수는 없습니다", "적어도 한 쪽은 남아 있어야 합니다.");
                return;
            }
            SaveUndo();
            foreach (EditTile t in sel) _tiles.Remove(t);
            _anchor = -1;
            Refresh();
            Pump();
            Say(sel.Count + "쪽을 뺐습니다 · 되돌리려면 Ctrl+Z", "StIdle");
        }

        private void SelectAll()
        {
            // Other tabs have no selection, so Ctrl+A does nothing there.
            if (Current != Mode.Organize) return;
            if (FileView) foreach (BlockTile b in _blocks) b.Selected = true;
            else foreach (EditTile t in _tiles) t.Selected = true;
            UpdateButtons();
        }

        private void ClearSel()
        {
            foreach (EditTile t in _tiles) t.Selected = false;
            foreach (BlockTile b in _blocks) b.Selected = false;
            UpdateButtons();
        }

        /// <summary>메인 창에서 넘어온 키. 처리했으면 true.</summary>
        internal bool HandleKey(KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool organize = Current == Mode.Organize;
            // Delete, Ctrl+Z and Ctrl+O act only in the organize tab. Ctrl+A is still consumed in
            // other tabs, and Ctrl+S saves from any tab.
            if (e.Key == Key.Delete && organize) { DeleteSelected(); return true; }
            if (ctrl && e.Key == Key.Z && organize) { Undo(); return true; }
            if (ctrl && e.Key == Key.A) { SelectAll(); return true; }
            if (ctrl && e.Key == Key.S) { Save(); return true; }
            if (ctrl && e.Key == Key.O && organize) { AddPdf(); return true; }
            // Escape first clears a selection. Only when nothing is selected does it try to leave
            // the edit screen.
            if (e.Key == Key.Escape)
            {
                if (_tiles.Any(t => t.Selected) || _blocks.Any(b => b.Selected)) ClearSel();
                else TryClose();
                return true;
            }
            // Unhandled keys return false so the caller can process them.
            return false;
        }

        /// <summary>새로 더하는 PDF가 들어갈 자리: 선택한 것 중 가장 뒤 + 1 (선택이 없으면 맨 뒤).</summary>
        private int InsertPointFromSelection()
        {
            if (FileView)
            {
                BlockTile b = _blocks.LastOrDefault(x => x.Selected);
                // In the files view the point is after the last page of the last selected block.
                // In the pages view, selecting pages 2 and 5 (indexes 1 and 4) gives 5, right
                // after page 5.
                return b == null ? _tiles.Count : _tiles.IndexOf(b.Members[b.Members.Count - 1]) + 1;
            }
            int last = -1;
            for (int i = 0; i < _tiles.Count; i++) if (_tiles[i].Selected) last = i;
            return last < 0 ? _tiles.Count : last + 1;
        }

        private void OnAddPdf(object sender, RoutedEventArgs e) => AddPdf();

        private void AddPdf()
        {
            var dlg = new OpenFileDialog
            {
                Title = "더할 PDF · 그림 고르기 (여러 개 가능)",
                Filter = "PDF · 그림 (*.pdf, *.jpg, *.png …)|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"
                    + "|PDF 파일 (*.pdf)|*.pdf|그림 파일|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
                Multiselect = true
            };
            // The dialog starts in the folder of the first document. A path the dialog rejects is
            // ignored.
            if (_docDirs.Count > 0)
                try { dlg.InitialDirectory = _docDirs[0]; } catch { }
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // The insert point is read after the dialog closes, from the selection at that moment.
            AddFiles(dlg.FileNames, InsertPointFromSelection());
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only existing PDF or image files count, and while saving the drop is refused.
            string[] files = DroppedPdfs(e);
            e.Effects = files.Length > 0 && !_saving ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            // Outside the organize tab no slot is tracked, and a drop appends at the end.
            if (files.Length == 0 || Current != Mode.Organize) { _fileDrop = -1; return; }
            if (FileView)
            {
                int s = DropSlot(Blocks, _blocks.Count, e.GetPosition(Blocks));
                // A block slot maps to the first page of that block, so a drop before a block goes
                // in front of its pages. A slot past the last block means the end.
                _fileDrop = s < 0 ? _tiles.Count : (s >= _blocks.Count ? _tiles.Count : _tiles.IndexOf(_blocks[s].Members[0]));
            }
            else _fileDrop = DropSlot(Tiles, _tiles.Count, e.GetPosition(Tiles));
        }

        private void OnDragLeave(object sender, DragEventArgs e) => DropBar.Visibility = Visibility.Collapsed;

        private void OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            DropBar.Visibility = Visibility.Collapsed;
            string[] files = DroppedPdfs(e);
            if (files.Length == 0) return;
            // The slot from the last DragOver is used only in organize. It is reset so a later
            // drop does not reuse it.
            int at = Current == Mode.Organize && _fileDrop >= 0 ? _fileDrop : _tiles.Count;
            _fileDrop = -1;
            AddFiles(files, at);
        }

        private static string[] DroppedPdfs(DragEventArgs e)
        {
            // Drags without file paths give an empty array, which the drag handlers read as
            // "nothing to accept".
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return new string[0];
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files)) return new string[0];
            return files.Where(f => (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || ImagePdf.IsImage(f))
                                    && File.Exists(f)).ToArray();
        }

        internal async void AddFiles(IEnumerable<string> files, int insertAt)
        {
            // Refused during a save. insertAt is clamped to 0..Count, so an old index from a drop
            // or menu still lands inside the list.
            if (_saving) return;
            Window owner = Window.GetWindow(this);
            insertAt = Math.Max(0, Math.Min(_tiles.Count, insertAt));
            int added = 0, at = insertAt;
            // 잇달아 고른 그림 여러 장은 한 묶음으로 모아 PDF 하나로 만든다.
            var plan = new List<List<string>>();
            // Consecutive images form one group and become one PDF, and any PDF breaks the run.
            // For example, a.jpg, b.png, c.pdf, d.jpg give the groups [a, b], [c], [d].
            foreach (string f in files)
            {
                if (ImagePdf.IsImage(f) && plan.Count > 0 && ImagePdf.IsImage(plan[plan.Count - 1][0]))
                    plan[plan.Count - 1].Add(f);
                else plan.Add(new List<string> { f });
            }
            foreach (List<string> group in plan)
            {
                string f = group[0];
                string name = Path.GetFileNameWithoutExtension(f);
                string dir = Path.GetDirectoryName(f);
                PdfDoc doc = null;
                string pw = null;
                // 그림은 임시 PDF로 바꾸어 같은 길로 PdfDoc에 넣는다.
                if (ImagePdf.IsImage(f))
                {
                    // Each image group gets a unique temp file in a shared folder. The file is
                    // added to _tempFiles only after it is written.
                    string tmp = Path.Combine(Path.GetTempPath(), "pidief-img", Guid.NewGuid().ToString("N") + ".pdf");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                        Say("그림을 PDF로 만드는 중...", "StWarn");
                        Action<int, int> prog = (d, t) =>
                            Dispatcher.BeginInvoke(new Action(() => Say("그림을 PDF로 만드는 중... " + d + " / " + t, "StWarn")));
                        // Conversion runs on a worker task. Progress is posted back with
                        // BeginInvoke so Say runs on the UI thread.
                        await Task.Run(() => ImagePdf.Make(group, tmp, prog));
                        _tempFiles.Add(tmp);
                        doc = await PdfDoc.OpenAsync(tmp, null);
                        // The block name is the first image's name, or a count when the group has
                        // several images.
                        if (group.Count > 1) name = "그림 " + group.Count + "장";
                    }
                    catch (Exception ex)
                    {
                        // On failure the temp file is removed and the loop goes on with the next
                        // group, so one bad image does not stop the others.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        Say("그림을 넣지 못했습니다", "StErr");
                        MessageDialog.Show(owner, "그림을 넣지 못했습니다", ex.Message);
                        continue;
                    }
                }
                // Image groups already have doc set and skip this loop. For a PDF, each
                // password-protected attempt prompts again, passing whether pw was already set. A
                // null answer skips the file, and any other error shows a message and skips it
                // too.
                while (doc == null)
                {
                    try { doc = await PdfDoc.OpenAsync(f, pw); }
                    catch (PdfOpenException ex) when (ex.NeedsPassword)
                    {
                        string input = PasswordDialog.Ask(owner, Path.GetFileName(f), pw != null);
                        if (input == null) break;
                        pw = input;
                    }
                    catch (Exception ex) { MessageDialog.Show(owner, "더하지 못했습니다", Path.GetFileName(f) + "\n\n" + ex.Message); break; }
                }
                if (doc != null)
                {
                    // Only the first successful file pushes a snapshot, so one Undo takes out
                    // every page this call inserted.
                    if (added == 0) SaveUndo();
                    // The new document is appended, never inserted, so existing DocIndex values
                    // and thumbnail keys stay valid.
                    _docs.Add(doc);
                    _docNames.Add(name);
                    _docDirs.Add(dir);
                    int di = _docs.Count - 1;
                    // Pages may have been taken out while this file opened, so the insert point
                    // is kept inside the list.
                    at = Math.Min(at, _tiles.Count);
                    // Pages go in at the running insert point, so files keep their chosen order.
                    // For example, insertAt 2 with files of 3 and 2 pages fills indexes 2–4, then
                    // 5–6.
                    for (int i = 0; i < doc.PageCount; i++) _tiles.Insert(at++, NewTile(di, i, 0));
                    added += doc.PageCount;
                    // Reset so the next file starts without the previous file's password.
                    pw = null;
                }
            }
            // If nothing opened, the tab and selection stay as they were.
            if (added == 0) return;
            _dirty = true;
            TabOrganize.IsChecked = true;
            ClearSel();
            // Selects the newly inserted pages, bounded by the list end.
            for (int i = insertAt; i < insertAt + added && i < _tiles.Count; i++) _tiles[i].Selected = true;
            Refresh();
            // Refresh rebuilt the blocks, so block selection is set afterwards from the selected
            // member pages.
            if (FileView)
            {
                foreach (var b in _blocks)
                    b.Selected = b.Members.Any(m => m.Selected);
            }
            UpdateButtons();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ItemsControl host = FileView ? Blocks : Tiles;
                // In the pages view the first new page is scrolled into view. In the files view it
                // is the first selected block.
                int idx = FileView ? _blocks.ToList().FindIndex(b => b.Selected) : insertAt;
                var c = idx >= 0 ? host.ItemContainerGenerator.ContainerFromIndex(idx) as FrameworkElement : null;
                if (c != null) c.BringIntoView();
                Pump();
            }), DispatcherPriority.Background);
            // The message names the place: nothing when the list holds only the new pages, then
            // the end, the front, or after page insertAt. For example, 4 pages added at 3 into 10
            // existing pages read as after page 3.
            Say(added + "쪽을 " + (_tiles.Count == added ? "" : insertAt >= _tiles.Count - added ? "맨 뒤에 " : insertAt == 0 ? "맨 앞에 " : insertAt + "쪽 뒤에 ")
                + "넣었습니다", "StOk");
        }

        // ============================================================
        //  끌어서 순서 바꾸기
        // ============================================================
        private int DropSlot(ItemsControl host, int count, Point p)
        {
            // 가장 가까운 칸을 찾아 그 앞이나 뒤에 끼워 넣는다 (칸 사이 여백에 놓아도 됨)
            int best = -1;
            // Each realized container's box is measured in host coordinates and scored by its
            // distance from the pointer. The score is vertical distance times 1000 plus horizontal
            // distance, so the nearest row wins first and then the nearest tile in it.
            double bestDist = double.MaxValue;
            Rect hit = Rect.Empty;
            for (int i = 0; i < count; i++)
            {
                var c = host.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                if (c == null) continue;
                Rect r;
                try { r = new Rect(c.TranslatePoint(new Point(0, 0), host), new Size(c.ActualWidth, c.ActualHeight)); }
                catch { continue; }
                // dx and dy are zero when the pointer lies inside the box along that axis.
                double dx = p.X < r.Left ? r.Left - p.X : (p.X > r.Right ? p.X - r.Right : 0);
                double dy = p.Y < r.Top ? r.Top - p.Y : (p.Y > r.Bottom ? p.Y - r.Bottom : 0);
                // For example, a tile in the next row 5 px away scores at least 5000, while a tile
                // in the pointer's row 40 px away scores 40 and is chosen.
                double d = dy * 1000 + dx;
                if (d < bestDist) { bestDist = d; best = i; hit = r; }
            }
            // With no realized container, the bar is hidden and count, the end slot, is returned.
            if (best < 0) { DropBar.Visibility = Visibility.Collapsed; return count; }
            // A point right of the tile's middle inserts after it. The returned slot indexes the
            // list as it is before anything moves.
            bool after = p.X > hit.Left + hit.Width / 2;

            // 삽입선
            Point org = host.TranslatePoint(new Point(0, 0), (UIElement)DropBar.Parent);
            // The bar sits on DropBar's parent Canvas, offset by where the host lies inside it. It
            // is drawn 2 px left of the chosen edge and trimmed 8 px at top and bottom, but never
            // shorter than 10 px.
            Canvas.SetLeft(DropBar, org.X + (after ? hit.Right : hit.Left) - 2);
            Canvas.SetTop(DropBar, org.Y + hit.Top + 8);
            DropBar.Height = Math.Max(10, hit.Height - 16);
            DropBar.Visibility = Visibility.Visible;
            return after ? best + 1 : best;
        }

        private T ItemFrom<T>(object source, ItemsControl host) where T : class
        {
            var d = source as DependencyObject;
            // Walks up from the clicked element until one has a T as DataContext. It stops at the
            // host, so clicks on empty space return null.
            while (d != null && d != host)
            {
                if (d is FrameworkElement fe && fe.DataContext is T t) return t;
                // Text elements such as Run are not Visuals, so their parent is taken from the
                // logical tree instead.
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            EditTile t = ItemFrom<EditTile>(e.OriginalSource, Tiles);
            Scroll.Focus();
            // In split tabs a click only toggles cut or keep for that page, and no selection or
            // drag starts.
            if (IsSplit)
            {
                if (t != null) t.Keep = !t.Keep;   // 누를 때마다 자르기 · 그대로를 바꾼다
                e.Handled = true;
                return;
            }
            // A click on empty space clears the selection.
            if (t == null) { ClearSel(); return; }
            int i = _tiles.IndexOf(t);
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Recorded before the click changes the selection. OnUp uses it to narrow a
            // multi-selection only when an already-selected page was pressed and not dragged.
            _clickedSelected = t.Selected;
            // Shift selects the range from the anchor to this page, keeping other selected pages
            // only when Ctrl is also held. The anchor itself does not move.
            if (shift && _anchor >= 0)
            {
                int a = Math.Min(_anchor, i), b = Math.Max(_anchor, i);
                for (int j = 0; j < _tiles.Count; j++)
                    _tiles[j].Selected = (j >= a && j <= b) || (ctrl && _tiles[j].Selected);
            }
            else if (ctrl)
            {
                t.Selected = !t.Selected;
                _anchor = i;
            }
            else
            {
                // A plain click on a selected page keeps the whole selection, so the group can be
                // dragged.
                if (!t.Selected)
                {
                    foreach (EditTile x in _tiles) x.Selected = false;
                    t.Selected = true;
                }
                _anchor = i;
            }
            UpdateButtons();
            _pressed = true;
            _dragging = false;
            _downTile = t;
            _downPt = e.GetPosition(Tiles);
            // Capture keeps move and up events coming even when the pointer leaves the list during
            // a drag.
            Tiles.CaptureMouse();
            e.Handled = true;
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!_pressed || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(Tiles);
            if (!_dragging)
            {
                // Movement under 6 px on both axes is still a click.
                if (Math.Abs(p.X - _downPt.X) < 6 && Math.Abs(p.Y - _downPt.Y) < 6) return;
                if (_downTile == null || !_downTile.Selected) return;   // 고르지 않은 쪽은 끌지 않는다
                _dragging = true;
                Tiles.Cursor = Cursors.SizeAll;
            }
            // Scrolling happens before the slot is found, so the slot matches the new scroll
            // position.
            AutoScroll(e);
            // The slot is recomputed on every move, and OnUp uses the last one.
            _dropIndex = DropSlot(Tiles, _tiles.Count, p);
        }

        private void AutoScroll(MouseEventArgs e)
        {
            Point p = e.GetPosition(Scroll);
            // Within 30 px of the top or bottom edge, each mouse move scrolls 24 px that way. With
            // the pointer still, nothing scrolls.
            if (p.Y < 30) Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset - 24);
            else if (p.Y > Scroll.ViewportHeight - 30) Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + 24);
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!_pressed) return;
            _pressed = false;
            Tiles.ReleaseMouseCapture();
            Tiles.Cursor = null;
            DropBar.Visibility = Visibility.Collapsed;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // A drag ends with a move to the last slot found.
            if (_dragging)
            {
                _dragging = false;
                if (_dropIndex >= 0) MoveSelected(_dropIndex);
            }
            else if (!ctrl && !shift && _downTile != null && _clickedSelected)
            {
                // 여럿을 누르고 놓기만 한 경우: 이 쪽만 남긴다
                foreach (EditTile t in _tiles) t.Selected = (t == _downTile);
                UpdateButtons();
            }
            // Cleared so the next press starts without a stale slot.
            _dropIndex = -1;
            e.Handled = true;
        }

        /// <summary>선택한 쪽들을 지금 있는 순서를 유지한 채 insertAt(원래 배열 기준) 앞으로 옮긴다.</summary>
        private void MoveSelected(int insertAt)
        {
            // The selected pages keep their current relative order as they move.
            var moving = _tiles.Where(t => t.Selected).ToList();
            if (moving.Count == 0) return;
            // insertAt counts positions in the list before the move.
            int selectedBefore = _tiles.Take(insertAt).Count(t => t.Selected);
            // Selected pages before insertAt leave the list, so the slot shifts left by their
            // count. With pages a b c d e, b and d selected and insertAt 5, newIndex is 3 and the
            // order becomes a c e b d. With insertAt 1 it becomes a b d c e.
            int newIndex = insertAt - selectedBefore;        // 새 배열에서의 위치

            var rest = _tiles.Where(t => !t.Selected).ToList();
            rest.InsertRange(Math.Max(0, Math.Min(rest.Count, newIndex)), moving);
            // When nothing changes, no undo step is pushed and nothing is marked dirty.
            if (rest.SequenceEqual(_tiles)) return;          // 제자리
            SaveUndo();
            _tiles.Clear();
            foreach (EditTile t in rest) _tiles.Add(t);
            // The anchor moves to the first moved page, so a following Shift-click extends from
            // there.
            _anchor = _tiles.IndexOf(moving[0]);
            // The tile objects are kept, so only restyling is needed for the new numbers and
            // origin labels, not new thumbnails.
            ApplyBox();
            UpdateButtons();
            UpdateHint();
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
            Say(moving.Count + "쪽을 옮겼습니다", "StIdle");
        }

        private ContextMenu NewMenu() => new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14, PlacementTarget = this };

        private void OnRightDown(object sender, MouseButtonEventArgs e)
        {
            EditTile t = ItemFrom<EditTile>(e.OriginalSource, Tiles);
            e.Handled = true;
            var menu = NewMenu();
            // In split tabs the menu only offers cut or keep for this page and for all pages.
            if (IsSplit)
            {
                if (t != null)
                {
                    EditTile snap = t;
                    AddItem(menu, snap.Keep ? "이 쪽 자르기" : "이 쪽은 자르지 않기", () => snap.Keep = !snap.Keep);
                    menu.Items.Add(new Separator());
                }
                AddItem(menu, "모두 자르기", () => SetAllKeep(false));
                AddItem(menu, "모두 자르지 않기", () => SetAllKeep(true));
                menu.IsOpen = true;
                return;
            }
            // A right-click on empty space offers adding at the end and selecting all. The
            // selection is cleared first, so the insert point becomes the end.
            if (t == null)
            {
                AddItem(menu, "맨 뒤에 PDF 더하기…", () => { ClearSel(); AddPdf(); }, "Ctrl+O");
                AddItem(menu, "모두 고르기", SelectAll, "Ctrl+A");
                menu.IsOpen = true;
                return;
            }
            // A right-click on an unselected page selects just that page. On a selected page the
            // selection is kept, so the menu items act on all of it.
            if (!t.Selected)
            {
                foreach (EditTile x in _tiles) x.Selected = (x == t);
                _anchor = _tiles.IndexOf(t);
            }
            UpdateButtons();
            int selCount = _tiles.Count(x => x.Selected);
            string target = selCount > 1 ? "고른 " + selCount + "쪽" : "이 쪽";

            AddItem(menu, "왼쪽으로 돌리기", () => RotateSelected(3));
            AddItem(menu, "오른쪽으로 돌리기", () => RotateSelected(1));
            menu.Items.Add(new Separator());
            AddItem(menu, target + " 맨 앞으로", () => MoveSelected(0));
            // MoveSelected(Count) sends the pages to the end, and MoveSelected(0) to the front.
            AddItem(menu, target + " 맨 뒤로", () => MoveSelected(_tiles.Count));
            menu.Items.Add(new Separator());
            AddItem(menu, "이 뒤에 PDF 더하기…", AddPdf, "Ctrl+O");
            AddItem(menu, target + "만 새 PDF로 저장…", SaveSelectedPages);
            AddItem(menu, target + "만 그림으로 저장…", SaveSelectedImages);
            menu.Items.Add(new Separator());
            AddItem(menu, "모두 고르기", SelectAll, "Ctrl+A");
            // Disabled when every page is selected, matching the refusal in DeleteSelected.
            AddItem(menu, target + " 빼기", DeleteSelected, "Delete", selCount < _tiles.Count);
            menu.IsOpen = true;
        }

        private void OnPairRightDown(object sender, MouseButtonEventArgs e)
        {
            PairTile p = ItemFrom<PairTile>(e.OriginalSource, Pairs);
            e.Handled = true;
            var menu = NewMenu();
            // Only pairs with CanToggle get their own item. The all-pairs items and the reverse
            // switch are always offered.
            if (p != null && p.CanToggle)
            {
                PairTile snap = p;
                AddItem(menu, snap.Keep ? "이 짝 합치기" : "이 짝은 합치지 않기", () => snap.Keep = !snap.Keep);
                menu.Items.Add(new Separator());
            }
            // These set Keep on each pair directly, and no undo step is pushed.
            AddItem(menu, "모두 합치기", () => { foreach (var x in _pairs) x.Keep = false; });
            AddItem(menu, "모두 합치지 않기", () => { foreach (var x in _pairs) x.Keep = true; });
            menu.Items.Add(new Separator());
            AddItem(menu, ChkReverse.IsChecked == true ? "역순 끄기" : "역순 켜기 (뒤 쪽을 왼쪽 · 위에)",
                () => ChkReverse.IsChecked = ChkReverse.IsChecked != true);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Used by the split-tab menu. It changes each tile's Keep with no undo step.
        /// </summary>
        private void SetAllKeep(bool keep) { foreach (var t in _tiles) t.Keep = keep; }

        private async void SaveSelectedPages()
        {
            List<EditTile> sel = _tiles.Where(t => t.Selected).ToList();
            if (sel.Count == 0) return;
            // Exports only the selected pages, whole and with their rotation, ignoring split or
            // merge settings. markClean is false because the full edit is still unsaved.
            await SaveAs(sel.Select(t => OutPage.Copy(t.Doc, t.Src, t.Rot % 4)).ToList(), "_" + sel.Count + "쪽", false, false);
        }

        private static void AddItem(ContextMenu m, string text, Action act, string key = null, bool enabled = true)
        {
            var it = new MenuItem { Header = text, InputGestureText = key ?? "", IsEnabled = enabled };
            // A click runs the stored action. key is only display text; the shortcut itself is
            // handled by HandleKey.
            it.Click += (s, e) => act();
            m.Items.Add(it);
        }

        private void OnPairDown(object sender, MouseButtonEventArgs e)
        {
            PairTile p = ItemFrom<PairTile>(e.OriginalSource, Pairs);
            Scroll.Focus();
            // A left click on a pair toggles merge or keep at once. This view has no drag.
            if (p != null && p.CanToggle) p.Keep = !p.Keep;
            e.Handled = true;
        }

        // ============================================================
        //  파일 순서 바꾸기 (끌거나 메뉴)
        // ============================================================
        private void OnBlockDown(object sender, MouseButtonEventArgs e)
        {
            BlockTile b = ItemFrom<BlockTile>(e.OriginalSource, Blocks);
            Scroll.Focus();
            // 누른 뭉치만 고른다
            foreach (BlockTile x in _blocks) x.Selected = (x == b);
            UpdateButtons();
            // A click on empty space has already deselected every block above.
            if (b == null) return;
            _downBlock = b;
            _bPressed = true;
            _bDragging = false;
            _downPt = e.GetPosition(Blocks);
            // Capture keeps block drag events coming while the pointer leaves the list.
            Blocks.CaptureMouse();
            e.Handled = true;
        }

        private void OnBlockMove(object sender, MouseEventArgs e)
        {
            if (!_bPressed || e.LeftButton != MouseButtonState.Pressed) return;
            Point p = e.GetPosition(Blocks);
            if (!_bDragging)
            {
                // No selection check is needed here, because the press already selected this
                // block.
                if (Math.Abs(p.X - _downPt.X) < 6 && Math.Abs(p.Y - _downPt.Y) < 6) return;
                _bDragging = true;
                Blocks.Cursor = Cursors.SizeAll;
            }
            AutoScroll(e);
            _blockDrop = DropSlot(Blocks, _blocks.Count, p);
        }

        private void OnBlockUp(object sender, MouseButtonEventArgs e)
        {
            if (!_bPressed) return;
            _bPressed = false;
            Blocks.ReleaseMouseCapture();
            Blocks.Cursor = null;
            DropBar.Visibility = Visibility.Collapsed;
            // Slots index _blocks as it was before the move, which is what MoveBlock expects.
            if (_bDragging && _downBlock != null && _blockDrop >= 0) { _bDragging = false; MoveBlock(_downBlock, _blockDrop); }
            _bDragging = false;
            _blockDrop = -1;
            e.Handled = true;
        }

        private void OnBlockRightDown(object sender, MouseButtonEventArgs e)
        {
            BlockTile b = ItemFrom<BlockTile>(e.OriginalSource, Blocks);
            e.Handled = true;
            var menu = NewMenu();
            if (b == null)
            {
                AddItem(menu, "맨 뒤에 PDF 더하기…", () => { ClearSel(); AddPdf(); }, "Ctrl+O");
                menu.IsOpen = true;
                return;
            }
            foreach (BlockTile x in _blocks) x.Selected = (x == b);
            UpdateButtons();
            // Menu moves use MoveBlock slots counted in the current order. One step back is slot
            // i+2, because slot i+1 is the block's own place. With blocks X Y Z, moving X back
            // uses slot 2 and gives Y X Z.
            int i = _blocks.IndexOf(b);
            int n = _blocks.Count;
            AddItem(menu, "맨 앞으로", () => MoveBlock(b, 0), null, i > 0);
            AddItem(menu, "앞으로 한 칸", () => MoveBlock(b, i - 1), null, i > 0);
            AddItem(menu, "뒤로 한 칸", () => MoveBlock(b, i + 2), null, i < n - 1);
            AddItem(menu, "맨 뒤로", () => MoveBlock(b, n), null, i < n - 1);
            menu.Items.Add(new Separator());
            AddItem(menu, "이 파일의 쪽 보기", () => ShowBlockPages(b));
            AddItem(menu, "이 뒤에 PDF 더하기…", AddPdf, "Ctrl+O");
            // Saves only this block's pages, each copied whole with its rotation.
            AddItem(menu, "이 뭉치만 새 PDF로 저장…", async () =>
                await SaveAs(b.Members.Select(t => OutPage.Copy(t.Doc, t.Src, t.Rot % 4)).ToList(), "_" + b.Members.Count + "쪽", false, false));
            menu.Items.Add(new Separator());
            AddItem(menu, "이 뭉치 빼기", DeleteSelected, "Delete", n > 1);
            menu.IsOpen = true;
        }

        /// <summary>이 파일의 쪽들을 고른 채로 쪽 보기로 바꾼다.</summary>
        private void ShowBlockPages(BlockTile b)
        {
            var members = b.Members.ToList();
            RbPages.IsChecked = true;           // OnViewSwitch에서 ClearSel과 Refresh를 함께 한다
            foreach (EditTile t in _tiles) t.Selected = members.Contains(t);
            // The anchor is the file's first page. The deferred call scrolls to it once the page
            // list has its containers.
            _anchor = _tiles.IndexOf(members[0]);
            UpdateButtons();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var c = Tiles.ItemContainerGenerator.ContainerFromIndex(_anchor) as FrameworkElement;
                if (c != null) c.BringIntoView();
                Pump();
            }), DispatcherPriority.Background);
        }

        private void MoveBlock(BlockTile b, int slot)
        {
            int i = _blocks.IndexOf(b);
            // Slot i and slot i+1 both mean the block's current place, so there is no change and
            // no undo step.
            if (i < 0 || slot == i || slot == i + 1) return;
            var order = _blocks.ToList();
            order.RemoveAt(i);
            // Removing the block first shifts later slots by one. With blocks X Y Z and X sent to
            // slot 3, X is removed and inserted at 2, giving Y Z X.
            order.Insert(slot > i ? slot - 1 : slot, b);
            SaveUndo();
            // The page list is rebuilt from the new block order, keeping each block's inner order.
            List<EditTile> tiles = order.SelectMany(x => x.Members).ToList();
            _tiles.Clear();
            foreach (EditTile t in tiles) _tiles.Add(t);
            ApplyBox();
            // BuildBlocks regroups by adjacency, so a move that brings two runs of the same file
            // together makes them one block. Blocks [A, B, A] with B moved to the end become [A,
            // B].
            BuildBlocks();
            // Selection is found again through the moved block's first page, since the old
            // BlockTile objects were replaced.
            foreach (BlockTile x in _blocks) x.Selected = x.Members.Contains(b.FirstTile);
            UpdateButtons();
            UpdateHint();
            Dispatcher.BeginInvoke(new Action(Pump), DispatcherPriority.Background);
            Say(b.Name + " (" + b.Members.Count + "쪽)를 옮겼습니다", "StIdle");
        }

        // ============================================================
        //  저장 · 되돌리기
        // ============================================================
        private string Suffix()
        {
            switch (Current)
            {
                case Mode.SplitH: case Mode.SplitV: return "_나누기";
                case Mode.MergeH: case Mode.MergeV: return "_합치기";
                // In organize, the suffix depends only on how many documents are loaded, even if
                // the extra ones no longer have pages.
                default: return _docs.Count > 1 ? "_합본" : "_정리";
            }
        }

        private void OnSave(object sender, RoutedEventArgs e) => Save();

        /// <summary>
        /// Ctrl+S and the save button come here, and askOpen lets the user open the result.
        /// </summary>
        private async void Save() => await SaveResult(true);

        /// <summary>
        /// TryClose calls this with askOpen false. markClean is true because the whole edit is
        /// written.
        /// </summary>
        internal Task<bool> SaveResult(bool askOpen) => SaveAs(BuildOutput(), Suffix(), askOpen, true);

        /// <summary>
        /// Returns true only when a file was written. Cancelling the dialog, a blocked path or a
        /// failed write returns false, which TryClose treats as staying.
        /// </summary>
        private async Task<bool> SaveAs(List<OutPage> pages, string suffix, bool askOpen, bool markClean)
        {
            // With nothing to save, or a save already running, it returns false without a dialog.
            if (_docs.Count == 0 || _saving || pages.Count == 0) return false;
            Window owner = Window.GetWindow(this);
            // The default name is the first document's name plus the suffix, in that document's
            // folder.
            var dlg = new SaveFileDialog
            {
                Title = "새 PDF로 저장",
                Filter = "PDF 파일 (*.pdf)|*.pdf",
                FileName = _docNames[0] + suffix + ".pdf",
                InitialDirectory = _docDirs[0],
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = ".pdf"
            };
            if (dlg.ShowDialog(owner) != true) return false;
            string dest = Path.GetFullPath(dlg.FileName);
            // The chosen path is compared with every open document, including the temp PDFs made
            // from images, so writing over a file being read is refused.
            if (IsOpenSource(dest))
            {
                MessageDialog.Show(owner, "원본에는 저장할 수 없습니다", "지금 편집에 쓰고 있는 PDF와 같은 이름입니다.\n다른 이름으로 저장해 주세요. (원본은 바꾸지 않습니다)");
                return false;
            }
            // RunSave shows its own error, so false here just stops.
            if (!await RunSave(new[] { new KeyValuePair<string, List<OutPage>>(dest, pages) })) return false;
            if (markClean) _dirty = false;
            if (askOpen)
            {
                if (MessageDialog.Ask(owner, "저장했습니다", Path.GetFileName(dest) + "\n(" + pages.Count + "쪽)\n\n저장한 PDF를 바로 열까요?", "저장한 PDF 열기", "닫기"))
                {
                    // End clears this view and closes its added documents before the host is asked
                    // to open the new file.
                    End();
                    var h = OpenRequested;
                    if (h != null) h(dest);
                }
            }
            return true;
        }

        /// <summary>용량을 줄인 PDF를 저장한다. 먼저 줄이는 정도(사진만 줄이기 또는 쪽을 그림으로)를 고르고,
        /// 얼마나 줄었는지 보여 준 뒤 저장할 곳을 고른다. 저장한 결과는 사용자가 직접 열어 봐야 한다.</summary>
        private async void OnCompress(object sender, RoutedEventArgs e)
        {
            if (_docs.Count == 0 || _saving || _tiles.Count == 0) return;
            Window owner = Window.GetWindow(this);
            // Level 2 turns whole pages into images through PagesAsImages. Levels 0 and 1 use
            // ShrinkImages with different argument pairs, and only ShrinkImages gives a result
            // with an image count.
            if (!CompressDialog.Ask(owner, out int level)) return;
            // The current output is first written plainly to one temp PDF, then compressed into a
            // second. Both live in the same temp folder as the image conversions.
            List<OutPage> pages = BuildOutput();
            string dir = Path.Combine(Path.GetTempPath(), "pidief-img");
            string plain = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");
            string small = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");
            // _saving and the wait cursor cover the whole run. The finally block restores both on
            // every exit, including the early returns below.
            _saving = true;
            UpdateButtons();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Directory.CreateDirectory(dir);
                Say("쪽을 준비하는 중...", "StWarn");
                await Task.Run(() => PdfBuild.Save(pages, plain, null));
                Action<int, int> prog = (d, t) => Dispatcher.BeginInvoke(new Action(
                    () => Say("줄이는 중... " + d + " / " + t + "쪽", "StWarn")));
                PdfCompress.Result res = null;
                if (level == 2)
                    await Task.Run(() => PdfCompress.PagesAsImages(plain, small, 100, 65, prog));
                else
                    res = await Task.Run(() => PdfCompress.ShrinkImages(plain, small,
                        level == 1 ? 100 : 150, level == 1 ? 60 : 75, prog));
                Mouse.OverrideCursor = null;

                // Both sizes come from the temp files, so the comparison is against the
                // uncompressed result, not the source files.
                long before = new FileInfo(plain).Length, after = new FileInfo(small).Length;
                string head = MB(before) + " → " + MB(after);
                // Savings under 5% are reported as no gain, and saving is not offered. For
                // example, 10 MB down to 9.6 MB is 96% of the size, so the method stops here.
                if (after >= before * 0.95)
                {
                    Say("거의 줄지 않았습니다 · " + head, "StIdle");
                    MessageDialog.Show(owner, "거의 줄지 않았습니다",
                        head + "\n\n이 PDF는 줄일 만한 큰 사진이 없거나 이미 작게 저장되어 있습니다."
                        + (level < 2 ? "\n스캔한 문서라면 '쪽을 그림으로'를 골라 보세요." : ""));
                    return;
                }
                // For example, 10 MB down to 4 MB rounds to 60%.
                int pct = (int)Math.Round(100 - after * 100.0 / before);
                Say("줄였습니다 · " + head + " (" + pct + "% 줄어듦)", "StOk");
                if (!MessageDialog.Ask(owner, "줄였습니다",
                    head + " (" + pct + "% 줄어듦)"
                    + (res != null ? "\n사진 " + res.Images + "개를 줄였습니다." : "") + "\n\n"
                    + "저장한 뒤 꼭 열어서 내용이 괜찮은지 확인해 주세요.", "저장할 곳 고르기", "취소")) return;

                var dlg = new SaveFileDialog
                {
                    Title = "용량 줄여 저장",
                    Filter = "PDF 파일 (*.pdf)|*.pdf",
                    FileName = _docNames[0] + "_줄임.pdf",
                    InitialDirectory = _docDirs[0],
                    OverwritePrompt = true, AddExtension = true, DefaultExt = ".pdf"
                };
                // Cancelling here discards the compressed file in the finally block.
                if (dlg.ShowDialog(owner) != true) return;
                string dest = Path.GetFullPath(dlg.FileName);
                if (IsOpenSource(dest))
                {
                    MessageDialog.Show(owner, "원본에는 저장할 수 없습니다", "지금 편집에 쓰고 있는 PDF와 같은 이름입니다.\n다른 이름으로 저장해 주세요.");
                    return;
                }
                // The shrunk temp file is copied to the target, replacing any file there. The
                // dialog has already confirmed overwriting.
                if (File.Exists(dest)) File.Delete(dest);
                File.Copy(small, dest);
                // A compressed save holds the whole current output, so the edit counts as saved.
                _dirty = false;
                Say("저장했습니다 · " + Path.GetFileName(dest), "StOk");
                if (MessageDialog.Ask(owner, "저장했습니다", Path.GetFileName(dest) + " (" + MB(after) + ")\n\n저장한 PDF를 바로 열까요?", "저장한 PDF 열기", "닫기"))
                {
                    End();
                    var h = OpenRequested;
                    if (h != null) h(dest);
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Say("줄이지 못했습니다", "StErr");
                MessageDialog.Show(owner, "줄이지 못했습니다", "원인: " + ex.Message);
            }
            finally
            {
                // Temp files are removed whether the run finished, stopped early or failed.
                Mouse.OverrideCursor = null;
                try { if (File.Exists(plain)) File.Delete(plain); } catch { }
                try { if (File.Exists(small)) File.Delete(small); } catch { }
                _saving = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Examples: 500 bytes shows as 1KB (never 0KB), 300000 bytes as 292KB, and 1572864 bytes
        /// as 1.5MB.
        /// </summary>
        private static string MB(long bytes)
            => bytes < 1024 * 1024 ? Math.Max(1, bytes / 1024) + "KB" : (bytes / 1048576.0).ToString("0.0") + "MB";

        /// <summary>
        /// Exports the full result, with splits and merges applied, and an empty suffix.
        /// </summary>
        private void OnSaveImages(object sender, RoutedEventArgs e) => SaveImages(BuildOutput(), "");

        private void SaveSelectedImages()
        {
            List<EditTile> sel = _tiles.Where(t => t.Selected).ToList();
            if (sel.Count == 0) return;
            // Selected pages are exported whole, with rotation only.
            SaveImages(sel.Select(t => OutPage.Copy(t.Doc, t.Src, t.Rot % 4)).ToList(), "_" + sel.Count + "쪽");
        }

        /// <summary>지금 순서대로 쪽을 그림(JPG 또는 PNG) 파일로 내보낸다 — 쪽마다 파일 하나.</summary>
        private async void SaveImages(List<OutPage> pages, string suffix)
        {
            if (_docs.Count == 0 || _saving || pages.Count == 0) return;
            Window owner = Window.GetWindow(this);
            // The dialog returns the format and resolution. Cancelling ends here with nothing
            // written.
            if (!ImageExportDialog.Ask(owner, pages.Count, out bool jpg, out int dpi)) return;
            string ext = jpg ? ".jpg" : ".png";
            // OverwritePrompt is off because the typed name is only a base. The real files get
            // numbers, and clashes are checked for all of them below.
            var dlg = new SaveFileDialog
            {
                Title = "그림으로 저장",
                Filter = jpg ? "JPG 그림 (*.jpg)|*.jpg" : "PNG 그림 (*.png)|*.png",
                FileName = _docNames[0] + suffix + ext,
                InitialDirectory = _docDirs[0],
                OverwritePrompt = false,
                AddExtension = true,
                DefaultExt = ext
            };
            if (dlg.ShowDialog(owner) != true) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(dlg.FileName));
            string baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
            // Numbers are zero-padded to at least two digits, or to the digit count of the page
            // total. 9 pages give _01 to _09, and 120 pages give _001 to _120. A single page uses
            // the base name with no number.
            int w = Math.Max(2, pages.Count.ToString().Length);
            var paths = new List<string>();
            for (int i = 0; i < pages.Count; i++)
                paths.Add(Path.Combine(dir, pages.Count == 1 ? baseName + ext : baseName + "_" + (i + 1).ToString().PadLeft(w, '0') + ext));
            // Every target that already exists is listed. The prompt shows up to eight names plus
            // a count of the rest.
            var clash = paths.Where(File.Exists).Select(Path.GetFileName).ToList();
            if (clash.Count > 0)
            {
                if (!MessageDialog.Ask(owner, "같은 이름의 파일이 있습니다",
                    "아래 파일을 새 그림으로 바꿉니다. 예전 내용은 되돌릴 수 없습니다.\n\n" + string.Join("\n", clash.Take(8))
                    + (clash.Count > 8 ? "\n… 외 " + (clash.Count - 8) + "개" : ""), "바꿔서 저장", "취소")) return;
            }
            // The intermediate PDF goes in the same temp folder as the other temp files and is
            // deleted in the finally block.
            string tmp = Path.Combine(Path.GetTempPath(), "pidief-img", Guid.NewGuid().ToString("N") + ".pdf");
            _saving = true;
            UpdateButtons();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                Say("쪽을 준비하는 중...", "StWarn");
                await Task.Run(() => PdfBuild.Save(pages, tmp, null));      // 나누기 · 합치기를 반영한 PDF를 먼저 만든다
                await Task.Run(() => ImagePdf.Export(tmp, paths, jpg, dpi, (d, t) =>
                    Dispatcher.BeginInvoke(new Action(() => Say("그림으로 저장하는 중... " + d + " / " + t + "쪽", "StWarn")))));
                Mouse.OverrideCursor = null;
                Say("그림 " + paths.Count + "개를 저장했습니다", "StOk");
                if (MessageDialog.Ask(owner, "그림으로 저장했습니다", "그림 " + paths.Count + "개 (" + (jpg ? "JPG" : "PNG") + ", " + dpi + " dpi)\n" + Path.GetFileName(paths[0]) + (paths.Count > 1 ? " …" : ""), "폴더 열기", "닫기"))
                {
                    // Explorer is asked to open the folder with the first image selected. A
                    // failure to start it is ignored.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + paths[0] + "\""); } catch { }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Say("그림으로 저장하지 못했습니다", "StErr");
                MessageDialog.Show(owner, "그림으로 저장하지 못했습니다", "원인: " + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                _saving = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// A case-insensitive full-path match against every document in _docs, whether it still has
        /// pages or not.
        /// </summary>
        private bool IsOpenSource(string path)
            => _docs.Any(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));

        private async Task<bool> RunSave(IList<KeyValuePair<string, List<OutPage>>> jobs)
        {
            Window owner = Window.GetWindow(this);
            // Files are written one after another on worker tasks. The first failure stops the
            // loop, so earlier files stay written and later ones are not made.
            _saving = true;
            UpdateButtons();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                for (int k = 0; k < jobs.Count; k++)
                {
                    string dest = jobs[k].Key;
                    List<OutPage> pages = jobs[k].Value;
                    // With several jobs, the status names which file of how many is being written.
                    string head = jobs.Count > 1 ? "저장하는 중 (" + (k + 1) + " / " + jobs.Count + "번째 파일)... " : "저장하는 중... ";
                    Say(head, "StWarn");
                    await Task.Run(() => PdfBuild.Save(pages, dest, (done, total) =>
                        Dispatcher.BeginInvoke(new Action(() => Say(head + done + " / " + total + "쪽", "StWarn")))));
                }
                // The success message names the single file, or the file count for a split save.
                Say("저장했습니다 · " + (jobs.Count > 1 ? "파일 " + jobs.Count + "개" : Path.GetFileName(jobs[0].Key)), "StOk");
                return true;
            }
            catch (Exception ex)
            {
                // The cursor is reset before the message box so the wait cursor does not sit over
                // the dialog.
                Mouse.OverrideCursor = null;
                Say("저장하지 못했습니다", "StErr");
                MessageDialog.Show(owner, "저장하지 못했습니다",
                    "원인: " + ex.Message + "\n\n저장할 폴더에 쓸 수 있는지, 같은 이름의 파일이 다른 프로그램에서 열려 있지 않은지 확인해 주세요.");
                return false;
            }
            finally { _saving = false; Mouse.OverrideCursor = null; UpdateButtons(); }
        }

        private async void OnSplitFiles(object sender, RoutedEventArgs e)
        {
            if (_docs.Count == 0 || _saving) return;
            Window owner = Window.GetWindow(this);
            // groups holds 0-based indexes into this output list, so the ranges refer to the
            // result after splits and merges, not to source pages.
            List<OutPage> all = BuildOutput();
            List<List<int>> groups = SplitFilesDialog.Ask(owner, all.Count);
            // A cancelled or empty answer writes nothing.
            if (groups == null || groups.Count == 0) return;

            // OverwritePrompt is off because the chosen name is a base. The files are named
            // base_1.pdf, base_2.pdf and so on, and clashes are checked across all of them below.
            var dlg = new SaveFileDialog
            {
                Title = "나눠 저장할 이름 (뒤에 _1, _2 …가 붙습니다)",
                Filter = "PDF 파일 (*.pdf)|*.pdf",
                FileName = _docNames[0] + Suffix() + ".pdf",
                InitialDirectory = _docDirs[0],
                OverwritePrompt = false,
                AddExtension = true,
                DefaultExt = ".pdf"
            };
            if (dlg.ShowDialog(owner) != true) return;
            string folder = Path.GetDirectoryName(Path.GetFullPath(dlg.FileName));
            string baseName = Path.GetFileNameWithoutExtension(dlg.FileName);

            var jobs = new List<KeyValuePair<string, List<OutPage>>>();
            for (int k = 0; k < groups.Count; k++)
            {
                string dest = Path.Combine(folder, baseName + "_" + (k + 1) + ".pdf");
                jobs.Add(new KeyValuePair<string, List<OutPage>>(dest, groups[k].Select(i => all[i]).ToList()));
            }
            // If any generated name matches an open document, nothing is written.
            if (jobs.Any(j => IsOpenSource(j.Key)))
            {
                MessageDialog.Show(owner, "원본에는 저장할 수 없습니다", "만들 파일 이름 중 하나가 지금 편집에 쓰고 있는 PDF와 같습니다. 다른 이름을 골라 주세요.");
                return;
            }
            var clash = jobs.Where(j => File.Exists(j.Key)).Select(j => Path.GetFileName(j.Key)).ToList();
            if (clash.Count > 0)
            {
                if (!MessageDialog.Ask(owner, "같은 이름의 파일이 있습니다",
                    "아래 파일을 새 내용으로 바꿉니다. 예전 내용은 되돌릴 수 없습니다.\n\n" + string.Join("\n", clash.Take(8))
                    + (clash.Count > 8 ? "\n… 외 " + (clash.Count - 8) + "개" : ""), "바꿔서 저장", "취소")) return;
            }

            // On failure, RunSave has already shown its message.
            if (!await RunSave(jobs)) return;
            // The edit is marked clean after the split save only when every output page went into
            // some file; pages left outside the ranges keep it unsaved.
            if (groups.SelectMany(g => g).Distinct().Count() == all.Count) _dirty = false;
            // 나눠 저장은 여러 파일을 만들므로, 파일을 여는 대신 폴더를 연다.
            if (MessageDialog.Ask(owner, "저장했습니다",
                "PDF " + jobs.Count + "개를 저장했습니다.\n" + Path.GetFileName(jobs[0].Key) + " … " + Path.GetFileName(jobs[jobs.Count - 1].Key)
                + "\n\n저장한 폴더를 열까요?", "폴더 열기", "닫기"))
            {
                // Opens the folder with the first file selected. A failure to start Explorer is
                // ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + jobs[0].Key + "\""); } catch { }
            }
        }

        /// <summary>
        /// Status is copied to a local before the null check, and the call then goes through that
        /// copy.
        /// </summary>
        private void Say(string text, string color) { var h = Status; if (h != null) h(text, color); }
    }
}
