/*
 * Exercises the engine without any window: each test builds small PDFs with TestPdf.Write or opens
 * fixture files such as locked.pdf and red.jpg from the working folder, runs one operation through
 * PdfDoc, PdfBuild, OcrPdf, Marks, ImagePdf, UpdateService or OcrRunner, and then reopens or
 * inspects the result. Documents sit in using blocks so their handles close before the output is
 * reopened, and Pdfium.Lock is taken here only where a test calls Pdfium directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Pidief.Tests
{
    /// <summary>One test a job that runs without WPF, through the program's own classes.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Takes the lock itself because it calls Pdfium directly instead of through PdfDoc, and
        /// rounds to whole points so sizes compare exactly, so 791.9999 reads as 792.
        /// </summary>
        private static (double W, double H) SizeOf(PdfDoc doc, int page)
        {
            lock (Pdfium.Lock)
            {
                Pdfium.FPDF_GetPageSizeByIndex(doc.Handle, page, out double w, out double h);
                return (Math.Round(w), Math.Round(h));
            }
        }

        /// <summary>
        /// The whole text of a page, from character 0 through the page's character count.
        /// </summary>
        private static string TextOf(PdfDoc doc, int page) => doc.GetText(page, 0, doc.CharCount(page));

        /// <summary>
        /// A new random name on each call keeps tests that run in parallel from writing the same
        /// output file.
        /// </summary>
        private static string TempPdf() => Path.Combine(Path.GetTempPath(), "pidief-tests-" + Guid.NewGuid().ToString("N") + ".pdf");

        /// <summary>
        /// A red ink stroke from 100,100 to 200,200 in page points with border width 3; {0} fills
        /// the NM name, and point 150,150 lies on the stroke.
        /// </summary>
        private const string Ink = "<< /Type /Annot /Subtype /Ink /Rect [90 90 210 210] /NM ({0}) /InkList [[100 100 200 200]] /C [1 0 0] /Border [0 0 3] >>";

        [Fact]
        public void Open_CountsPages_AsksForPassword_RefusesOtherFiles()
        {
            // Each tuple is width, height and text of one page; null gives a page without text.
            using (var doc = PdfDoc.Open(TestPdf.Write("two.pdf", null, (612, 792, "one"), (300, 400, null)), null))
                Assert.Equal(2, doc.PageCount);

            var locked = Assert.Throws<PdfOpenException>(() => PdfDoc.Open("locked.pdf", null));
            Assert.True(locked.NeedsPassword);
            using (var doc = PdfDoc.Open("locked.pdf", "pidief"))
                Assert.Equal("Secret", TextOf(doc, 0));

            string notPdf = Path.GetTempFileName();
            File.WriteAllText(notPdf, "just some words");
            // A plain text file also throws PdfOpenException but with NeedsPassword false, which
            // is what tells a missing password apart from a file that is no PDF.
            Assert.False(Assert.Throws<PdfOpenException>(() => PdfDoc.Open(notPdf, null)).NeedsPassword);
        }

        [Fact]
        public void Text_ReadsWordsAndCharacters()
        {
            using (var doc = PdfDoc.Open(TestPdf.Write("text.pdf", null, (612, 792, "Hello world")), null))
            {
                Assert.Equal("Hello world", TextOf(doc, 0));
                // Character 8 is the r of world, and the word spans indices 6 to 10, so end is the
                // index of the last letter rather than one past it.
                doc.WordAt(0, 8, out int start, out int end);
                Assert.Equal((6, 10), (start, end));
                // The middle of the 'w' box, as a fraction of the page from its top left.
                double[] r = doc.RangePageRects(0, 6, 1)[0];
                // The rectangle is in page points with y upward, while CharAt takes fractions
                // measured from the top left, so the middle y is flipped as 1 minus y over 792.
                Assert.Equal(6, doc.CharAt(0, (r[0] + r[2]) / 2 / 612, 1 - (r[1] + r[3]) / 2 / 792, false));
                Assert.Equal(-1, doc.CharAt(0, 0.9, 0.9, false));
            }
        }

        [Fact]
        public void Build_SavesPlannedOrderAndAddedRotation()
        {
            string dest = TempPdf();
            using (var a = PdfDoc.Open(TestPdf.Write("a.pdf", null, (612, 792, "A1"), (612, 792, "A2")), null))
            using (var b = PdfDoc.Open(TestPdf.Write("b.pdf", null, (612, 792, "B1")), null))
                PdfBuild.Save(new List<OutPage> { OutPage.Copy(b, 0, 0), OutPage.Copy(a, 1, 1), OutPage.Copy(a, 0, 0) }, dest, null);
            using (var doc = PdfDoc.Open(dest, null))
            {
                Assert.Equal(new[] { "B1", "A2", "A1" }, new[] { TextOf(doc, 0), TextOf(doc, 1), TextOf(doc, 2) });
                Assert.Equal((612, 792), SizeOf(doc, 0));
                Assert.Equal((792, 612), SizeOf(doc, 1));
            }
        }

        [Fact]
        public void Build_SplitsAndMerges()
        {
            string dest = TempPdf();
            using (var a = PdfDoc.Open(TestPdf.Write("pages.pdf", null, (612, 792, "tall"), (792, 612, "wide")), null))
                PdfBuild.Save(new List<OutPage>
                {
                    OutPage.HalfOf(a, 0, 0, OutPage.Side.Left), OutPage.HalfOf(a, 0, 0, OutPage.Side.Right),
                    OutPage.HalfOf(a, 0, 1, OutPage.Side.Top),
                    OutPage.MergeOf(a, 0, 0, a, 1, 0, true), OutPage.MergeOf(a, 0, 0, a, 1, 0, false),
                }, dest, null);
            using (var doc = PdfDoc.Open(dest, null))
            {
                // Left and right halves of the 612 by 792 page are 306 by 792 each, and the top
                // half of the 792 by 612 page is 792 by 306.
                Assert.Equal((306, 792), SizeOf(doc, 0));
                Assert.Equal((306, 792), SizeOf(doc, 1));
                Assert.Equal((792, 306), SizeOf(doc, 2));
                // Merging with true sets the pages side by side, 612 plus 792 gives 1404 wide and
                // 792 high; false stacks them, 792 wide and 792 plus 612 gives 1404 high.
                Assert.Equal((1404, 792), SizeOf(doc, 3));
                Assert.Equal((792, 1404), SizeOf(doc, 4));
            }
        }

        [Fact]
        public void OcrPdf_AddsReadWords_SkipsPagesWithText()
        {
            var scan = new OcrPageResult { Page = 0, ImageWidth = 612, ImageHeight = 792 };
            scan.Words.Add(new OcrWord { Text = "hello", X = 72, Y = 100, W = 80, H = 20 });
            scan.Words.Add(new OcrWord { Text = "world", X = 160, Y = 100, W = 80, H = 20, LineEnd = true });
            var typed = new OcrPageResult { Page = 1, ImageWidth = 612, ImageHeight = 792 };
            typed.Words.Add(new OcrWord { Text = "again", X = 72, Y = 100, W = 80, H = 20, LineEnd = true });
            string dest = TempPdf();
            using (var src = PdfDoc.Open(TestPdf.Write("scan.pdf", null, (612, 792, null), (612, 792, "This page has its own text")), null))
                Assert.Equal(1, OcrPdf.Save(src, new[] { scan, typed }, dest, (i, n) => { }));
            using (var doc = PdfDoc.Open(dest, null))
            {
                Assert.Contains("hello", TextOf(doc, 0));
                Assert.Contains("world", TextOf(doc, 0));
                Assert.DoesNotContain("again", TextOf(doc, 1));
            }
        }

        [Fact]
        public void Eraser_RemovesOnlyOwnMarksUnderThePoint()
        {
            // Point 150,150 of the page as fractions from the top left, about 0.245 and 0.811, the
            // middle of the ink stroke.
            double fx = 150 / 612.0, fy = 1 - 150 / 792.0;
            using (var doc = PdfDoc.Open(TestPdf.Write("ink.pdf", string.Format(Ink, "pidief-0123456789abcdef"), (612, 792, null)), null))
            {
                // A point far from the stroke with a tolerance of 0.005 of the page finds nothing.
                Assert.Null(Marks.EraseAt(doc, 0, 0.9, 0.1, 0.005));
                MarkData m = Marks.EraseAt(doc, 0, fx, fy, 0.005);
                // The erased mark comes back with the color 1 0 0 turned into 255, 0, 0 and the
                // width 3 taken from /Border.
                Assert.Equal((255, 0, 0, 3f), (m.R, m.G, m.B, m.Width));
                // The mark is gone after the first erase, so a second one at the same point finds
                // nothing.
                Assert.Null(Marks.EraseAt(doc, 0, fx, fy, 0.005));
            }
            // The same stroke under a name without the program's prefix stays untouched.
            using (var doc = PdfDoc.Open(TestPdf.Write("other.pdf", string.Format(Ink, "someone-else"), (612, 792, null)), null))
                Assert.Null(Marks.EraseAt(doc, 0, fx, fy, 0.005));
        }

        [Fact]
        public void ImagePdf_AddPage_FillsThePageWithOneImage()
        {
            // Initialises the library itself because the test calls Pdfium directly, then holds
            // the lock for the whole block since AddPage requires it.
            Pdfium.EnsureReady();
            lock (Pdfium.Lock)
            {
                IntPtr doc = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    ImagePdf.AddPage(doc, 0, File.ReadAllBytes("red.jpg"), 4, 2, 300, 150);
                    Pdfium.FPDF_GetPageSizeByIndex(doc, 0, out double w, out double h);
                    Assert.Equal((300.0, 150.0), (w, h));
                    IntPtr page = Pdfium.FPDF_LoadPage(doc, 0);
                    // The single object on the page is the image AddPage inserted, and its bounds
                    // equal the 300 by 150 page because SetMatrix stretches the unit square over
                    // it.
                    Assert.Equal(1, Pdfium.FPDFPage_CountObjects(page));
                    IntPtr img = Pdfium.FPDFPage_GetObject(page, 0);
                    Assert.Equal(3, Pdfium.FPDFPageObj_GetType(img));
                    Pdfium.FPDFPageObj_GetBounds(img, out float l, out float b, out float r, out float t);
                    Assert.Equal((0f, 0f, 300f, 150f), (l, b, r, t));
                    // The page is closed before the finally block closes its document.
                    Pdfium.FPDF_ClosePage(page);
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
        }

        [Fact]
        public void Update_IsNewer_ComparesByNumber()
        {
            // 1.0.10 must count as newer even though a plain string comparison would sort it
            // before 1.0.9; the asserts together expect the current version to lie between 0.9.9
            // and 1.0.10, and text that is no version is never newer.
            Assert.True(UpdateService.IsNewer("1.0.10"));
            Assert.False(UpdateService.IsNewer("0.9.9"));
            Assert.False(UpdateService.IsNewer(AppInfo.Version));
            Assert.False(UpdateService.IsNewer("new"));
        }

        [Fact]
        public void OcrRunner_Join_DividesOnlySeveralPages()
        {
            var one = new OcrPageResult { Page = 0, Text = "first" };
            var two = new OcrPageResult { Page = 1, Text = "second" };
            // A single page gives its text and a line break with no page heading, while several
            // pages each get an N쪽 heading placed before that page's text.
            Assert.Equal("first" + Environment.NewLine, OcrRunner.Join(new[] { one }));
            string both = OcrRunner.Join(new[] { one, two });
            Assert.Contains("1쪽", both);
            Assert.True(both.IndexOf("2쪽") < both.IndexOf("second"));
        }
    }
}
