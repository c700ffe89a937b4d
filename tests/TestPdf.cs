/*
 * Builds a minimal PDF in memory and writes it to a uniquely named temp file. Each list index plus
 * one is an object number, and the offsets recorded while appending objects feed the
 * cross-reference table.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Pidief.Tests
{
    /// <summary>Writes small PDFs for the tests: pages of a given size, a line of Helvetica text, an optional annotation.</summary>
    internal static class TestPdf
    {
        public static string Write(string name, string annot, params (double W, double H, string Text)[] pages)
        {
            // Page i is object 4+2i and its content stream is 5+2i, so with two pages the
            // annotation becomes object 8.
            int n = pages.Length, annotObj = 4 + 2 * n;
            // The null slot is the page tree, which is filled in once all the kid references are
            // known.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                var (w, h, text) = pages[i];
                kids.Append(4 + 2 * i).Append(" 0 R ");
                // The text starts 72 units from the left edge and 100 below the page top, at 24
                // points.
                string content = text == null ? "" : string.Format(CultureInfo.InvariantCulture, "BT /F1 24 Tf 72 {0} Td ({1}) Tj ET", h - 100, text);
                objs.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R{3} >>",
                    w, h, 5 + 2 * i, annot != null && i == 0 ? " /Annots [" + annotObj + " 0 R]" : ""));
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            objs[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + n + " >>";
            // Appended last so it takes object 4+2n, the number that the first page's /Annots
            // refers to.
            if (annot != null) objs.Add(annot);

            var pdf = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Character counts equal byte offsets here because the file is written as ASCII.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            // Each entry is exactly 20 bytes: a ten-digit offset, generation zero and the in-use
            // flag.
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // The random part keeps files from separate calls apart, and the given name ends the
            // file name.
            string path = Path.Combine(Path.GetTempPath(), "pidief-tests-" + Path.GetRandomFileName() + "-" + name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
