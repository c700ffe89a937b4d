using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    /// <summary>
    /// 그림 ↔ PDF.
    /// 그림 한 장을 한 쪽(A4 안에 맞춘 크기)으로 넣고, PDF 쪽들을 그림 파일로 꺼냅니다.
    /// </summary>
    internal static class ImagePdf
    {
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>WPF가 읽을 수 있는 그림 파일인지(확장자로).</summary>
        public static bool IsImage(string path)
        {
            return Array.IndexOf(Extensions, Path.GetExtension(path ?? "").ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// dest의 index 자리에 widthPt × heightPt 쪽을 새로 만들고 JPEG로 겉면 전체를 채웁니다.
        /// 부르는 쪽이 Pdfium.Lock을 쥐고 있어야 합니다.
        /// </summary>
        public static void AddPage(IntPtr dest, int index, byte[] jpg, int pixelWidth, int pixelHeight, double widthPt, double heightPt)
        {
            IntPtr page = Pdfium.FPDFPage_New(dest, index, widthPt, heightPt);
            if (page == IntPtr.Zero) throw new InvalidOperationException("새 쪽을 만들지 못했습니다.");
            try
            {
                IntPtr img = Pdfium.FPDFPageObj_NewImageObj(dest);
                // The object is handed to the page at once, so it is freed with the page even when
                // a later step fails.
                if (img == IntPtr.Zero || Pdfium.FPDFPage_InsertObject(page, img) == 0)
                    throw new InvalidOperationException("그림을 쪽에 넣지 못했습니다.");
                using (var access = new JpegAccess(jpg))
                {
                    if (Pdfium.FPDFImageObj_LoadJpegFileInline(new[] { page }, 1, img, access.Ptr) == 0)
                        throw new InvalidOperationException("그림(JPEG)을 읽지 못했습니다.");
                }
                // The unit image square is stretched over the whole page.
                Pdfium.FPDFImageObj_SetMatrix(img, widthPt, 0, 0, heightPt, 0, 0);
                if (Pdfium.FPDFPage_GenerateContent(page) == 0)
                    throw new InvalidOperationException("그림 쪽의 내용을 만들지 못했습니다.");
            }
            finally { Pdfium.FPDF_ClosePage(page); }
        }

        /// <summary>그림마다 한 쪽인 새 PDF를 만듭니다. 진행 알림(한 장 수, 전체).</summary>
        public static void Make(IList<string> images, string dest, Action<int, int> progress)
        {
            Pdfium.EnsureReady();
            string tmp = dest + ".pidief-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            IntPtr doc;
            lock (Pdfium.Lock) doc = Pdfium.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new InvalidOperationException("새 PDF를 만들지 못했습니다.");
            try
            {
                for (int i = 0; i < images.Count; i++)
                {
                    BitmapSource bmp = Load(images[i]);
                    var enc = new JpegBitmapEncoder { QualityLevel = 90 };
                    enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0)));
                    byte[] jpg;
                    using (var ms = new MemoryStream()) { enc.Save(ms); jpg = ms.ToArray(); }
                    // The picture keeps its shape inside A4, turned to landscape when it is wider
                    // than tall. A 4000×3000 photo gives 793×595 pt.
                    bool wide = bmp.PixelWidth > bmp.PixelHeight;
                    double scale = Math.Min((wide ? 842.0 : 595.0) / bmp.PixelWidth, (wide ? 595.0 : 842.0) / bmp.PixelHeight);
                    lock (Pdfium.Lock) AddPage(doc, i, jpg, bmp.PixelWidth, bmp.PixelHeight,
                                               bmp.PixelWidth * scale, bmp.PixelHeight * scale);
                    if (progress != null) progress(i + 1, images.Count);
                }
                lock (Pdfium.Lock) PdfBuild.WriteTo(doc, tmp);
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            finally
            {
                lock (Pdfium.Lock) Pdfium.FPDF_CloseDocument(doc);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>그림을 읽고 사진의 방향(EXIF Orientation)대로 바로 세웁니다.</summary>
        private static BitmapSource Load(string path)
        {
            BitmapFrame frame;
            int o;
            using (var fs = File.OpenRead(path))
            {
                frame = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                try { o = Convert.ToInt32((frame.Metadata as BitmapMetadata)?.GetQuery("/app1/ifd/{ushort=274}") ?? 1); }
                catch { o = 1; }   // 방향 정보가 없는 형식
            }
            // Values 2, 4, 5 and 7 are mirrored; 3 and 4 turn half way, 6 and 7 a quarter right,
            // 5 and 8 a quarter left.
            var t = new TransformGroup();
            if (o == 2 || o == 4 || o == 5 || o == 7) t.Children.Add(new ScaleTransform(-1, 1));
            t.Children.Add(new RotateTransform(o == 3 || o == 4 ? 180 : o == 6 || o == 7 ? 90 : o == 5 || o == 8 ? 270 : 0));
            return o >= 2 && o <= 8 ? new TransformedBitmap(frame, t) : (BitmapSource)frame;
        }

        /// <summary>PDF의 쪽 i를 paths[i]에 그림(JPG 또는 PNG)으로 저장합니다.</summary>
        public static void Export(string pdf, IList<string> paths, bool jpg, int dpi, Action<int, int> progress)
        {
            using (PdfDoc doc = PdfDoc.Open(pdf, null))
            {
                for (int i = 0; i < paths.Count; i++)
                {
                    // Pixel width follows page width and dpi, as in PdfCompress.PagesAsImages.
                    int w = (int)Math.Round(Math.Max(1, doc.PageSize(i).Width) / 72.0 * dpi);
                    BitmapEncoder enc = jpg ? new JpegBitmapEncoder { QualityLevel = 90 } : new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(doc.RenderPlain(i, w), PixelFormats.Bgr24, null, 0)));
                    string tmp = paths[i] + ".tmp";
                    try
                    {
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write)) enc.Save(fs);
                        if (File.Exists(paths[i])) File.Delete(paths[i]);
                        File.Move(tmp, paths[i]);
                    }
                    finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                    if (progress != null) progress(i + 1, paths.Count);
                }
            }
        }
    }
}
