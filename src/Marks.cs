/*
 * Turns the app's MarkData records into PDFium page annotations and back, for ink, highlight,
 * underline, strikeout and stamp-based memos. The builder methods map normalized 0..1 page
 * positions or page-point rectangles into MarkData in PDF page points, and nothing is written
 * until Add creates the annotation. Remove and FindAt find annotations again by their NM id or by
 * hit-testing, and Read rebuilds MarkData from them. Each method that calls PDFium takes
 * Pdfium.Lock, loads the page and closes it in finally. MemoImage lays memo text out with WPF:
 * Measure gives the memo size in points, and Render gives the BGRA pixels drawn into the stamp.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    /// <summary>PDFium 주석 래퍼 — 마크는 PDF 안에 *주석*으로 남아 타 뷰어에서도 보인다.</summary>
    internal static class Marks
    {
        /// <summary>
        /// NewId starts every id with this, and FindAt skips any annotation whose NM lacks it, so
        /// erase and memo lookup never touch annotations made by other tools.
        /// </summary>
        public const string Prefix = "pidief-";
        const int ColorType = 0; // FPDFANNOT_COLORTYPE_Color
        /// <summary>
        /// Add writes this custom dictionary key on every non-memo and memo mark, and ReadColor
        /// reads it before any PDFium colour entry.
        /// </summary>
        const string ColorKey = "PidiefColor"; // 색 원본값(8자리 hex) — PDFium 반올림·필터 손실 방지

        /// <summary>
        /// Packs the colour as ARGB with two uppercase hex digits per channel, e.g. A=255, R=30,
        /// G=99, B=230 gives "FF1E63E6"; ReadColor unpacks the same order.
        /// </summary>
        static string ToHex(MarkData m) =>
            $"{m.A:X2}{m.R:X2}{m.G:X2}{m.B:X2}";
        /// <summary>
        /// Tries the colour sources in a fixed order and stops at the first that works: the custom
        /// hex key, then the annotation's colour entry, then for ink the first path object with a
        /// stroke colour, and last a per-tool default. For subtypes with no default, R, G and B are
        /// left as m already held them.
        /// </summary>
        static void ReadColor(IntPtr a, int subtype, MarkData m)
        {
            string s = GetString(a, ColorKey);               // 원본 16진값 우선
            // Requiring exactly eight digits keeps a short value from parsing and sliding its
            // bytes into the wrong channels.
            if (s != null && s.Length == 8 && uint.TryParse(s, NumberStyles.HexNumber, null, out uint v))
            {
                // For "FF1E63E6", v is 0xFF1E63E6, so A=0xFF, R=0x1E, G=0x63, B=0xE6; each byte
                // cast keeps only the low eight bits of the shifted value.
                m.A = (byte)(v >> 24); m.R = (byte)(v >> 16);
                m.G = (byte)(v >> 8);  m.B = (byte)v;
                return;
            }
            if (Pdfium.FPDFAnnot_GetColor(a, ColorType, out uint r, out uint g, out uint b, out uint al) != 0)
            {
                m.R = (byte)r; m.G = (byte)g; m.B = (byte)b; m.A = (byte)al;
                return;
            }
            // 잉크: 필수 C 항목이 없으면 색은 경로 객체 색 + /CA(불투명도)에 저장된다
            if (subtype == Pdfium.FPDF_ANNOT_INK)
            {
                int n = Pdfium.FPDFAnnot_GetObjectCount(a);
                for (int i = 0; i < n; i++)
                {
                    IntPtr obj = Pdfium.FPDFAnnot_GetObject(a, i);
                    if (obj == IntPtr.Zero) continue;
                    if (Pdfium.FPDFPageObj_GetStrokeColor(obj, out r, out g, out b, out al) != 0)
                    {
                        m.R = (byte)r; m.G = (byte)g; m.B = (byte)b;
                        // CA is clamped to 0..1 and scaled, so CA 0.5 gives round(127.5) = 128;
                        // without CA the stroke colour's own alpha is used.
                        m.A = Pdfium.FPDFAnnot_GetNumberValue(a, "CA", out float ca) != 0
                            ? (byte)Math.Round(Math.Max(0f, Math.Min(1f, ca)) * 255f)
                            : (byte)al;                      // CA 원본값 우선
                        return;
                    }
                }
            }
            // Reached only when no stored colour was found at all.
            m.A = 255; // 색 정보 없음 → 도구별 기본색
            if (subtype == Pdfium.FPDF_ANNOT_HIGHLIGHT) { m.R = 255; m.G = 225; m.B = 77; }
            else if (subtype == Pdfium.FPDF_ANNOT_UNDERLINE) { m.R = 30; m.G = 99; m.B = 230; }
            else if (subtype == Pdfium.FPDF_ANNOT_STRIKEOUT) { m.R = 217; m.G = 45; m.B = 32; }
        }

        /// <summary>
        /// Takes the first 16 of the GUID's 32 hex digits, giving ids like the prefix plus 16
        /// lowercase hex characters.
        /// </summary>
        public static string NewId() => Prefix + Guid.NewGuid().ToString("N").Substring(0, 16);

        /// <summary>
        /// Clamps each fraction to 0..1, scales it to the device size, rounds to a whole pixel and
        /// lets PDFium map that pixel to page points with no rotation. With the million-pixel width
        /// from DeviceSize, rounding moves a point by at most half a millionth of the page width.
        /// </summary>
        static Pdfium.FS_POINTF ToPage(IntPtr page, double fx, double fy, int sx, int sy)
        {
            Pdfium.FPDF_DeviceToPage(page, 0, 0, sx, sy, 0,
                (int)Math.Round(Math.Max(0, Math.Min(1, fx)) * sx),
                (int)Math.Round(Math.Max(0, Math.Min(1, fy)) * sy), out double px, out double py);
            return new Pdfium.FS_POINTF { X = (float)px, Y = (float)py };
        }
        /// <summary>
        /// The device height keeps the page's aspect ratio, so both axes have the same scale; e.g.
        /// a 612×792 page gives sy = round(1,000,000 × 792 / 612) = 1,294,118. A non-positive width
        /// or height falls back to 595 or 842 points.
        /// </summary>
        static void DeviceSize(IntPtr page, out int sx, out int sy, out double widthPts)
        {
            double w = Pdfium.FPDF_GetPageWidthF(page), h = Pdfium.FPDF_GetPageHeightF(page);
            if (w <= 0) w = 595; if (h <= 0) h = 842;
            sx = 1_000_000;                                   // 큰 장치좌표 — 페이지점 변환 정밀도 확보
            sy = (int)Math.Round(sx * h / w);
            widthPts = w;
        }

        /// <summary>
        /// Builds one ink stroke from normalized points without adding it to the document; Add does
        /// that. The pen width is a fraction of page width, e.g. 0.002 on a 612pt page gives
        /// 1.224pt, never below 0.3pt. Returns null if the page cannot be loaded.
        /// </summary>
        public static MarkData InkFromNorm(PdfDoc doc, int pageIndex, System.Collections.Generic.IList<Point> pts, double widthNorm, Color c)
        {
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, pageIndex);
                if (page == IntPtr.Zero) return null;
                try
                {
                    DeviceSize(page, out int sx, out int sy, out double wpt);
                    var fp = new Pdfium.FS_POINTF[pts.Count];
                    for (int i = 0; i < pts.Count; i++) fp[i] = ToPage(page, pts[i].X, pts[i].Y, sx, sy);
                    return new MarkData
                    {
                        Id = NewId(), Page = pageIndex, Subtype = Pdfium.FPDF_ANNOT_INK,
                        R = c.R, G = c.G, B = c.B, A = c.A, Width = (float)Math.Max(0.3, widthNorm * wpt),
                        Ink = { fp },
                    };
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>
        /// Inverse of ToPage: maps page points to device pixels and divides by the device size.
        /// Returns (0,0) when the page fails to load.
        /// </summary>
        public static Point PageToNorm(PdfDoc doc, int pageIndex, double x, double y)
        {
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, pageIndex);
                if (page == IntPtr.Zero) return new Point();
                try
                {
                    DeviceSize(page, out int sx, out int sy, out _);
                    Pdfium.FPDF_PageToDevice(page, 0, 0, sx, sy, 0, x, y, out int dx, out int dy);
                    return new Point((double)dx / sx, (double)dy / sy);
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        const int MemoType = 13; // FPDF_ANNOT_STAMP — 메모는 스탬프 주석 + 렌더 이미지

        /// <summary>
        /// Measures the text before taking the PDFium lock, and treats (fx, fy) as the memo's
        /// top-left corner.
        /// </summary>
        public static MarkData MemoFromNorm(PdfDoc doc, int pageIndex, double fx, double fy, string text)
        {
            Size sz = MemoImage.Measure(text);
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, pageIndex);
                if (page == IntPtr.Zero) return null;
                try
                {
                    DeviceSize(page, out int sx, out int sy, out _);
                    var p = ToPage(page, fx, fy, sx, sy);
                    return MemoAt(pageIndex, p.X, p.Y, text, sz);
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>페이지점(좌하단 원점) 좌상단 기준 메모 — 붙여넣기에서도 공용.</summary>
        public static MarkData MemoAt(int pageIndex, float x, float y, string text, Size? size = null)
        {
            // The page origin is bottom-left, so the bottom edge lies below y: x=100, y=700 with
            // an 80×30 size gives ML=100, MT=700, MR=180, MB=670.
            Size sz = size ?? MemoImage.Measure(text);
            return new MarkData
            {
                Id = NewId(), Page = pageIndex, Subtype = MemoType, A = 255,
                Text = text,
                ML = x, MT = y,
                MR = x + (float)sz.Width, MB = y - (float)sz.Height,
            };
        }

        /// <summary>
        /// Each rect is read as [left, top, right, bottom] in page points and becomes one quad;
        /// nothing is added to the document here. An empty list leaves no quads, and Add then
        /// returns false for the mark.
        /// </summary>
        public static MarkData TextMark(int pageIndex, int subtype, System.Collections.Generic.IList<double[]> rects, Color c)
        {
            var m = new MarkData
            {
                Id = NewId(), Page = pageIndex, Subtype = subtype,
                R = c.R, G = c.G, B = c.B, A = c.A,
            };
            foreach (var r in rects)
            {
                float l = (float)r[0], t = (float)r[1], rt = (float)r[2], b = (float)r[3];
                m.Quads.Add(new Pdfium.FS_QUADPOINTSF
                {
                    X1 = l,  Y1 = t, X2 = rt, Y2 = t,
                    X3 = l,  Y3 = b, X4 = rt, Y4 = b, // 4점(좌상 우상 좌하 우하)
                });
            }
            return m;
        }

        /// <summary>
        /// Creates the annotation and writes colour, the print flag, the NM id, the T author and
        /// the custom colour key, then fills it by subtype. A memo gets Contents, its rectangle and
        /// the rendered image. Ink gets its width and strokes, and a markup gets its quads; both
        /// then get a bounding rectangle. Returns true only when everything was written, after
        /// calling doc.MarkChanged.
        /// </summary>
        public static bool Add(PdfDoc doc, MarkData m)
        {
            byte[] px = null; int pw = 0, ph = 0;
            if (m.Subtype == MemoType) px = MemoImage.Render(m.Text, out pw, out ph); // 락 밖에서 먼저 렌더
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, m.Page);
                if (page == IntPtr.Zero) return false;
                IntPtr a = IntPtr.Zero;
                bool added = false;
                try
                {
                    a = Pdfium.FPDFPage_CreateAnnot(page, m.Subtype);
                    if (a == IntPtr.Zero) return false;
                    Pdfium.FPDFAnnot_SetColor(a, ColorType, m.R, m.G, m.B, m.A);
                    Pdfium.FPDFAnnot_SetFlags(a, Pdfium.FPDF_ANNOT_FLAG_PRINT);
                    Pdfium.FPDFAnnot_SetStringValue(a, "NM", m.Id);
                    Pdfium.FPDFAnnot_SetStringValue(a, "T", "pidief");
                    Pdfium.FPDFAnnot_SetStringValue(a, ColorKey, ToHex(m)); // 색 원본값(정밀 보존)
                    // Sentinels so the first point or quad sets all four bounds.
                    float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                    if (m.Subtype == MemoType) // 메모 — 텍스트를 Contents 에 두고 렌더 이미지를 주석 스트림에 덧씀
                    {
                        Pdfium.FPDFAnnot_SetStringValue(a, "Contents", m.Text ?? "");
                        var memoRect = new Pdfium.FS_RECTF { Left = m.ML, Top = m.MT, Right = m.MR, Bottom = m.MB };
                        Pdfium.FPDFAnnot_SetRect(a, ref memoRect);
                        // A failed image leaves added false, so finally removes the half-built
                        // memo.
                        if (!AddMemoImage(doc, page, a, m, px, pw, ph)) return false;
                        doc.MarkChanged();
                        return added = true;
                    }
                    if (m.Subtype == Pdfium.FPDF_ANNOT_INK)
                    {
                        // 테두리 폭 = 선 두께
                        Pdfium.FPDFAnnot_SetBorder(a, 0f, 0f, m.Width);
                        // Strokes with no points are skipped, so an ink mark whose strokes are all
                        // empty ends up with no bounds.
                        foreach (var pts in m.Ink)
                        {
                            if (pts.Length == 0) continue;
                            Pdfium.FPDFAnnot_AddInkStroke(a, pts, (UIntPtr)pts.Length);
                            foreach (var p in pts)
                            {
                                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                            }
                        }
                        // Width 2 gives pad 2: the stroke reaches 1pt past its centreline and 1pt
                        // more is left as margin on every side.
                        float pad = m.Width / 2f + 1f;
                        minX -= pad; maxX += pad; minY -= pad; maxY += pad;
                    }
                    else
                    {
                        foreach (var q in m.Quads)
                        {
                            var qq = q; Pdfium.FPDFAnnot_AppendAttachmentPoints(a, ref qq);
                            // Takes X1/X3 as left, X2/X4 as right, Y1/Y2 as top and Y3/Y4 as
                            // bottom, the corner layout TextMark builds.
                            minX = Math.Min(minX, Math.Min(q.X1, q.X3)); maxX = Math.Max(maxX, Math.Max(q.X2, q.X4));
                            maxY = Math.Max(maxY, Math.Max(q.Y1, q.Y2)); minY = Math.Min(minY, Math.Min(q.Y3, q.Y4));
                        }
                    }
                    // No points or quads leave min above max; false is returned, and finally takes
                    // the annotation created above off the page again.
                    if (minX > maxX) return false;
                    // Top takes maxY because page y grows upward.
                    var rect = new Pdfium.FS_RECTF { Left = minX, Top = maxY, Right = maxX, Bottom = minY };
                    Pdfium.FPDFAnnot_SetRect(a, ref rect);
                    doc.MarkChanged();
                    return added = true;
                }
                finally
                {
                    // The handle is closed on every path, success included, before any removal by
                    // index.
                    if (a != IntPtr.Zero) Pdfium.FPDFPage_CloseAnnot(a);
                    // 실패한 주석은 빈 채로 남지 않게 뺀다 — 새 주석은 맨 뒤에 붙는다.
                    if (a != IntPtr.Zero && !added) Pdfium.FPDFPage_RemoveAnnot(page, Pdfium.FPDFPage_GetAnnotCount(page) - 1);
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }

        /// <summary>메모 이미지 픽셀을 Pdfium 비트맵에 옮겨 이미지 객체로 만들고 주석에 덧붙인다.</summary>
        static bool AddMemoImage(PdfDoc doc, IntPtr page, IntPtr annot, MarkData m, byte[] px, int w, int h)
        {
            // Rows are copied one at a time because the source is packed at w×4 bytes per row
            // while PDFium reports its own stride for the bitmap buffer.
            IntPtr bmp = Pdfium.FPDFBitmap_Create(w, h, 0); // BGRA
            if (bmp == IntPtr.Zero) return false;
            try
            {
                IntPtr buf = Pdfium.FPDFBitmap_GetBuffer(bmp);
                int stride = Pdfium.FPDFBitmap_GetStride(bmp);
                for (int r = 0; r < h; r++)
                    System.Runtime.InteropServices.Marshal.Copy(px, r * w * 4, buf + r * stride, w * 4);
                IntPtr img = Pdfium.FPDFPageObj_NewImageObj(doc.Handle);
                if (img == IntPtr.Zero) return false;
                // The bitmap is set with this one page as the only page argument.
                if (Pdfium.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp) == 0) return false;
                // Scales the unit image square to the memo's width and height and moves it to its
                // bottom-left corner; for the 80×30 memo at (100, 670) this is a=80, d=30, e=100,
                // f=670.
                Pdfium.FPDFImageObj_SetMatrix(img, m.MR - m.ML, 0, 0, m.MT - m.MB, m.ML, m.MB);
                return Pdfium.FPDFAnnot_AppendObject(annot, img) != 0;
            }
            finally { Pdfium.FPDFBitmap_Destroy(bmp); }
        }

        /// <summary>
        /// Scans from the last annotation down and removes the first whose NM equals id exactly,
        /// reading the id and closing the handle before removing by index. Unlike FindAt it does
        /// not check the prefix. Returns false if nothing matches or the page fails to load.
        /// </summary>
        public static bool Remove(PdfDoc doc, int pageIndex, string id)
        {
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, pageIndex);
                if (page == IntPtr.Zero) return false;
                try
                {
                    for (int i = Pdfium.FPDFPage_GetAnnotCount(page) - 1; i >= 0; i--)
                    {
                        IntPtr a = Pdfium.FPDFPage_GetAnnot(page, i);
                        if (a == IntPtr.Zero) continue;
                        string nm = GetString(a, "NM");
                        Pdfium.FPDFPage_CloseAnnot(a);
                        if (nm == id)
                        {
                            bool ok = Pdfium.FPDFPage_RemoveAnnot(page, i) != 0;
                            if (ok) doc.MarkChanged();
                            return ok;
                        }
                    }
                    return false;
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>정규화 좌표 허용오차 내 마크 하나를 제거한다(지우개). 제거한 마크 반환.</summary>
        public static MarkData EraseAt(PdfDoc doc, int pageIndex, double fx, double fy, double tolNorm)
            => FindAt(doc, pageIndex, fx, fy, tolNorm, remove: true, onlySubtype: 0);

        /// <summary>정규화 좌표의 메모를 지우지 않고 데이터만 찾는다(더블클릭 편집).</summary>
        public static MarkData MemoAtPoint(PdfDoc doc, int pageIndex, double fx, double fy)
            => FindAt(doc, pageIndex, fx, fy, 0, remove: false, onlySubtype: MemoType);

        /// <summary>
        /// Maps the point to page points and sets a tolerance of tolNorm × page width, at least
        /// 1.5pt; tolNorm 0.01 on a 612pt page gives 6.12pt, and MemoAtPoint's 0 gives 1.5pt. Each
        /// candidate first passes a cheap test against its widened rectangle, then is read and
        /// tested precisely with Hit. With remove false the first hit is returned; otherwise it is
        /// removed, and a failed removal moves on to the next annotation below.
        /// </summary>
        static MarkData FindAt(PdfDoc doc, int pageIndex, double fx, double fy, double tolNorm, bool remove, int onlySubtype)
        {
            lock (Pdfium.Lock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, pageIndex);
                if (page == IntPtr.Zero) return null;
                try
                {
                    DeviceSize(page, out int sx, out int sy, out double wpt);
                    var p = ToPage(page, fx, fy, sx, sy);
                    float tol = (float)Math.Max(1.5, tolNorm * wpt);
                    int n = Pdfium.FPDFPage_GetAnnotCount(page);
                    for (int i = n - 1; i >= 0; i--) // 위에 그려진 마크 우선
                    {
                        IntPtr a = Pdfium.FPDFPage_GetAnnot(page, i);
                        if (a == IntPtr.Zero) continue;
                        MarkData data = null;
                        try
                        {
                            string nm = GetString(a, "NM");
                            // A continue inside try still runs finally, so skipped handles are
                            // closed too.
                            if (nm == null || !nm.StartsWith(Prefix)) continue;
                            int sub = Pdfium.FPDFAnnot_GetSubtype(a);
                            if (sub != Pdfium.FPDF_ANNOT_INK && sub != Pdfium.FPDF_ANNOT_HIGHLIGHT
                                && sub != Pdfium.FPDF_ANNOT_UNDERLINE && sub != Pdfium.FPDF_ANNOT_STRIKEOUT
                                && sub != MemoType) continue; // 지원하는 마크 형식만 대상
                            if (onlySubtype != 0 && sub != onlySubtype) continue;
                            if (Pdfium.FPDFAnnot_GetRect(a, out Pdfium.FS_RECTF rc) == 0) continue;
                            // Left/right and top/bottom are sorted because a stored rectangle may
                            // have them swapped.
                            float rl = Math.Min(rc.Left, rc.Right), rr = Math.Max(rc.Left, rc.Right);
                            float rb = Math.Min(rc.Top, rc.Bottom), rt = Math.Max(rc.Top, rc.Bottom);
                            if (p.X < rl - tol || p.X > rr + tol || p.Y < rb - tol || p.Y > rt + tol) continue;
                            data = Read(a, nm, pageIndex, sub);
                            if (!Hit(data, p, tol)) { data = null; continue; }
                        }
                        finally { Pdfium.FPDFPage_CloseAnnot(a); }
                        if (data != null && !remove) return data;
                        if (data != null && Pdfium.FPDFPage_RemoveAnnot(page, i) != 0) { doc.MarkChanged(); return data; }
                    }
                    return null;
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>
        /// For memos only Contents and the sorted rectangle are read, with alpha fixed at 255 and
        /// no colour lookup. Other subtypes take their colour from ReadColor, then ink reads its
        /// width and paths and markups read their quads.
        /// </summary>
        static MarkData Read(IntPtr a, string id, int pageIndex, int subtype)
        {
            var m = new MarkData { Id = id, Page = pageIndex, Subtype = subtype };
            if (subtype == MemoType)
            {
                m.A = 255;
                m.Text = GetString(a, "Contents") ?? "";
                if (Pdfium.FPDFAnnot_GetRect(a, out Pdfium.FS_RECTF rc) != 0)
                {
                    m.ML = Math.Min(rc.Left, rc.Right); m.MR = Math.Max(rc.Left, rc.Right);
                    m.MB = Math.Min(rc.Top, rc.Bottom); m.MT = Math.Max(rc.Top, rc.Bottom);
                }
                return m;
            }
            ReadColor(a, subtype, m);
            if (subtype == Pdfium.FPDF_ANNOT_INK)
            {
                // The width comes from the border's third value, where Add stores it; 1pt is used
                // when no border can be read.
                m.Width = Pdfium.FPDFAnnot_GetBorder(a, out _, out _, out float w) != 0 ? w : 1f;
                uint n = Pdfium.FPDFAnnot_GetInkListCount(a);
                for (uint i = 0; i < n; i++)
                {
                    // The first call with a null buffer returns the point count, and the second
                    // fills an array of that size; paths with no points are dropped.
                    uint cnt = Pdfium.FPDFAnnot_GetInkListPath(a, i, null, 0);
                    if (cnt == 0) continue;
                    var pts = new Pdfium.FS_POINTF[cnt];
                    Pdfium.FPDFAnnot_GetInkListPath(a, i, pts, cnt);
                    m.Ink.Add(pts);
                }
            }
            else
            {
                ulong n = (ulong)Pdfium.FPDFAnnot_CountAttachmentPoints(a);
                for (ulong i = 0; i < n; i++)
                    if (Pdfium.FPDFAnnot_GetAttachmentPoints(a, (UIntPtr)i, out var q) != 0)
                        m.Quads.Add(q);
            }
            return m;
        }

        /// <summary>
        /// Memos are hit anywhere inside their rectangle widened by tol. Ink is hit when some
        /// segment lies within tol plus half the pen width, and a one-point path counts as a
        /// zero-length segment. Markups are hit inside the box around each quad's four corners
        /// widened by tol, so corner order does not matter.
        /// </summary>
        static bool Hit(MarkData m, Pdfium.FS_POINTF p, float tol)
        {
            if (m.Subtype == MemoType)
                return p.X >= m.ML - tol && p.X <= m.MR + tol && p.Y >= m.MB - tol && p.Y <= m.MT + tol;
            if (m.Subtype == Pdfium.FPDF_ANNOT_INK)
            {
                float reach = tol + m.Width / 2f;
                foreach (var path in m.Ink)
                {
                    if (path.Length == 1 && Dist(p, path[0], path[0]) <= reach) return true;
                    for (int i = 1; i < path.Length; i++)
                        if (Dist(p, path[i - 1], path[i]) <= reach) return true;
                }
                return false;
            }
            foreach (var q in m.Quads)
            {
                float l = Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4)), rgt = Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4));
                float t = Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4)), b = Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4));
                if (p.X >= l - tol && p.X <= rgt + tol && p.Y >= t - tol && p.Y <= b + tol) return true;
            }
            return false;
        }

        /// <summary>
        /// Projects p onto segment a–b, clamps the position u to 0..1 and returns the distance to
        /// that point. a=(0,0), b=(10,0), p=(5,3) gives u=0.5 and distance 3; p=(15,4) clamps u to
        /// 1, giving √41 ≈ 6.40. A zero-length segment gives u=0, the distance to a.
        /// </summary>
        static float Dist(Pdfium.FS_POINTF p, Pdfium.FS_POINTF a, Pdfium.FS_POINTF b)
        {
            float vx = b.X - a.X, vy = b.Y - a.Y;
            float len = vx * vx + vy * vy;
            float u = len <= 0 ? 0 : Math.Max(0f, Math.Min(1f, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len));
            float dx = a.X + u * vx - p.X, dy = a.Y + u * vy - p.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The first call gets the byte size of the UTF-16LE value, including its two-byte
        /// terminator, so 2 or less means the value is empty or missing and null is returned.
        /// </summary>
        static string GetString(IntPtr a, string key)
        {
            uint n = Pdfium.FPDFAnnot_GetStringValue(a, key, IntPtr.Zero, 0);
            if (n <= 2) return null;
            IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)n);
            try
            {
                Pdfium.FPDFAnnot_GetStringValue(a, key, buf, n);
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(buf);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
        }
    }

    /// <summary>메모(쪽지) 이미지 — 스타일을 WPF로 그려 동일한 픽셀을 UI 오버레이와 PDF 주석 양쪽에 사용.</summary>
    internal static class MemoImage
    {
        public const double FontPt = 11;
        public const double PadPt = 6;
        public const double MaxTextPt = 220; // 폭 한계 — 넘으면 줄바꿈
        /// <summary>
        /// Render draws at 3 pixels per point, so a 64×28pt memo becomes 192×84 pixels.
        /// </summary>
        const double PxPerPt = 3;

        public static readonly Color Paper = Color.FromRgb(0xFF, 0xF3, 0xB0);
        public static readonly Color Edge = Color.FromRgb(0xE2, 0xC8, 0x5A);
        public static readonly Color InkColor = Color.FromRgb(0x22, 0x22, 0x22);

        // 폰트 결정 순서: App 리소스 "Pret" → 맑은 고딕
        public static FontFamily Font
        {
            get
            {
                var f = Application.Current?.TryFindResource("Pret") as FontFamily;
                return f ?? new FontFamily("Malgun Gothic");
            }
        }

        /// <summary>
        /// Null or empty text is laid out as one space, so a blank memo still measures one line
        /// high. Font size, wrap width and line height all scale by the same factor, so Measure at
        /// 1 and Render at PxPerPt wrap at the same places.
        /// </summary>
        static FormattedText Layout(string text, double scale)
        {
            var ft = new FormattedText(
                string.IsNullOrEmpty(text) ? " " : text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(Font, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal),
                FontPt * scale,
                new SolidColorBrush(InkColor),
                1.0)
            {
                MaxTextWidth = MaxTextPt * scale,
                LineHeight = 15.95 * scale,
            };
            return ft;
        }

        /// <summary>텍스트와 패딩을 더한 이미지 크기(pt).</summary>
        public static Size Measure(string text)
        {
            // Adds padding on both sides plus one extra point of width; text 50.3pt wide and
            // 15.95pt high gives 51+12+1 = 64 by 16+12 = 28.
            var ft = Layout(text, 1);
            return new Size(Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + PadPt * 2 + 1,
                            Math.Ceiling(ft.Height) + PadPt * 2);
        }

        public static byte[] Render(string text, out int w, out int h)
        {
            Size sz = Measure(text);
            const double scale = PxPerPt;
            // Each side is at least 4 pixels.
            w = Math.Max(4, (int)Math.Ceiling(sz.Width * scale));
            h = Math.Max(4, (int)Math.Ceiling(sz.Height * scale));
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                var pen = new Pen(new SolidColorBrush(Edge), 0.8 * scale); // 테두리 0.8pt
                dc.DrawRectangle(new SolidColorBrush(Paper), pen,
                    new Rect(pen.Thickness / 2, pen.Thickness / 2, w - pen.Thickness, h - pen.Thickness));
                dc.DrawText(Layout(text, scale), new Point(PadPt * scale, PadPt * scale));
            }
            // At 96 dpi one WPF unit is one pixel, so the drawing maps pixel for pixel onto the
            // bitmap.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            var px = new byte[w * h * 4];
            // A stride of w×4 gives the tightly packed rows AddMemoImage copies from.
            rtb.CopyPixels(px, w * 4, 0);
            return px;
        }
    }
}
