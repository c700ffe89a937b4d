using System.Collections.Generic;

namespace Pidief
{
    /// <summary>마크 하나 — 잉크, 형광펜·밑줄·취소선, 메모 주석.</summary>
    internal sealed class MarkData
    {
        public string Id;          // 주석 NM (늘 Marks.Prefix로 시작)
        public int Page;
        public int Subtype;        // PDFium 주석 종류 (13 = 메모 스탬프)
        public byte R, G, B, A;
        public float Width;        // 잉크 선 두께(pt)
        public List<Pdfium.FS_POINTF[]> Ink = new List<Pdfium.FS_POINTF[]>();
        public List<Pdfium.FS_QUADPOINTSF> Quads = new List<Pdfium.FS_QUADPOINTSF>();
        public string Text;        // 메모 글
        public float ML, MT, MR, MB;   // 메모 사각형(쪽 pt)
    }
}
