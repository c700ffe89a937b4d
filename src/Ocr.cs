/*
 * Rasterizes a PDF page into an opaque BGRA buffer for OCR, with classes that hold each page's
 * recognized words and the OCR languages.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Pidief
{
    /// <summary>페이지 비트맵(BGRA) — 윈도우 OCR 입력.</summary>
    internal sealed class OcrImage
    {
        public int Width, Height;
        public byte[] Bgra;

        /// <summary>페이지를 해상도(dpi)·최대 변(maxSide)을 지켜 BGRA 로 래스터화.</summary>
        public static OcrImage From(PdfDoc doc, int page, int dpi, int maxSide)
        {
            Size ps = doc.PageSize(page);
            // Width comes from points at the requested dpi; 612pt at 150 dpi gives 1275 pixels,
            // and height is used only to cap the longest side.
            int w = (int)Math.Round(ps.Width / 72.0 * dpi), h = (int)Math.Round(ps.Height / 72.0 * dpi);
            if (w < 16) w = 16;
            // Shrinks the width so the longest side fits: 1275×1650 with maxSide 1000 gives w =
            // 772.
            if (maxSide > 0 && Math.Max(w, h) > maxSide) w = (int)(w * (maxSide / (double)Math.Max(w, h)));
            var bi = doc.RenderPlain(page, w);
            var img = new OcrImage { Width = bi.PixelWidth, Height = bi.PixelHeight };
            img.Bgra = new byte[img.Width * img.Height * 4];
            bi.CopyPixels(img.Bgra, img.Width * 4, 0);
            // Every alpha byte is set to 255, so the OCR input is fully opaque.
            for (int i = 3; i < img.Bgra.Length; i += 4) img.Bgra[i] = 255; // 알파를 불투명으로
            return img;
        }
    }

    /// <summary>OCR 페이지 결과 — 인식된 단어 좌표.</summary>
    internal sealed class OcrPageResult
    {
        public int Page;
        public int ImageWidth, ImageHeight;
        public string Text;
        public List<OcrWord> Words = new List<OcrWord>();
    }

    /// <summary>OCR 언어 정보(설치 여부 포함).</summary>
    internal sealed class OcrLangInfo
    {
        public string Tag, Name;
        public bool Installed;
    }
}
