/*
 * Wraps one PDFium document read from a file through a custom read callback, and serves page
 * sizes, rendering, search and text selection. Open stores the file stream, the unmanaged
 * file-access structure and the callback delegate in fields for as long as the document lives, and
 * Dispose frees them after closing the document. Page sizes are read once at open. Rendering and
 * search load and close a page per call, while the text methods share a small cache of open text
 * pages. Native calls are made under Pdfium.Lock, which the public methods take themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    internal sealed class PdfDoc :
        IPageSource, IDisposable
    {
        private IntPtr _doc;               // FPDF_DOCUMENT
        private FileStream _file;          // 파일 핸들(공유 읽기·쓰기·삭제 허용)
        private IntPtr _access;            // 파일 접근자 구조체
        /// <summary>
        /// Held so the delegate behind the function pointer in _access is not collected while
        /// PDFium may still call it.
        /// </summary>
        private Pdfium.GetBlockDelegate _reader;
        private readonly int _count;
        /// <summary>
        /// Filled by LoadSizes during Open; PageSize only reads it.
        /// </summary>
        private (double W, double H)[] _sizes;   // WPF 형식 없이 — 엔진은 WPF 없이도 연다
        /// <summary>
        /// Counter stamped on a text page at each use; the smallest stamp marks the eviction
        /// candidate.
        /// </summary>
        private long _textClock;
        /// <summary>
        /// Reused read buffer, 256 KiB at first, enlarged when PDFium asks for a bigger block.
        /// </summary>
        private byte[] _buf = new byte[262144];
        /// <summary>
        /// Open text pages keyed by page index, trimmed back to eight by GetTextPage.
        /// </summary>
        private readonly Dictionary<int, TextPage> _text = new Dictionary<int, TextPage>();
        /// <summary>
        /// A page maps onto SX by Sy device units, so dividing device coordinates by them gives
        /// 0..1 fractions.
        /// </summary>
        private const int SX = 10000;      // 텍스트 찾기 좌표 척도

        /// <summary>
        /// Called only from Open inside Pdfium.Lock, which is why the page count can be read here.
        /// </summary>
        private PdfDoc(IntPtr doc, FileStream file, IntPtr access,
            Pdfium.GetBlockDelegate reader)
        {
            _doc = doc;
            _file = file;
            _access = access;
            _reader = reader;
            _count = Pdfium.FPDF_GetPageCount(doc);
        }

        public int PageCount { get { return _count; } }

        internal IntPtr Handle { get { return _doc; } }

        /// <summary>열린 파일의 전체 경로</summary>
        public string FilePath { get; private set; }

        // -------------------------------------------------- 파일 열기

        public static Task<PdfDoc> OpenAsync(string path, string password = null)
        {
            // Runs the blocking Open on a thread-pool thread; open errors surface as the task's
            // exception.
            return Task.Run(() => Open(path, password));
        }

        public static PdfDoc Open(string path, string password)
        {
            Pdfium.EnsureReady();
            // 4GB 한계를 넘는 근거: 파일 접근자의 길이가 uint(pdfium 인터페이스)다.
            //   초과분은 조용히 잘리는 게 아니라 열 때 명시적으로 막는다.
            // FileShare.Delete까지 허용해 파일이 잠기지 않게 한다.
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                4096, FileOptions.RandomAccess);
            // The stream is closed before throwing, so a rejected file leaves nothing open.
            if (fs.Length > uint.MaxValue)
            {
                fs.Dispose();
                throw new PdfOpenException("4GB가 넘는 PDF는 열 수 없습니다.");
            }
            // holder is null until the document exists, and the callback reads it at call time.
            // During loading, reads go through ReadBlockRaw with a fresh buffer; afterwards they
            // use the instance's reusable buffer.
            PdfDoc holder = null;
            Pdfium.GetBlockDelegate reader = (param, position, buffer, size) =>
                holder != null
                    ? holder.ReadBlock(position, buffer, size)
                    : ReadBlockRaw(fs, null, position, buffer, size);
            // FileLen fits in uint because of the check above. Param stays zero because the
            // callback captures what it needs.
            IntPtr access = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pdfium.FpdfFileAccess)));
            Marshal.StructureToPtr(new Pdfium.FpdfFileAccess
            {
                FileLen = (uint)fs.Length,
                GetBlock = Marshal.GetFunctionPointerForDelegate(reader),
                Param = IntPtr.Zero,
            }, access, false);

            lock (Pdfium.Lock)
            {
                IntPtr h = Pdfium.FPDF_LoadCustomDocument(access, password);
                if (h == IntPtr.Zero)
                {
                    // The error code is read before any other call. Then the structure and file
                    // are released, and KeepAlive holds the delegate until the failed load has
                    // returned.
                    uint err = Pdfium.FPDF_GetLastError();
                    Marshal.FreeHGlobal(access);
                    fs.Dispose();
                    GC.KeepAlive(reader);
                    throw Explain(err);
                }
                // A document with no pages is closed and rejected, so later code can assume at
                // least one page.
                if (Pdfium.FPDF_GetPageCount(h) <= 0)
                {
                    Pdfium.FPDF_CloseDocument(h);
                    Marshal.FreeHGlobal(access);
                    fs.Dispose();
                    GC.KeepAlive(reader);
                    throw new PdfOpenException("페이지가 하나도 없는 PDF입니다.");
                }
                // The handle, stream, structure and delegate now belong to the instance, and
                // Dispose releases them.
                holder = new PdfDoc(h, fs, access, reader);
                holder.FilePath = Path.GetFullPath(path);
                // Sizes are read once, here, so PageSize never touches PDFium afterwards.
                holder.LoadSizes();
                return holder;
            }
        }

        private int ReadBlock(uint position, IntPtr buffer, uint size)
        {
            // The shared buffer grows to the largest block requested so far, so ReadBlockRaw can
            // reuse it without allocating.
            if (_buf.Length < size) _buf = new byte[(int)size];
            return ReadBlockRaw(_file, _buf, position, buffer, size);
        }

        /// <summary>pdfium 파일 읽기 콜백(문서 객체가 생기기 전에도 쓰는 정적 버전)</summary>
        private static int ReadBlockRaw(FileStream fs, byte[] buf, uint position,
            IntPtr buffer, uint size)
        {
            try
            {
                // A fresh array is needed only on the pre-construction path, which passes null.
                if (buf == null || buf.Length < size) buf = new byte[(int)size];
                fs.Position = position;
                int read = 0;
                // Reads repeat because FileStream.Read may return fewer bytes than asked. Running
                // out early, or any exception, reports 0 to PDFium.
                while (read < size)
                {
                    int n = fs.Read(buf, read, (int)size - read);
                    if (n <= 0) return 0;   // 요구 범위는 반드시 파일 안에 있다(PDFium 계약)
                    read += n;
                }
                Marshal.Copy(buf, 0, buffer, (int)size);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>열기 실패 코드 → 설명</summary>
        private static PdfOpenException Explain(uint err)
        {
            // Codes come from FPDF_GetLastError. Only the password case sets NeedsPassword, so
            // callers can tell it apart from other failures.
            switch (err)
            {
                case 4:   // 암호
                    return new PdfOpenException("암호가 걸린 PDF입니다.") { NeedsPassword = true };
                case 3:   // 형식
                    return new PdfOpenException("PDF 형식이 아니거나 파일이 깨졌습니다.");
                case 5:   // 보안 방식
                    return new PdfOpenException("지원하지 않는 보안(암호화) 방식이 걸린 PDF입니다.");
                case 2:   // 파일
                    return new PdfOpenException("파일을 읽지 못했습니다.");
                default:
                    return new PdfOpenException("알 수 없는 이유로 열지 못했습니다. (오류 " + err + ")");
            }
        }

        private void LoadSizes()
        {
            var sizes = new (double W, double H)[_count];
            lock (Pdfium.Lock)
            {
                for (int i = 0; i < _count; i++)
                {
                    double w, h;
                    // A failed read or a non-positive dimension falls back, so every index gets a
                    // usable size.
                    if (Pdfium.FPDF_GetPageSizeByIndex(_doc, i, out w, out h) != 0 &&
                        w > 0 && h > 0)
                        sizes[i] = (w, h);
                    else
                        sizes[i] = (595, 842);   // 읽지 못한 쪽은 A4로
                }
            }
            _sizes = sizes;
        }

        public Size PageSize(int index)
        {
            // Out-of-range indices and calls made before LoadSizes get the A4 size instead of
            // throwing.
            if (_sizes == null || index < 0 || index >= _sizes.Length) return new Size(595, 842);
            return new Size(_sizes[index].W, _sizes[index].H);
        }

        // -------------------------------------------------- 그리기

        /// <summary>
        /// 한 쪽을 그림으로 만든다. pixelWidth는 쪽의 가로 픽셀 수.
        /// rotate: 시계방향 쿼터 회전(0~3). printing: true면 인쇄 최적화.
        /// </summary>
        public BitmapSource Render(int index, int pixelWidth, int rotate, bool printing)
        {
            // Normalises any integer to 0..3, e.g. −1 becomes 3 and 5 becomes 1.
            rotate = ((rotate % 4) + 4) % 4;
            lock (Pdfium.Lock)
            {
                if (_doc == IntPtr.Zero) throw new ObjectDisposedException("PdfDoc");
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException((index + 1) + "쪽을 읽지 못했습니다.");
                IntPtr bmp = IntPtr.Zero;
                try
                {
                    double pw = Pdfium.FPDF_GetPageWidthF(page);
                    double ph = Pdfium.FPDF_GetPageHeightF(page);
                    // For a quarter turn the page's width and height swap, so the bitmap takes the
                    // rotated aspect.
                    if (rotate % 2 == 1) { double t = pw; pw = ph; ph = t; }
                    int w = Math.Max(16, pixelWidth);
                    // Both sides are at least 16 pixels, and a zero page width falls back to a
                    // ratio of 1.414.
                    int h = Math.Max(16, (int)Math.Round(w * (pw > 0 ? ph / pw : 1.414)));
                    // 넓이를 6천만 픽셀 상한으로 묶는다 — 고해상도 출력에서
                    // 비트맵 할당이 실패하지 않게 한다.
                    if ((long)w * h > 60_000_000L)
                    {
                        // Scaling both sides by the square root keeps the aspect ratio. For
                        // example, 10000×14140 (141.4 M pixels) shrinks by about 0.651 to
                        // 6514×9210.
                        double f = Math.Sqrt(60_000_000.0 / ((long)w * h));
                        w = (int)(w * f); h = (int)(h * f);
                    }
                    // Alpha 0 gives a BGRx bitmap that matches the Bgr32 format below. It is
                    // filled white first so areas the page leaves unpainted come out white.
                    bmp = Pdfium.FPDFBitmap_Create(w, h, 0);
                    if (bmp == IntPtr.Zero) throw new OutOfMemoryException("그림을 만들 메모리가 부족합니다.");
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    int flags = printing ? 0x801    // 인쇄 + 주석
                                         : 0x3;     // LCD 글자 + 주석
                    // rotate goes to PDFium, so the page is drawn already turned into the swapped
                    // w×h area.
                    Pdfium.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, rotate, flags);
                    int stride = Pdfium.FPDFBitmap_GetStride(bmp);
                    var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
                        Pdfium.FPDFBitmap_GetBuffer(bmp), stride * h, stride);
                    // Frozen so the bitmap can be used from other threads; the native bitmap and
                    // page are released in finally on every path.
                    src.Freeze();
                    return src;
                }
                finally
                {
                    if (bmp != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(bmp);
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }

        /// <summary>회전 없이 주석까지 그린 한 쪽(넓이 상한 1억 픽셀)</summary>
        public BitmapSource RenderPlain(int index, int pixelWidth)
        {
            lock (Pdfium.Lock)
            {
                if (_doc == IntPtr.Zero) throw new ObjectDisposedException("PdfDoc");
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero)
                    throw new InvalidOperationException((index + 1) + "쪽을 읽지 못했습니다.");
                IntPtr bmp = IntPtr.Zero;
                try
                {
                    double pw = Pdfium.FPDF_GetPageWidthF(page);
                    double ph = Pdfium.FPDF_GetPageHeightF(page);
                    int w = Math.Max(16, pixelWidth);
                    int h = Math.Max(16, (int)Math.Round(w * (pw > 0 ? ph / pw : 1.414)));
                    // Same steps as Render but without rotation or LCD text, and with a cap of 100
                    // M pixels instead of 60 M.
                    if ((long)w * h > 100_000_000L)
                    {
                        double f = Math.Sqrt(100_000_000.0 / ((long)w * h));
                        w = (int)(w * f); h = (int)(h * f);
                    }
                    bmp = Pdfium.FPDFBitmap_Create(w, h, 0);
                    if (bmp == IntPtr.Zero) throw new OutOfMemoryException("그림을 만들 메모리가 부족합니다.");
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    Pdfium.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, 0,
                        0x1);   // 주석
                    int stride = Pdfium.FPDFBitmap_GetStride(bmp);
                    var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
                        Pdfium.FPDFBitmap_GetBuffer(bmp), stride * h, stride);
                    src.Freeze();
                    return src;
                }
                finally
                {
                    if (bmp != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(bmp);
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }

        // -------------------------------------------------- 찾기

        /// <summary>
        /// 한 쪽에서 text를 찾아 일치 영역들을 쪽 좌상단 기준 0~1 비율 사각형으로 돌려준다.
        /// 일치 하나가 여러 줄에 걸치면 줄마다 사각형이 하나씩 든다.
        /// </summary>
        public List<Rect[]> Find(int index, string text, bool matchCase)
        {
            var result = new List<Rect[]>();
            // An empty query returns no matches without touching PDFium, and so does a closed
            // document or an unreadable page.
            if (string.IsNullOrEmpty(text)) return result;
            lock (Pdfium.Lock)
            {
                if (_doc == IntPtr.Zero) return result;
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero) return result;
                IntPtr tp = IntPtr.Zero, sch = IntPtr.Zero;
                try
                {
                    tp = Pdfium.FPDFText_LoadPage(page);
                    if (tp == IntPtr.Zero) return result;
                    // 좌표 기준 — SX=10000 척도(폭 0~1 × 10000)
                    double pw = Pdfium.FPDF_GetPageWidthF(page);
                    double ph = Pdfium.FPDF_GetPageHeightF(page);
                    // sy keeps the page aspect on the device grid: a 612×792 page maps to
                    // 10000×12941.
                    int sy = Math.Max(1, (int)Math.Round(SX * (pw > 0 ? ph / pw : 1.414)));
                    // Flag 1 requests case matching, and the search starts at character 0.
                    sch = Pdfium.FPDFText_FindStart(tp, text,
                        (uint)(matchCase ? 1 : 0), 0);
                    if (sch == IntPtr.Zero) return result;
                    while (Pdfium.FPDFText_FindNext(sch) != 0)
                    {
                        int idx = Pdfium.FPDFText_GetSchResultIndex(sch);
                        int cnt = Pdfium.FPDFText_GetSchCount(sch);
                        // A match covers cnt characters from idx and may need several rectangles,
                        // one per line, which GetRect then reads by position.
                        int rects = Pdfium.FPDFText_CountRects(tp, idx, cnt);
                        var one = new List<Rect>();
                        for (int k = 0; k < rects; k++)
                        {
                            double l, t, r, b;
                            if (Pdfium.FPDFText_GetRect(tp, k, out l, out t, out r, out b) == 0) continue;
                            int x1, y1, x2, y2;
                            // Corners are mapped with rotation 0, so results describe the
                            // unrotated page with y growing downward. They are then divided into
                            // fractions, with width and height at least 0.002.
                            Pdfium.FPDF_PageToDevice(page, 0, 0, SX, sy, 0, l, t, out x1, out y1);
                            Pdfium.FPDF_PageToDevice(page, 0, 0, SX, sy, 0, r, b, out x2, out y2);
                            double X = Math.Min(x1, x2) / (double)SX, Y = Math.Min(y1, y2) / (double)sy;
                            double X2 = Math.Max(x1, x2) / (double)SX, Y2 = Math.Max(y1, y2) / (double)sy;
                            one.Add(new Rect(X, Y, Math.Max(0.002, X2 - X), Math.Max(0.002, Y2 - Y)));
                        }
                        if (one.Count > 0) result.Add(one.ToArray());
                    }
                }
                finally
                {
                    // Handles are released in reverse order of creation: search, text page, then
                    // page.
                    if (sch != IntPtr.Zero) Pdfium.FPDFText_FindClose(sch);
                    if (tp != IntPtr.Zero) Pdfium.FPDFText_ClosePage(tp);
                    Pdfium.FPDF_ClosePage(page);
                }
            }
            return result;
        }

        // -------------------------------------------------- 텍스트

        private TextPage GetTextPage(int index)
        {
            TextPage tp;
            // Callers hold Pdfium.Lock; a cache hit only refreshes the usage stamp.
            if (_text.TryGetValue(index, out tp)) { tp.Used = ++_textClock; return tp; }
            if (_doc == IntPtr.Zero || index < 0 || index >= _count) return null;
            // On a miss the page stays loaded in the cache entry until CloseTextPage closes it.
            IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
            if (page == IntPtr.Zero) return null;
            IntPtr t = Pdfium.FPDFText_LoadPage(page);
            if (t == IntPtr.Zero) { Pdfium.FPDF_ClosePage(page); return null; }
            double pw = Pdfium.FPDF_GetPageWidthF(page);
            double ph = Pdfium.FPDF_GetPageHeightF(page);
            tp = new TextPage
            {
                Page = page, Text = t,
                Count = Pdfium.FPDFText_CountChars(t),
                Sx = SX,
                Sy = Math.Max(1, (int)Math.Round(SX * (pw > 0 ? ph / pw : 1.414))),
                Used = ++_textClock,
            };
            _text[index] = tp;
            // After a ninth entry the least recently used one is closed: with stamps 1 to 9, the
            // page stamped 1 goes. The page just added is never the one closed.
            if (_text.Count > 8)
            {
                int victim = -1; long oldest = long.MaxValue;
                foreach (var kv in _text)
                    if (kv.Value.Used < oldest) { oldest = kv.Value.Used; victim = kv.Key; }
                if (victim >= 0 && victim != index) CloseTextPage(victim);
            }
            return tp;
        }

        private void CloseTextPage(int index)
        {
            TextPage tp;
            if (!_text.TryGetValue(index, out tp)) return;
            // The text page is closed before its page, and the entry is removed so that a later
            // lookup reloads it.
            Pdfium.FPDFText_ClosePage(tp.Text);
            Pdfium.FPDF_ClosePage(tp.Page);
            _text.Remove(index);
        }

        private sealed class TextPage
        {
            public IntPtr Page;       // FPDF_PAGE (텍스트 핸들보다 오래 살아 있어야 한다)
            public IntPtr Text;
            public int Count;
            public int Sx, Sy;        // 점 좌표 기준 폭·높이
            public long Used;
        }

        /// <summary>이 문서가 텍스트 선택·찾기를 할 수 있는지 — PDF는 항상 가능</summary>
        public bool HasText { get { return true; } }

        /// <summary>쪽 이름 — PDF에는 쪽 이름이 없으므로 빈 값</summary>
        public string PageName(int index) { return null; }

        /// <summary>
        /// Returns 0 when the page has no text handle or cannot be loaded.
        /// </summary>
        public int CharCount(int page)
        {
            lock (Pdfium.Lock)
            {
                var tp = GetTextPage(page);
                return tp == null ? 0 : tp.Count;
            }
        }

        /// <summary>
        /// 쪽 안의 비(0~1) 지점에 가장 가까운 글자 위치.
        /// nearest=false이면 글자 칸 위에서만 찾고, 못 찾으면 -1을 돌려준다
        /// (여백 클릭으로 가장 가까운 단어가 뽑히던 문제 막기).
        /// </summary>
        public int CharAt(int page, double fx, double fy, bool nearest)
        {
            lock (Pdfium.Lock)
            {
                TextPage tp = GetTextPage(page);
                if (tp == null || tp.Count == 0) return -1;
                double px, py;
                // Fractions are clamped to 0..1 and scaled to device units: fx 0.5 becomes 5000 on
                // the 10000-wide grid.
                int dx = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fx)) * tp.Sx);
                int dy = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fy)) * tp.Sy);
                // The device point is converted back to page points, which GetCharIndexAtPos
                // expects.
                if (Pdfium.FPDF_DeviceToPage(tp.Page, 0, 0, tp.Sx, tp.Sy, 0, dx, dy, out px, out py) == 0)
                    return -1;
                // Tolerances in points widen step by step, so a nearby character is found before a
                // distant one. With nearest false, only a 3-point box around the point counts.
                double[] tolerances = nearest
                    ? new double[] { 3, 12, 40, 150, 2000 }
                    : new double[] { 3 };
                foreach (double tol in tolerances)
                {
                    int hit = Pdfium.FPDFText_GetCharIndexAtPos(tp.Text, px, py, tol, tol);
                    // The hit is clamped to the last valid index.
                    if (hit >= 0) return Math.Min(hit, tp.Count - 1);
                }
                return -1;
            }
        }

        /// <summary>글자 구간의 보임 사각형들(쪽 안 0~1 비율, Rotate 0 좌표계)</summary>
        public Rect[] RangeRects(int page, int start, int count)
        {
            var rects = new List<Rect>();
            lock (Pdfium.Lock)
            {
                TextPage tp = GetTextPage(page);
                // A zero or negative count gives no rectangles. The conversion matches Find,
                // giving fractions of the unrotated page measured from the top.
                if (tp == null || count <= 0) return rects.ToArray();
                int r = Pdfium.FPDFText_CountRects(tp.Text, start, count);
                for (int i = 0; i < r; i++)
                {
                    double l, t, rt, b;
                    if (Pdfium.FPDFText_GetRect(tp.Text, i, out l, out t, out rt, out b) == 0) continue;
                    int x1, y1, x2, y2;
                    Pdfium.FPDF_PageToDevice(tp.Page, 0, 0, tp.Sx, tp.Sy, 0, l, t, out x1, out y1);
                    Pdfium.FPDF_PageToDevice(tp.Page, 0, 0, tp.Sx, tp.Sy, 0, rt, b, out x2, out y2);
                    double X = Math.Min(x1, x2) / (double)tp.Sx, Y = Math.Min(y1, y2) / (double)tp.Sy;
                    double X2 = Math.Max(x1, x2) / (double)tp.Sx, Y2 = Math.Max(y1, y2) / (double)tp.Sy;
                    rects.Add(new Rect(X, Y, Math.Max(0.002, X2 - X), Math.Max(0.002, Y2 - Y)));
                }
            }
            return rects.ToArray();
        }

        /// <summary>
        /// 글자 구간의 사각형들(쪽의 pt 좌표 — 왼쪽, 위, 오른쪽, 아래 순).
        /// </summary>
        public List<double[]> RangePageRects(int page, int start, int count)
        {
            var rects = new List<double[]>();
            lock (Pdfium.Lock)
            {
                TextPage tp = GetTextPage(page);
                if (tp == null || count <= 0) return rects;
                int r = Pdfium.FPDFText_CountRects(tp.Text, start, count);
                for (int i = 0; i < r; i++)
                {
                    double l, t, rt, b;
                    if (Pdfium.FPDFText_GetRect(tp.Text, i, out l, out t, out rt, out b) == 0) continue;
                    // Values stay in points with y upward, so top is the larger y: corners
                    // (100,680) and (200,700) give 100, 700, 200, 680.
                    rects.Add(new double[] { Math.Min(l, rt), Math.Max(t, b),
                                             Math.Max(l, rt), Math.Min(t, b) });
                }
            }
            return rects;
        }

        /// <summary>지금 상태를 pdfium으로 파일에 쓴다.</summary>
        public void SaveCopy(string path)
        {
            // The lock keeps WriteTo from overlapping other native use; Handle is zero after
            // Dispose.
            lock (Pdfium.Lock)
            {
                if (Handle == IntPtr.Zero) throw new ObjectDisposedException("PdfDoc");
                PdfBuild.WriteTo(Handle, path);
            }
        }

        /// <summary>
        /// 문서에 쓰기가 일어난 횟수. MarkChanged가 부를 때마다 오른다.
        /// </summary>
        public int Changes { get; private set; }
        internal void MarkChanged() { Changes++; }

        /// <summary>
        /// 쪽 글자 구간의 텍스트(줄바꿈·공백 포함).
        /// </summary>
        public string GetText(int page, int start, int count)
        {
            lock (Pdfium.Lock)
            {
                TextPage tp = GetTextPage(page);
                if (tp == null || count <= 0) return "";
                // On a page of 12 characters, start 10 with count 5 becomes count 2, while start
                // 15 clamps to 12 and returns an empty string.
                start = Math.Max(0, Math.Min(start, tp.Count));
                count = Math.Min(count, tp.Count - start);
                if (count <= 0) return "";
                // The buffer holds count UTF-16 units plus the terminator PDFium writes. written
                // includes that terminator, so the string is written−1 characters long.
                int bytes = (count + 1) * 2;
                IntPtr buf = Marshal.AllocHGlobal(bytes);
                try
                {
                    int written = Pdfium.FPDFText_GetText(tp.Text, start, count, buf);
                    return written <= 1 ? "" : Marshal.PtrToStringUni(buf, written - 1);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }

        /// <summary>
        /// 쪽의 글자 인덱스가 속한 단어(영숫자·밑줄·홑따옴표·하이픈 연속) 구간.
        /// 못 찾으면 start=end=index.
        /// </summary>
        public void WordAt(int page, int index, out int start, out int end)
        {
            start = end = index;
            lock (Pdfium.Lock)
            {
                TextPage tp = GetTextPage(page);
                if (tp == null || index < 0 || index >= tp.Count) return;
                // Code points above 0xFFFF count as word characters and 0 never does; all others
                // use IsLetterOrDigit plus underscore, apostrophe and hyphen.
                Func<int, bool> isWord = i =>
                {
                    uint u = Pdfium.FPDFText_GetUnicode(tp.Text, i);
                    if (u == 0 || u > 0xFFFF) return u > 0xFFFF;
                    char c = (char)u;
                    return char.IsLetterOrDigit(c) || c == '_' || c == '\'' || c == '-';
                };
                // The span grows in both directions while neighbours are word characters: in
                // "don't-stop now", an index on 's' gives the span from 'd' to 'p'. A non-word
                // index leaves start and end at index.
                if (!isWord(index)) return;
                while (start > 0 && isWord(start - 1)) start--;
                while (end < tp.Count - 1 && isWord(end + 1)) end++;
            }
        }

        // -------------------------------------------------- 해제

        public void Dispose()
        {
            lock (Pdfium.Lock)
            {
                // Cached text pages are closed first because their pages belong to the document.
                foreach (var i in new List<int>(_text.Keys)) CloseTextPage(i);
                // 순서 중요: 문서를 먼저 닫은 뒤에 파일 접근자와 파일을 푼다.
                if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
                if (_access != IntPtr.Zero) { Marshal.FreeHGlobal(_access); _access = IntPtr.Zero; }
                if (_file != null) { _file.Dispose(); _file = null; }
                // The delegate is dropped only after PDFium can no longer call it, and the zeroed
                // fields make a repeated Dispose do nothing.
                _reader = null;
            }
        }
    }
}
