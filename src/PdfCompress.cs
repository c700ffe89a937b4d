/*
 * Shrinks a PDF in one of two ways. ShrinkImages edits an opened document in memory: for each page
 * it collects the image objects, and Reencode decides from pixel size, filters, displayed
 * resolution and transparency whether an image is worth changing. Encode produces the new JPEG
 * bytes, which are loaded back through JpegAccess, and then the page content is regenerated and
 * the document is saved to dst. PagesAsImages instead renders every page to a JPEG and builds a
 * fresh document from those. Pdfium.Lock is taken around each native step rather than the whole
 * run, so other PDFium users can interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    /// <summary>
    /// PDF 줄이기.
    /// 크게 쓰인 사진만 낮은 화질로 다시 넣습니다.
    /// 사진이 아닌 것(벡터·글자)은 건드리지 않아 품질이 유지됩니다.
    /// </summary>
    internal static class PdfCompress
    {
        /// <summary>
        /// Counts for one ShrinkImages run; each image that is handled lands in exactly one of the
        /// two fields.
        /// </summary>
        public sealed class Result
        {
            public int Images;     // 바뀐 사진 수
            public int Skipped;    // 그대로 둔 사진 수(처리하지 못했거나 이득이 없음)
        }

        /// <summary>사진을 DPI·화질에 맞춰 낮추고 dst에 저장합니다.</summary>
        public static Result ShrinkImages(string src, string dst, int dpi, int quality, Action<int, int> progress)
        {
            Result r = new Result();
            // Edits happen only in memory and reach disk through SaveCopy to dst.
            using (PdfDoc doc = PdfDoc.Open(src, null))
            {
                IntPtr h = doc.Handle;
                for (int i = 0; i < doc.PageCount; i++)
                {
                    IntPtr page;
                    // A page that PDFium cannot load is skipped, and no progress is reported for
                    // it.
                    lock (Pdfium.Lock) page = Pdfium.FPDF_LoadPage(h, i);
                    if (page == IntPtr.Zero) continue;
                    bool dirty = false;
                    try
                    {
                        // Handles are gathered under one lock first, so the per-image work below
                        // can release the lock between images.
                        var objs = new List<IntPtr>();
                        lock (Pdfium.Lock)
                        {
                            int n = Pdfium.FPDFPage_CountObjects(page);
                            for (int k = 0; k < n; k++)
                            {
                                IntPtr o = Pdfium.FPDFPage_GetObject(page, k);
                                if (o != IntPtr.Zero && Pdfium.FPDFPageObj_GetType(o) == 3) objs.Add(o);   // 3 = 사진
                            }
                        }
                        foreach (IntPtr img in objs)
                        {
                            byte[] jpg = Reencode(h, page, img, dpi, quality);
                            if (jpg == null) { r.Skipped++; continue; }
                            // JpegAccess keeps the bytes and the read callback alive while the
                            // native load reads them.
                            using (var access = new JpegAccess(jpg))
                            {
                                bool ok;
                                lock (Pdfium.Lock)
                                    ok = Pdfium.FPDFImageObj_LoadJpegFileInline(new[] { page }, 1, img, access.Ptr) != 0;
                                if (ok)
                                {
                                    dirty = true; r.Images++;
                                }
                                else r.Skipped++;
                            }
                        }
                        // Content is regenerated only when at least one image was replaced.
                        if (dirty) lock (Pdfium.Lock) Pdfium.FPDFPage_GenerateContent(page);
                    }
                    finally { lock (Pdfium.Lock) Pdfium.FPDF_ClosePage(page); }
                    if (progress != null) progress(i + 1, doc.PageCount);
                }
                // The document is written only after all pages are done, so an exception midway
                // writes nothing to dst.
                doc.SaveCopy(dst);
            }
            return r;
        }

        /// <summary>
        /// 사진 하나를 필요하면 줄여 JPEG로 다시 만듭니다. 바꾸지 않으면 null.
        /// </summary>
        private static byte[] Reencode(IntPtr doc, IntPtr page, IntPtr img, int dpi, int quality)
        {
            int w, h, fmt, stride;
            byte[] px;
            double scale;
            lock (Pdfium.Lock)
            {
                uint uw, uh;
                if (Pdfium.FPDFImageObj_GetImagePixelSize(img, out uw, out uh) == 0) return null;
                if (uw < 64 || uh < 64) return null;                 // 아이콘·꾸밈 도형은 건드리지 않습니다
                string filters = Filters(img);
                if (filters.Contains("CCITTFax") || filters.Contains("JBIG2")) return null;   // 흑백 팩스·스캔 전용 필터는 건드리지 않습니다

                float l, b, r, t;
                if (Pdfium.FPDFPageObj_GetBounds(img, out l, out b, out r, out t) == 0) return null;
                // Bounds are in points, 72 per inch, floored at 0.01 inch to avoid dividing by
                // zero. For example, 3000 px shown across 432 pt is 6 in, or 500 pixels per inch.
                double shownW = Math.Max(0.01, (r - l) / 72.0), shownH = Math.Max(0.01, (t - b) / 72.0);
                // The denser axis decides, so a stretched image counts by its sharper direction.
                double native = Math.Max(uw / shownW, uh / shownH);
                bool jpeg = filters.Contains("DCT");
                // 표시 크기에 비해 해상도가 목표 DPI보다 충분히 높으면 줄입니다.
                bool downscale = native > dpi * 1.25;
                // For example, 500×499 (249,500 pixels) counts as small, while 500×500 does not.
                if (!downscale && (jpeg || (long)uw * uh < 250000)) return null; // 줄이지 않을 때는 이미 JPEG이거나 작은 그림에 손대지 않습니다

                // 분리형 알파(SMask)가 있는 쪽은 건드리지 않습니다.
                if (HasMask(doc, page, img)) return null;

                IntPtr hbmp = Pdfium.FPDFImageObj_GetBitmap(img);
                if (hbmp == IntPtr.Zero) return null;
                try
                {
                    w = Pdfium.FPDFBitmap_GetWidth(hbmp);
                    h = Pdfium.FPDFBitmap_GetHeight(hbmp);
                    fmt = Pdfium.FPDFBitmap_GetFormat(hbmp);
                    stride = Pdfium.FPDFBitmap_GetStride(hbmp);
                    // Only PDFium's gray, BGR and BGRx layouts (1, 2, 3) pass, because Encode maps
                    // exactly those to WPF formats.
                    if (w <= 0 || h <= 0 || (fmt != 1 && fmt != 2 && fmt != 3)) return null;
                    // Pixels are copied into managed memory so the native bitmap can be destroyed
                    // while the lock is still held.
                    px = new byte[stride * h];
                    Marshal.Copy(Pdfium.FPDFBitmap_GetBuffer(hbmp), px, 0, px.Length);
                }
                finally { Pdfium.FPDFBitmap_Destroy(hbmp); }
                scale = downscale ? (dpi / native) : 1.0;
            }
            // 픽셀 인코딩과 배율 조정은 원본 크기에 비례해 오래 걸립니다. 그동안 PDFium 잠금은 놓아
            // 준비 중인 화면과 썸네일이 사진 처리에 막혀 멈춘 것처럼 보이지 않게 합니다.
            return Encode(px, w, h, stride, fmt, scale, quality);
        }

        private static byte[] Encode(byte[] px, int w, int h, int stride, int fmt, double scale, int quality)
        {
            PixelFormat pf = fmt == 1 ? PixelFormats.Gray8 : fmt == 2 ? PixelFormats.Bgr24 : PixelFormats.Bgr32;
            var src = BitmapSource.Create(w, h, 96, 96, pf, null, px, stride);
            // Scales of 0.98 and above leave the size unchanged and only re-encode. For example,
            // 0.3 on 3000×2000 gives about 900×600.
            if (scale < 0.98)
                src = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            if (pf == PixelFormats.Bgr32)
                src = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);  // JPEG는 32비트를 받지 않습니다
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(src));
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        private static string Filters(IntPtr img)
        {
            var sb = new StringBuilder();
            int n = Pdfium.FPDFImageObj_GetImageFilterCount(img);
            for (int i = 0; i < n; i++)
            {
                // Each name is fetched in two calls, one for its byte length and one into a buffer
                // of that size. Names are joined with a trailing space, e.g. "FlateDecode ", and
                // callers test them with Contains.
                uint len = Pdfium.FPDFImageObj_GetImageFilter(img, i, IntPtr.Zero, 0);
                if (len == 0) continue;
                IntPtr buf = Marshal.AllocHGlobal((int)len);
                try { Pdfium.FPDFImageObj_GetImageFilter(img, i, buf, len); sb.Append(Marshal.PtrToStringAnsi(buf)).Append(' '); }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return sb.ToString();
        }

        /// <summary>화면에 보이는 생성본에 투명 영역이 있으면 원본 알파 가능성으로 보고 보존합니다.</summary>
        private static bool HasMask(IntPtr doc, IntPtr page, IntPtr img)
        {
            IntPtr bmp = Pdfium.FPDFImageObj_GetRenderedBitmap(doc, page, img);
            if (bmp == IntPtr.Zero) return true;   // 확인하지 못했으면 손대지 않습니다
            try
            {
                if (Pdfium.FPDFBitmap_GetFormat(bmp) != 4) return false;   // 알파 채널이 없는 형식
                int w = Pdfium.FPDFBitmap_GetWidth(bmp), h = Pdfium.FPDFBitmap_GetHeight(bmp);
                int stride = Pdfium.FPDFBitmap_GetStride(bmp);
                IntPtr buf = Pdfium.FPDFBitmap_GetBuffer(bmp);
                var row = new byte[w * 4];
                // For example, h=1000 gives a step of 5, so about 200 rows are read.
                int step = Math.Max(1, h / 200);   // 큰 그림은 띄엄띄엄 봅니다(검사 시간을 아낍니다)
                for (int y = 0; y < h; y += step)
                {
                    // Rows are addressed by stride because a row may be longer than w*4 bytes.
                    Marshal.Copy(buf + y * stride, row, 0, row.Length);
                    for (int i = 3; i < row.Length; i += 4) if (row[i] < 250) return true;
                }
                return false;
            }
            finally { Pdfium.FPDFBitmap_Destroy(bmp); }
        }

        /// <summary>쪽마다 통째로 그림(JPEG)으로 바꿔 새 PDF를 짭니다(벡터까지 줄여야 할 때).</summary>
        public static void PagesAsImages(string src, string dst, int dpi, int quality, Action<int, int> progress)
        {
            using (PdfDoc doc = PdfDoc.Open(src, null))
            {
                IntPtr dest;
                lock (Pdfium.Lock) dest = Pdfium.FPDF_CreateNewDocument();
                if (dest == IntPtr.Zero) throw new InvalidOperationException("새 PDF를 만들지 못했습니다.");
                try
                {
                    for (int i = 0; i < doc.PageCount; i++)
                    {
                        Size sz = doc.PageSize(i);
                        // Page width in points becomes pixels at the target dpi: a 612 pt page at
                        // 150 dpi is 8.5 in, or 1275 px. Sizes below 1 pt count as 1.
                        double widthInches = Math.Max(1, sz.Width) / 72.0;
                        int w = (int)Math.Round(widthInches * dpi);
                        // RenderPlain takes the lock itself, and JPEG encoding below runs outside
                        // it after conversion to 24-bit.
                        BitmapSource bmp = doc.RenderPlain(i, w);
                        var enc = new JpegBitmapEncoder { QualityLevel = quality };
                        enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0)));
                        byte[] jpg;
                        using (var ms = new MemoryStream()) { enc.Save(ms); jpg = ms.ToArray(); }
                        // The page is added with the rendered pixel size and the original point
                        // size.
                        lock (Pdfium.Lock) ImagePdf.AddPage(dest, i, jpg, bmp.PixelWidth, bmp.PixelHeight,
                                                            Math.Max(1, sz.Width), Math.Max(1, sz.Height));
                        if (progress != null) progress(i + 1, doc.PageCount);
                    }
                    lock (Pdfium.Lock) PdfBuild.WriteTo(dest, dst);
                }
                finally { lock (Pdfium.Lock) Pdfium.FPDF_CloseDocument(dest); }
            }
        }
    }
}
