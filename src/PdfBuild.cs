/*
 * Builds a new PDF from an ordered list of OutPage entries and writes it over a target path. Save
 * walks the list once and hands each entry to one of three helpers: AddCopies for runs of whole
 * copied pages, AddHalf for one page cut to half its visible box, or AddMerge for two source pages
 * placed as form objects through Measure and Place. Every entry adds exactly one page, so each
 * helper inserts at the plan index and the output order follows the list. The whole build runs
 * under Pdfium.Lock and ends in WriteTo on a temporary file, and only after that succeeds is the
 * target replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Pidief
{
    /// <summary>
    /// 정리된 쪽 계획(OutPage)대로 새 PDF를 만듭니다.
    /// PDFium은 같은 문서에 대한 동시 접근에 안전하지 않아 호출 전체를 잠급니다.
    /// </summary>
    internal static class PdfBuild
    {
        /// <summary>진행 알림(쓴 쪽, 전체).</summary>
        public static void Save(IList<OutPage> pages, string path, Action<int, int> progress)
        {
            // An empty plan fails before any native document or temporary file exists, so the
            // finally block has nothing to release.
            if (pages.Count == 0) throw new InvalidOperationException("저장할 쪽이 없습니다.");

            // 저장이 중간에 실패하거나 진행 알림이 예외를 내도, 문서 핸들은 닫히고 임시 파일은 지워져야 합니다.
            string tmp = path + ".pidief-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // Zero means no document has been created yet, and the finally block closes dest only
            // when it is non-zero.
            IntPtr dest = IntPtr.Zero;
            try
            {
                // Building and writing stay in one lock, and the progress callback also runs while
                // it is held.
                lock (Pdfium.Lock)
                {
                    dest = Pdfium.FPDF_CreateNewDocument();
                    if (dest == IntPtr.Zero) throw new InvalidOperationException("새 PDF를 만들지 못했습니다.");

                    // i indexes the plan and also equals the page count of dest, because every
                    // entry adds one page.
                    int i = 0;
                    while (i < pages.Count)
                    {
                        OutPage it = pages[i];
                        if (it.What == OutPage.Kind.Copy)
                        {
                            // 연속한 원본 쪽은 한 번에 가져옵니다(회전이 있으면 가져온 뒤 바꿈).
                            int run = i;
                            // A run continues while entries are Copy and share the same PdfDoc
                            // instance by reference. For example, Copy A, Copy A, Half A, Copy A
                            // gives a run of two, then the half, then a run of one.
                            while (run < pages.Count && pages[run].What == OutPage.Kind.Copy
                                                     && ReferenceEquals(pages[run].Doc, it.Doc)) run++;
                            AddCopies(dest, Handle(it.Doc), pages, i, run - i);
                            i = run;
                        }
                        else if (it.What == OutPage.Kind.Half) { AddHalf(dest, Handle(it.Doc), it, i); i++; }
                        else { AddMerge(dest, it, i); i++; }

                        // Progress is reported after each step, so a run of five copies advances
                        // the count by five in a single call.
                        if (progress != null) progress(i, pages.Count);
                    }
                    WriteTo(dest, tmp);
                }
                // The target is replaced only after WriteTo has returned. If the delete or move
                // throws, the finally block still removes the temporary file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            finally
            {
                // dest is closed under the lock whether building, writing or the callback failed.
                if (dest != IntPtr.Zero)
                    lock (Pdfium.Lock) { Pdfium.FPDF_CloseDocument(dest); }
                // After a successful move the temporary file no longer exists, so this only
                // removes leftovers. A failed delete is swallowed so that it does not replace the
                // exception already in flight.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* 남는 임시 파일은 지워지지 않아도 됩니다 */ }
            }
        }

        /// <summary>
        /// Resolves an entry's source to its native handle. A null PdfDoc, or one whose handle
        /// Dispose has zeroed, raises ObjectDisposedException before any import is attempted.
        /// </summary>
        private static IntPtr Handle(PdfDoc d)
        {
            IntPtr h = d == null ? IntPtr.Zero : d.Handle;
            if (h == IntPtr.Zero) throw new ObjectDisposedException("PdfDoc", "가져올 PDF가 닫혔습니다.");
            return h;
        }

        /// <summary>원본 쪽 하나를 새 PDF의 destIndex에 가져와 연 쪽을 돌려줍니다.</summary>
        private static IntPtr Import(IntPtr dest, IntPtr sdoc, int srcIndex, int destIndex)
        {
            if (Pdfium.FPDF_ImportPagesByIndex(dest, sdoc, new[] { srcIndex }, 1, destIndex) == 0)
                throw new InvalidOperationException((srcIndex + 1) + "쪽을 가져오지 못했습니다.");
            // The imported page is loaded back from dest so the caller can edit it, and the caller
            // must close it.
            IntPtr page = Pdfium.FPDF_LoadPage(dest, destIndex);
            if (page == IntPtr.Zero) throw new InvalidOperationException((srcIndex + 1) + "쪽을 읽지 못했습니다.");
            return page;
        }

        /// <summary>연속한 쪽을 한 번에 가져옵니다(회전은 가져온 뒤 그 쪽에 더함).</summary>
        private static void AddCopies(IntPtr dest, IntPtr sdoc, IList<OutPage> pages, int at, int count)
        {
            int[] idx = new int[count];
            // idx lists the run's source page numbers in plan order, so one native import fills
            // dest positions at through at+count-1.
            for (int k = 0; k < count; k++) idx[k] = pages[at + k].Src;
            if (Pdfium.FPDF_ImportPagesByIndex(dest, sdoc, idx, (uint)count, at) == 0)
                throw new InvalidOperationException("쪽을 가져오지 못했습니다.");

            for (int k = 0; k < count; k++)
            {
                // Extra quarter turns are added to the page's own rotation modulo 4. For example,
                // a page at 3 with Rot 2 ends at 1.
                int added = pages[at + k].Rot % 4;
                if (added == 0) continue;
                IntPtr p = Pdfium.FPDF_LoadPage(dest, at + k);
                // A page that cannot be loaded keeps its imported rotation instead of failing the
                // save.
                if (p == IntPtr.Zero) continue;
                try { Pdfium.FPDFPage_SetRotation(p, (Pdfium.FPDFPage_GetRotation(p) + added) % 4); }
                finally { Pdfium.FPDF_ClosePage(p); }
            }
        }

        /// <summary>쪽에 실제로 그려지는 영역. CropBox가 없으면 MediaBox, 둘 다 없으면 Letter.</summary>
        private static void VisibleBox(IntPtr page, out float l, out float b, out float r, out float t)
        {
            // Because of the &&, MediaBox is read only when no CropBox was returned, and the
            // default applies only when both reads fail.
            if (Pdfium.FPDFPage_GetCropBox(page, out l, out b, out r, out t) == 0
                && Pdfium.FPDFPage_GetMediaBox(page, out l, out b, out r, out t) == 0)
            { l = 0; b = 0; r = 612; t = 792; }
            // Reversed corners are swapped so that l<=r and b<=t, which the width and midpoint
            // arithmetic in the callers relies on.
            if (r < l) { float tmp = l; l = r; r = tmp; }
            if (t < b) { float tmp = b; b = t; t = tmp; }
        }

        /// <summary>원본 쪽의 절반. 그 쪽은 건드리지 않는 잘린 영역(박스) 둘만 새 PDF에 맡깁니다.</summary>
        private static void AddHalf(IntPtr dest, IntPtr sdoc, OutPage o, int at)
        {
            IntPtr page = Import(dest, sdoc, o.Src, at);
            try
            {
                // The combined rotation is written to the page and also drives the side mapping
                // below.
                int rot = (Pdfium.FPDFPage_GetRotation(page) + o.Rot) % 4;
                Pdfium.FPDFPage_SetRotation(page, rot);

                float l, b, r, t;
                VisibleBox(page, out l, out b, out r, out t);
                // For example, a Letter box of 0,0,612,792 gives midX 306 and midY 396.
                float midX = (l + r) / 2, midY = (b + t) / 2;

                // 회전하면 화면상 위·아래·좌·우는 원본 좌표에서 회전만큼 돕니다.
                OutPage.Side half = o.Half;
                // With rot 1, a clockwise quarter turn, the unrotated left edge is shown at the
                // top, so a requested Top keeps the unrotated Left half. Rot 2 swaps opposite
                // sides, and rot 0 uses the side as given.
                OutPage.Side visual = rot == 1 ? (half == OutPage.Side.Top ? OutPage.Side.Left :
                                                  half == OutPage.Side.Right ? OutPage.Side.Top :
                                                  half == OutPage.Side.Left ? OutPage.Side.Bottom : OutPage.Side.Right)
                                    : rot == 2 ? (half == OutPage.Side.Top ? OutPage.Side.Bottom :
                                                  half == OutPage.Side.Right ? OutPage.Side.Left :
                                                  half == OutPage.Side.Left ? OutPage.Side.Right : OutPage.Side.Top)
                                    : rot == 3 ? (half == OutPage.Side.Top ? OutPage.Side.Right :
                                                  half == OutPage.Side.Right ? OutPage.Side.Bottom :
                                                  half == OutPage.Side.Left ? OutPage.Side.Top : OutPage.Side.Left)
                                    : half;

                // Only the kept half is narrowed: Left on the Letter box gives 0,0,306,792, and
                // Bottom gives 0,0,612,396.
                switch (visual)
                {
                    case OutPage.Side.Left: r = midX; break;
                    case OutPage.Side.Right: l = midX; break;
                    case OutPage.Side.Top: b = midY; break;
                    case OutPage.Side.Bottom: t = midY; break;
                }
                Pdfium.FPDFPage_SetMediaBox(page, l, b, r, t);
                Pdfium.FPDFPage_SetCropBox(page, l, b, r, t);
            }
            finally { Pdfium.FPDF_ClosePage(page); }
        }

        /// <summary>
        /// Reads a source page's combined rotation and visible box, then closes the page and
        /// returns its on-screen size. Width and height swap for odd rotations, so a 612 by 792 box
        /// with rot 1 gives vw 792 and vh 612.
        /// </summary>
        private static void Measure(IntPtr sdoc, int index, int extraRot,
                                    out double vw, out double vh, out int rot,
                                    out float l, out float b, out float r, out float t)
        {
            IntPtr p = Pdfium.FPDF_LoadPage(sdoc, index);
            if (p == IntPtr.Zero) throw new InvalidOperationException((index + 1) + "쪽을 읽지 못했습니다.");
            try
            {
                rot = (Pdfium.FPDFPage_GetRotation(p) + extraRot) % 4;
                VisibleBox(p, out l, out b, out r, out t);
            }
            finally { Pdfium.FPDF_ClosePage(p); }

            double w = r - l, h = t - b;
            vw = rot % 2 == 1 ? h : w;
            vh = rot % 2 == 1 ? w : h;
        }

        /// <summary>두 쪽을 한 장으로 합칩니다. 원본을 복사해 놓지 않고 XObject(가벼운 참조)로 놓습니다.</summary>
        private static void AddMerge(IntPtr dest, OutPage o, int at)
        {
            IntPtr a = Handle(o.Doc), b = Handle(o.Doc2);

            double wa, ha, wb, hb;
            int rotA, rotB;
            float la, ba, ra, ta, lb, bb, rb, tb;
            Measure(a, o.Src, o.Rot, out wa, out ha, out rotA, out la, out ba, out ra, out ta);
            Measure(b, o.Src2, o.Rot2, out wb, out hb, out rotB, out lb, out bb, out rb, out tb);

            double w, h, ax, ay, bx, by;
            // Horizontal puts A on the left and B on the right, each centred vertically. A 600×800
            // and B 500×700 give an 1100×800 page with A at 0,0 and B at 600,50.
            if (o.Horizontal)
            {
                w = wa + wb; h = Math.Max(ha, hb);
                ax = 0; ay = (h - ha) / 2;
                bx = wa; by = (h - hb) / 2;
            }
            else
            {
                // Vertical puts A above B because PDF y grows upward. The same sizes give a
                // 600×1500 page with A at 0,700 and B at 50,0.
                w = Math.Max(wa, wb); h = ha + hb;
                ax = (w - wa) / 2; ay = hb;
                bx = (w - wb) / 2; by = 0;
            }

            IntPtr page = Pdfium.FPDFPage_New(dest, at, w, h);
            if (page == IntPtr.Zero) throw new InvalidOperationException("합친 쪽을 만들지 못했습니다.");
            try
            {
                Place(dest, a, page, o.Src, rotA, la, ba, ra - la, ta - ba, ax, ay);
                Place(dest, b, page, o.Src2, rotB, lb, bb, rb - lb, tb - bb, bx, by);
                // GenerateContent writes the inserted form objects into the page's content stream
                // so that they are saved.
                if (Pdfium.FPDFPage_GenerateContent(page) == 0)
                    throw new InvalidOperationException("합친 쪽의 내용을 만들지 못했습니다.");
            }
            finally { Pdfium.FPDF_ClosePage(page); }
        }

        /// <summary>
        /// 원본 쪽을 XObject로 놓고, 보이는 부분을 새 쪽의 칸에 맞춥니다.
        /// 먼저 보이는 영역의 왼쪽 아래를 원점으로 옮긴 뒤 회전하고 칸의 자리로 보냅니다.
        /// </summary>
        private static void Place(IntPtr dest, IntPtr sdoc, IntPtr page, int srcIndex,
                                  int rot, float l, float b, double w, double h, double x, double y)
        {
            // The source page becomes an XObject in dest. InsertObject hands the form object that
            // draws it to the page, and the XObject handle is closed in finally.
            IntPtr xobj = Pdfium.FPDF_NewXObjectFromPage(dest, sdoc, srcIndex);
            if (xobj == IntPtr.Zero) throw new InvalidOperationException((srcIndex + 1) + "쪽을 가져오지 못했습니다.");
            try
            {
                IntPtr form = Pdfium.FPDF_NewFormObjectFromXObject(xobj);
                if (form == IntPtr.Zero) throw new InvalidOperationException((srcIndex + 1) + "쪽을 놓지 못했습니다.");

                // First the visible box's lower-left corner is moved to the origin, so the box
                // spans 0..w by 0..h.
                Pdfium.FPDFPageObj_Transform(form, 1, 0, 0, 1, -l, -b);
                switch (rot)
                {
                    // Rot 1 maps (x,y) to (y, w−x), so a w by h box becomes h wide and w tall and
                    // stays in positive coordinates.
                    case 1: Pdfium.FPDFPageObj_Transform(form, 0, -1, 1, 0, 0, w); break;
                    // Rot 2 maps (x,y) to (w−x, h−y), a half turn within the same w by h area.
                    case 2: Pdfium.FPDFPageObj_Transform(form, -1, 0, 0, -1, w, h); break;
                    // Rot 3 maps (x,y) to (h−y, x), the opposite quarter turn. Rot 0 needs no step
                    // here.
                    case 3: Pdfium.FPDFPageObj_Transform(form, 0, 1, -1, 0, h, 0); break;
                }
                // Last, the turned box moves to its cell, e.g. 600,50 for B in the horizontal
                // example.
                Pdfium.FPDFPageObj_Transform(form, 1, 0, 0, 1, x, y);
                Pdfium.FPDFPage_InsertObject(page, form);
            }
            finally { Pdfium.FPDF_CloseXObject(xobj); }
        }

        /// <summary>문서를 파일에 씁니다(쪽 정리·페이지로 저장이 같은 길을 씁니다).</summary>
        internal static void WriteTo(IntPtr doc, string path)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // One buffer is reused across callbacks and is only enlarged when a block is
                // bigger than any seen so far.
                byte[] buf = new byte[0];
                Exception error = null;
                // Each native block is copied into the stream. An exception is stored and reported
                // to PDFium as 0 instead of being thrown through the native caller, and it is
                // rethrown after SaveAsCopy returns.
                Pdfium.WriteBlockDelegate write = (self, data, size) =>
                {
                    try
                    {
                        if (buf.Length < (long)size) buf = new byte[(int)size];
                        Marshal.Copy(data, buf, 0, (int)size);
                        fs.Write(buf, 0, (int)size);
                        return 1;
                    }
                    catch (Exception ex) { error = ex; return 0; }
                };
                // The write structure lives in unmanaged memory for the whole save and is freed in
                // finally.
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pdfium.FpdfFileWrite)));
                try
                {
                    var s = new Pdfium.FpdfFileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
                    Marshal.StructureToPtr(s, ptr, false);
                    int ok = Pdfium.FPDF_SaveAsCopy(doc, ptr, 0);
                    GC.KeepAlive(write);   // 네이티브가 부르는 동안 콜백이 치워지지 않도록
                    // A stored stream error is checked first because it is the more specific cause
                    // when SaveAsCopy also fails.
                    if (error != null) throw new IOException("파일을 쓰지 못했습니다: " + error.Message, error);
                    if (ok == 0) throw new InvalidOperationException("PDF를 저장하지 못했습니다.");
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
        }
    }
}
