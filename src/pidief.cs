/*
 * Reads text from PDF pages with the Windows OCR engine and can lay that text back into a copy of
 * the PDF as invisible text. OcrRunner renders each chosen page to an image, passes it to
 * WinOcr.RecognizeAsync one page at a time and tidies the text. OcrPdf.Save then loads a memory
 * copy of the document into pdfium and places each recognized word as an invisible text object
 * stretched over the word's pixel box. WinOcr also reports which recognizer languages are
 * installed, matching them against a fixed tag table, and installs missing ones through an
 * elevated PowerShell run. In OcrPdf.Save, each pdfium call on the working copy is made while
 * holding Pdfium.Lock, and OutPage and PageItem hold data for building an output document and
 * showing pages in a list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Pidief
{
    /// Windows OCR 엔진 — 설치된 언어 목록, 언어 팩 설치, 인식.
    internal static class WinOcr
    {
        /// 설치된 OCR 언어 (BCP-47 태그, 보기 이름). Windows 엔진만 쓰므로 이 명단이 곧 지원 범위다.
        /// 엔진을 부를 수 없으면 빈 목록을 돌려준다.
        public static List<KeyValuePair<string, string>> Languages()
        {
            try
            {
                return LanguagesCore();
            }
            catch
            {
                return new List<KeyValuePair<string, string>>();
            }
        }

        /// Windows OCR을 쓸 수 있는가.
        public static bool Supported()
        {
            try
            {
                return SupportedCore();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Kept out of line so that a failure to load the Windows Runtime OCR types happens when
        /// this method is compiled and called, inside the try of Supported, which then reports
        /// false; a MaxImageDimension of 0 also counts as unsupported.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SupportedCore()
        {
            return OcrEngine.MaxImageDimension != 0;
        }

        /// <summary>
        /// Out of line for the same reason as SupportedCore, so Languages can turn a load failure
        /// into an empty list; each installed recognizer language becomes its tag paired with the
        /// name NiceName picks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<KeyValuePair<string, string>> LanguagesCore()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var l in OcrEngine.AvailableRecognizerLanguages)
            {
                list.Add(new KeyValuePair<string, string>(l.LanguageTag, NiceName(l.LanguageTag, l.DisplayName)));
            }
            return list;
        }

        /// 보여 줄 OCR 언어 표 (태그, 이름).
        static readonly string[,] Known = new string[,]
        {
            {"ko-KR","한국어"},    {"en-US","영어(미국)"}, {"en-GB","영어(영국)"}, {"ja-JP","일본어"},
            {"zh-CN","중국어(간체)"},{"zh-TW","중국어(번체)"},{"zh-HK","중국어(홍콩)"},
            {"de-DE","독일어"},    {"fr-FR","프랑스어"},   {"fr-CA","프랑스어(캐나다)"},
            {"es-ES","스페인어"},  {"es-MX","스페인어(멕시코)"},
            {"it-IT","이탈리아어"},{"pt-BR","포르투갈어(브라질)"},{"pt-PT","포르투갈어"},
            {"ru-RU","러시아어"},  {"ar-SA","아랍어"},    {"tr-TR","터키어"},
            {"nl-NL","네덜란드어"},{"pl-PL","폴란드어"},  {"sv-SE","스웨덴어"},
            {"da-DK","덴마크어"},  {"nb-NO","노르웨이어"},{"fi-FI","핀란드어"},
            {"cs-CZ","체코어"},    {"sk-SK","슬로바키아어"},{"hu-HU","헝가리어"},
            {"ro-RO","루마니아어"},{"el-GR","그리스어"},  {"bg-BG","불가리아어"},
            {"hr-HR","크로아티아어"},{"sl-SI","슬로베니아어"},
            {"sr-LATN-RS","세르비아어(라틴)"},{"sr-CYRL-RS","세르비아어(키릴)"},
            {"bs-LATN-BA","보스니아어"},
        };

        /// 언어 표와 설치된 목록을 합친다.
        public static List<OcrLangInfo> Catalog()
        {
            // Builds one entry per row of Known, in table order; installed languages absent from
            // the table do not appear, and Installed is true when any installed tag matches the
            // row through Matches.
            var installed = Languages();
            var list = new List<OcrLangInfo>();
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                var tag = Known[i, 0];
                bool has = false;
                foreach (var kv in installed)
                {
                    if (Matches(kv.Key, tag)) has = true;
                }
                list.Add(new OcrLangInfo { Tag = tag, Name = Known[i, 1], Installed = has });
            }
            return list;
        }

        /// 한국어 OCR이 설치돼 있는가.
        public static bool HasKorean()
        {
            // Reads the installed list fresh on each call; an engine failure gives an empty list
            // and so false.
            foreach (var kv in Languages()) if (Matches(kv.Key, "ko-KR")) return true;
            return false;
        }

        /// 설치된 언어 태그가 표의 태그와 같은 언어인가. Windows는 패키지에 따라 zh-Hans/zh-Hant로 답한다.
        private static bool Matches(string installed, string tag)
        {
            // Compares case-insensitively, treating a null installed tag as empty. Beyond exact
            // equality, the three Chinese rows accept script-based tags, and a bare tag matches
            // any table tag of that language, e.g. installed "ko" matches "ko-KR" because "ko" has
            // no hyphen and "ko-kr" starts with "ko-". A regional tag such as "en-GB" does not
            // match "en-US".
            var v = (installed ?? "").ToLowerInvariant(); var k = tag.ToLowerInvariant();
            if (v == k) return true;
            if (k == "zh-cn") return v.StartsWith("zh-hans") || v == "zh-cn";
            if (k == "zh-tw") return v == "zh-tw" || v == "zh-hant" || v == "zh-hant-tw";
            if (k == "zh-hk") return v == "zh-hk" || v == "zh-hant-hk";
            return v.IndexOf('-') < 0 && k.StartsWith(v + "-");
        }

        // ---- 언어 팩 설치 ----

        /// 관리자 권한의 PowerShell로 OCR 언어 팩을 설치한다. 언어마다 (태그, 성공, 오류 글)을 돌려준다.
        public static Task<List<Tuple<string, bool, string>>> InstallAsync(IList<string> tags)
        {
            // The whole install runs on a thread-pool thread because it blocks until the elevated
            // PowerShell process exits.
            return Task.Run(() =>
            {
                // The elevated process is started through the shell, so its output cannot be
                // redirected; it writes its results to this uniquely named temp file instead, one
                // line per tag.
                string outFile = Path.Combine(Path.GetTempPath(),
                    "pidief-ocr-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
                var sb = new StringBuilder();
                // $ErrorActionPreference='Stop' turns errors from Add-WindowsCapability into
                // terminating ones so the per-tag catch records them.
                sb.Append("$ErrorActionPreference='Stop'; $out=@(); ");
                sb.Append("foreach($t in @(");
                for (int i = 0; i < tags.Count; i++)
                {
                    // Each tag becomes a single-quoted PowerShell string, with single quotes
                    // removed from the tag so it cannot end the literal early. Example: tags ko-KR
                    // and ja-JP give @('ko-KR','ja-JP').
                    sb.Append(i > 0 ? "," : "").Append("'").Append(tags[i].Replace("'", "")).Append("'");
                }
                // Each tag is installed inside its own try, so one failure is recorded as
                // "tag|fail|message" and the loop goes on, while success records "tag|ok|".
                // Whitespace runs in the message, line breaks included, collapse to single spaces
                // so each result stays on one line.
                sb.Append(")){ try { Add-WindowsCapability -Online -Name ('Language.OCR~~~' + $t + '~0.0.1.0') | Out-Null; $out += ($t + '|ok|') } ");
                sb.Append("catch { $out += ($t + '|fail|' + ($_.Exception.Message -replace '\\s+',' ')) } }; ");
                // The path sits in a single-quoted literal, where PowerShell escapes a quote by
                // doubling it.
                sb.Append("$out | Set-Content -LiteralPath '").Append(outFile.Replace("'", "''")).Append("' -Encoding UTF8");
                // -EncodedCommand takes Base64 of the UTF-16LE script, which is what
                // Encoding.Unicode produces; this also avoids quoting the script on the command
                // line.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(sb.ToString()));
                // Verb "runas" asks for elevation and works only with UseShellExecute set to true.
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                try
                {
                    Process p;
                    try
                    {
                        p = Process.Start(psi);
                    }
                    catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                    {
                        throw new OperationCanceledException("관리자 확인을 취소했습니다.");
                    }
                    if (p == null)
                    {
                        throw new InvalidOperationException("설치 도구를 시작하지 못했습니다.");
                    }
                    using (p)
                    {
                        // Blocks until the installer exits; the result file is read only after
                        // that.
                        p.WaitForExit();
                    }
                    // No file means the script never reached its Set-Content step, so there is no
                    // per-language result to report.
                    if (!File.Exists(outFile))
                    {
                        throw new InvalidOperationException("설치 결과를 받지 못했습니다.");
                    }
                    var result = new List<Tuple<string, bool, string>>();
                    foreach (string line in File.ReadAllLines(outFile, Encoding.UTF8))
                    {
                        // Splitting into at most three parts keeps any '|' inside an error message
                        // in the third part; lines with fewer than two parts, such as blank ones,
                        // are skipped, and success means the second part is exactly "ok".
                        string[] parts = line.Split(new[] { '|' }, 3);
                        if (parts.Length >= 2)
                        {
                            result.Add(Tuple.Create(parts[0], parts[1] == "ok", parts.Length > 2 ? parts[2] : ""));
                        }
                    }
                    return result;
                }
                finally
                {
                    // The temp file is removed whether the install succeeded, failed or was
                    // cancelled; a delete error is ignored.
                    try { if (File.Exists(outFile)) File.Delete(outFile); }
                    catch { }
                }
            });
        }

        /// 표에 있는 언어의 이름. 없으면 태그 그대로.
        public static string NameOf(string tag)
        {
            // Case-insensitive lookup in Known; a tag not in the table, e.g. "en", comes back
            // unchanged.
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                if (string.Equals(Known[i, 0], tag, StringComparison.OrdinalIgnoreCase)) return Known[i, 1];
            }
            return tag;
        }

        /// Windows 엔진이 받는 그림의 최대 변, 픽셀. 엔진을 부를 수 없으면 4000.
        public static int MaxSide()
        {
            // OcrRunner passes this value to OcrImage.From for every page of a run.
            try
            {
                return MaxSideCore();
            }
            catch
            {
                return 4000;
            }
        }

        /// <summary>
        /// Out of line for the same reason as SupportedCore; the engine's unsigned value is cast to
        /// int.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int MaxSideCore()
        {
            return (int)OcrEngine.MaxImageDimension;
        }

        // ---- 인식 ----

        /// 그림 한 장을 Windows OCR로 읽는다 — 줄 글과 단어 위치.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<OcrPageResult> RecognizeAsync(OcrImage img, string tag)
        {
            // TryCreateFromLanguage returns null rather than throwing when it cannot make an
            // engine for the language, so null becomes an error naming the tag.
            var engine = OcrEngine.TryCreateFromLanguage(new Language(tag));
            if (engine == null)
            {
                throw new InvalidOperationException("Windows OCR을 '" + tag + "' 언어로 시작하지 못했습니다.");
            }
            // The BGRA bytes are copied into a SoftwareBitmap of the given width and height, so
            // img.Bgra must hold at least Width×Height×4 bytes; the bitmap is released once
            // recognition ends.
            using (var bmp = SoftwareBitmap.CreateCopyFromBuffer(
                img.Bgra.AsBuffer(), BitmapPixelFormat.Bgra8, img.Width, img.Height, BitmapAlphaMode.Premultiplied))
            {
                // ConfigureAwait(false) lets the rest run on any thread, since nothing here needs
                // the caller's context.
                var res = await engine.RecognizeAsync(bmp).AsTask().ConfigureAwait(false);
                // Word boxes are in pixels of this image, so its size is stored with them;
                // AddWords uses it to map boxes onto the page.
                var r = new OcrPageResult { ImageWidth = img.Width, ImageHeight = img.Height };
                var sb = new StringBuilder();
                foreach (var line in res.Lines)
                {
                    sb.AppendLine(line.Text);
                    var ws = line.Words;
                    for (int i = 0; i < ws.Count; i++)
                    {
                        var b = ws[i].BoundingRect;
                        // Words with blank text or an empty box are dropped. LineEnd marks the
                        // last word the engine gave for its line, and AddWords uses it to decide
                        // whether to add a trailing space.
                        if (string.IsNullOrWhiteSpace(ws[i].Text) || b.Width <= 0 || b.Height <= 0) continue;
                        r.Words.Add(new OcrWord
                        {
                            Text = ws[i].Text,
                            X = b.X, Y = b.Y, W = b.Width, H = b.Height,
                            LineEnd = i == ws.Count - 1
                        });
                    }
                }
                r.Text = sb.ToString();
                return r;
            }
        }

        // ---- 언어 이름 ----

        private static string NiceName(string tag, string display)
        {
            // Picks a display name in order: fixed names for Korean, English, Japanese and the two
            // Chinese scripts, then the Known table, then the engine's display name, then the tag.
            // For example "en-US" gets the short English name rather than the table's US-qualified
            // one, while "en-GB" gets the table wording.
            var v = (tag ?? "").ToLowerInvariant();
            if (v.StartsWith("ko")) return "한국어";
            if (v == "en" || v.StartsWith("en-us")) return "영어";
            if (v.StartsWith("en-gb")) return "영어(영국)";
            if (v.StartsWith("ja")) return "일본어";
            if (v.StartsWith("zh-hans") || v == "zh-cn") return "중국어(간체)";
            if (v.StartsWith("zh-hant") || v == "zh-tw") return "중국어(번체)";
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string k = Known[i, 0].ToLowerInvariant();
                // A bare tag such as "de" takes the first table row of that language, here
                // "de-DE".
                if (k == v || (v.IndexOf('-') < 0 && k.StartsWith(v + "-"))) return Known[i, 1];
            }
            if (!string.IsNullOrEmpty(display)) return display;
            return tag;
        }
    }

    /// 고른 쪽들을 그림으로 떠서 차례로 OCR한다.
    internal static class OcrRunner
    {
        /// <summary>
        /// Pages are read one after another in the given order. progress gets (index, count) before
        /// each page and (count, count) at the end, on the worker thread. Cancellation is checked
        /// only before each page, so a page already being recognized finishes first; the token also
        /// stops the task if cancelled before it starts.
        /// </summary>
        public static Task<List<OcrPageResult>> RunAsync(PdfDoc doc, IList<int> pages, string tag,
            Action<int, int> progress, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                var list = new List<OcrPageResult>();
                // The engine limit is read once for the whole run and passed with 300 to
                // OcrImage.From for each page.
                int maxSide = WinOcr.MaxSide();
                for (int i = 0; i < pages.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress(i, pages.Count);
                    var r = await WinOcr.RecognizeAsync(OcrImage.From(doc, pages[i], 300, maxSide), tag).ConfigureAwait(false);
                    // The result records its source page, which Join uses for separators and
                    // OcrPdf.Save uses for page lookup.
                    r.Page = pages[i];
                    r.Text = Tidy(r.Text);
                    list.Add(r);
                }
                progress(pages.Count, pages.Count);
                return list;
            }, ct);
        }

        /// 쪽마다 읽은 글을 이어 붙인다. 여러 쪽이면 쪽 구분 줄을 넣는다.
        public static string Join(IList<OcrPageResult> list)
        {
            // Example: results for pages 0 and 1 give a separator naming page 1, its text, a
            // separator naming page 2, its text; a single result gets no separator. The end is
            // trimmed and one newline added, so an empty list yields just a newline.
            var sb = new StringBuilder();
            foreach (var r in list)
            {
                if (list.Count > 1)
                {
                    sb.AppendLine("──────── " + (r.Page + 1).ToString() + "쪽 ────────");
                }
                sb.AppendLine(r.Text);
            }
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        private static string Tidy(string s)
        {
            // Null or empty input and text that is blank after tidying both become the same
            // placeholder, so a page result never has empty Text.
            if (string.IsNullOrEmpty(s)) return "(읽은 글자 없음)";
            var sb = new StringBuilder();
            int blank = 0;
            // Example: "A  \r\n\r\n\r\nB" splits into "A  ", "", "", "B"; trailing spaces go and
            // the second blank line is dropped, giving "A", one blank line, "B". Leading spaces of
            // a line are kept.
            foreach (string line in s.Replace("\r\n", "\n").Split('\n'))
            {
                string t = line.TrimEnd();
                if (t.Length == 0)
                {
                    // 이어진 빈 줄은 하나만 남긴다
                    if (++blank > 1) continue;
                }
                else
                {
                    blank = 0;
                }
                sb.AppendLine(t);
            }
            // Trim removes the blank lines at the start and end, which the collapsing loop would
            // keep one of.
            string text = sb.ToString().Trim();
            return text.Length != 0 ? text : "(읽은 글자 없음)";
        }
    }

    /// <summary>
    /// OCR 결과를 보이지 않는 글로 PDF 겉면에 얹는다.
    /// 원본에 글자가 있는 페이지(사본 글자 20자 이상)는 건너뛴다 — 예전 OCR을 이중으로 얹지 않는다.
    /// </summary>
    internal static class OcrPdf
    {
        /// <summary>
        /// The entry points below cover font loading and text objects; loading, pages and saving go
        /// through Pdfium and PdfBuild.
        /// </summary>
        private const string Dll = "pdfium.dll";
        private const int FPDF_FONT_TRUETYPE = 2;
        /// <summary>
        /// Render mode 3 draws no glyphs, so the added text can be searched and selected without
        /// covering the page image.
        /// </summary>
        private const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFText_LoadFont(IntPtr doc, IntPtr data, uint size, int fontType, int cid);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFFont_Close(IntPtr font);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float fontSize);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDFText_SetText(IntPtr textObject, IntPtr text);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDFTextObj_SetTextRenderMode(IntPtr textObject, int mode);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFPageObj_Transform(IntPtr pageObject,
            double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFPageObj_Destroy(IntPtr pageObject);

        /// 글자를 얹은 사본을 dest에 쓴다. 건너뛴 쪽 수를 돌려준다.
        public static int Save(PdfDoc src, IList<OcrPageResult> results, string dest, Action<int, int> progress)
        {
            // The font is read before anything is opened, so a missing font fails before any temp
            // file exists.
            byte[] font = LoadFont();
            string work = Path.GetDirectoryName(Path.GetFullPath(dest));
            string pre = "~pidief_";
            // The source is saved to a temp file in the destination folder and read back, so the
            // text layer is added to a separate copy loaded from memory.
            string src2 = Path.Combine(work, pre + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            // Output goes first to dest plus ".tmp" and replaces dest only after the whole write
            // succeeded.
            string dst = dest + ".tmp";
            IntPtr srcMem = IntPtr.Zero, pdf = IntPtr.Zero, f = IntPtr.Zero;
            GCHandle fontPin = default(GCHandle);
            int skipped = 0;
            try
            {
                src.SaveCopy(src2);
                byte[] srcBytes = File.ReadAllBytes(src2);
                TryDelete(src2);
                // pdfium reads the document from this unmanaged memory while it is open, so it is
                // freed only in finally after the document is closed.
                srcMem = Marshal.AllocHGlobal(srcBytes.Length);
                Marshal.Copy(srcBytes, 0, srcMem, srcBytes.Length);
                lock (Pdfium.Lock)
                {
                    pdf = Pdfium.FPDF_LoadMemDocument64(srcMem, (UIntPtr)(ulong)srcBytes.Length, null);
                    if (pdf == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("PDF 사본을 열지 못했습니다. (오류 "
                            + Pdfium.FPDF_GetLastError().ToString() + ")");
                    }
                    // The font bytes stay pinned until the font is closed, for the same reason;
                    // the last argument 1 loads it as a CID font.
                    fontPin = GCHandle.Alloc(font, GCHandleType.Pinned);
                    f = FPDFText_LoadFont(pdf, fontPin.AddrOfPinnedObject(), (uint)font.Length,
                        FPDF_FONT_TRUETYPE, 1);
                    if (f == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("한글 글꼴을 PDF에 넣지 못했습니다.");
                    }
                }
                for (int i = 0; i < results.Count; i++)
                {
                    progress(i, results.Count);
                    var r = results[i];
                    // Pages without words are passed over without counting them as skipped.
                    if (r.Words.Count == 0) continue;
                    // 이미 글자가 있는 원본은 겉면을 또 얹지 않는다(예전 OCR 중첩).
                    if (src.CharCount(r.Page) >= 20) { skipped++; continue; }
                    // The threshold is inclusive: 20 characters on the source page skip it, 19 do
                    // not. Each page is edited under its own lock, so other pdfium users can run
                    // between pages.
                    lock (Pdfium.Lock)
                    {
                        AddWords(pdf, f, r);
                    }
                }
                lock (Pdfium.Lock)
                {
                    // If writing throws, dest is untouched and finally removes the partial temp;
                    // only after a full write is the old dest deleted and the temp moved into its
                    // place.
                    PdfBuild.WriteTo(pdf, dst);
                }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(dst, dest);
                progress(results.Count, results.Count);
                return skipped;
            }
            finally
            {
                // The font is closed before the document it was loaded into, and only after both
                // are closed are the pinned font and the memory copy released. After a successful
                // move the .tmp no longer exists, so TryDelete does nothing for it.
                lock (Pdfium.Lock)
                {
                    if (f != IntPtr.Zero) FPDFFont_Close(f);
                    if (pdf != IntPtr.Zero)
                    {
                        Pdfium.FPDF_CloseDocument(pdf);
                    }
                }
                if (fontPin.IsAllocated) fontPin.Free();
                if (srcMem != IntPtr.Zero) Marshal.FreeHGlobal(srcMem);
                TryDelete(src2);
                TryDelete(dst);
            }
        }

        private static void AddWords(IntPtr doc, IntPtr font, OcrPageResult r)
        {
            // r.Page is used as a zero-based page index into the loaded copy.
            IntPtr page = Pdfium.FPDF_LoadPage(doc, r.Page);
            if (page == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    (r.Page + 1).ToString() + "쪽을 읽지 못했습니다.");
            }
            try
            {
                // The device rectangle for coordinate mapping is the OCR image itself, at 0,0 with
                // no rotation, so a pixel in a word box maps to the matching spot on the page.
                int dw = r.ImageWidth, dh = r.ImageHeight;
                foreach (var w in r.Words)
                {
                    // Every word except the last of its line gets a trailing space so extracted
                    // text keeps word breaks.
                    string text = w.LineEnd ? w.Text : w.Text + " ";
                    // 단어 칸의 왼아래·오른아래·왼위를 PDF 좌표로
                    int ix0 = (int)Math.Round(w.X), ix1 = (int)Math.Round(w.X + w.W);
                    // Device y grows downward, so Y+H is the bottom edge of the box.
                    int iyT = (int)Math.Round(w.Y), iyB = (int)Math.Round(w.Y + w.H);
                    double lx0, ly0, rx1, ryB, lxT, lyT;
                    Pdfium.FPDF_DeviceToPage(page, 0, 0, dw, dh, 0, ix0, iyB, out lx0, out ly0);
                    Pdfium.FPDF_DeviceToPage(page, 0, 0, dw, dh, 0, ix1, iyB, out rx1, out ryB);
                    Pdfium.FPDF_DeviceToPage(page, 0, 0, dw, dh, 0, ix0, iyT, out lxT, out lyT);

                    // Each word becomes a text object of nominal size 10, and its real size comes
                    // from the transform below; if no object is made, the word is skipped.
                    IntPtr obj = FPDFPageObj_CreateTextObj(doc, font, 10f);
                    if (obj == IntPtr.Zero) continue;
                    // FPDFText_SetText takes a null-terminated UTF-16LE string, hence the appended
                    // "\0"; the buffer is pinned only for that call.
                    var pin = GCHandle.Alloc(Encoding.Unicode.GetBytes(text + "\0"), GCHandleType.Pinned);
                    try
                    {
                        FPDFText_SetText(obj, pin.AddrOfPinnedObject());
                    }
                    finally
                    {
                        pin.Free();
                    }
                    FPDFTextObj_SetTextRenderMode(obj, FPDF_TEXTRENDERMODE_INVISIBLE);

                    // 글상자를 단어 칸에 맞게 늘이고 옮긴다
                    float bL, bB, bR, bT;
                    // An object whose bounds can't be read or have no width or height is destroyed
                    // and skipped, which also keeps the divisions below away from zero.
                    if (Pdfium.FPDFPageObj_GetBounds(obj, out bL, out bB, out bR, out bT) == 0
                        || bR - bL <= 0 || bT - bB <= 0)
                    {
                        FPDFPageObj_Destroy(obj);
                        continue;
                    }
                    double bw = bR - bL, bh = bT - bB;
                    // The matrix maps the object's lower-left (bL,bB) to (lx0,ly0), lower-right to
                    // (rx1,ryB) and upper-left to (lxT,lyT). Example: bounds 0..20 by 0..8 and a
                    // word box from (100,700) to (160,712) give a=3, b=0, c=0, d=1.5, e=100,
                    // f=700.
                    double a = (rx1 - lx0) / bw, b = (ryB - ly0) / bw;
                    double c = (lxT - lx0) / bh, d = (lyT - ly0) / bh;
                    double e = lx0 - a * bL - c * bB, f = ly0 - b * bL - d * bB;
                    FPDFPageObj_Transform(obj, a, b, c, d, e, f);
                    // Once inserted, the object belongs to the page, so it is not destroyed here.
                    Pdfium.FPDFPage_InsertObject(page, obj);
                }
                // Content is regenerated once per page after all its words are inserted, writing
                // them into the page; a failure aborts the whole save.
                if (Pdfium.FPDFPage_GenerateContent(page) == 0)
                {
                    throw new InvalidOperationException(
                        (r.Page + 1).ToString() + "쪽에 글자를 넣지 못했습니다.");
                }
            }
            finally
            {
                // The page is closed even when content generation fails.
                Pdfium.FPDF_ClosePage(page);
            }
        }

        /// <summary>
        /// Tries the two listed files in order in the system fonts folder, passing over an
        /// unreadable file like a missing one; the whole file is returned so it can be embedded.
        /// </summary>
        private static byte[] LoadFont()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            foreach (string name in new[] { "malgun.ttf", "NanumGothic.ttf" })
            {
                string p = Path.Combine(dir, name);
                try
                {
                    if (File.Exists(p)) return File.ReadAllBytes(p);
                }
                catch
                {
                }
            }
            throw new FileNotFoundException("PDF에 넣을 한글 글꼴(맑은 고딕)을 찾지 못했습니다.");
        }

        /// <summary>
        /// Best-effort delete for temp files; any error is ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }

    /// <summary>만들 문서의 한 쪽 — 복사, 반쪽, 두 쪽 합치기.</summary>
    internal sealed class OutPage
    {
        /// <summary>
        /// Kind says which fields a page uses: Copy uses Doc, Src and Rot; Half also uses Half;
        /// Merge adds Doc2, Src2, Rot2 and Horizontal.
        /// </summary>
        public enum Kind { Copy, Half, Merge }
        public enum Side { Left, Right, Top, Bottom }
        public Kind What;
        public PdfDoc Doc;
        public PdfDoc Doc2;
        public int Src;
        public int Rot;
        public Side Half;
        public int Src2;
        public int Rot2;
        public bool Horizontal;

        public static OutPage Copy(PdfDoc doc, int src, int rot) =>
            new OutPage { What = Kind.Copy, Doc = doc, Src = src, Rot = rot };
        public static OutPage HalfOf(PdfDoc doc, int src, int rot, Side side) =>
            new OutPage { What = Kind.Half, Doc = doc, Src = src, Rot = rot, Half = side };
        public static OutPage MergeOf(PdfDoc a, int srcA, int rotA, PdfDoc b, int srcB, int rotB, bool horizontal) =>
            new OutPage
            {
                What = Kind.Merge, Doc = a, Src = srcA, Rot = rotA,
                Doc2 = b, Src2 = srcB, Rot2 = rotB, Horizontal = horizontal
            };
    }

    /// <summary>목록의 한 쪽 — 원본 쪽 번호, 모양비, 썸네일, 표시 크기.</summary>
    public sealed class PageItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// An aspect outside the open range 0.05 to 20, zero and negatives included, falls back to
        /// 1.414; Label starts as the 1-based page number, and ThumbRot starts at -1.
        /// </summary>
        public PageItem(int source, double aspect)
        {
            Source = source;
            Aspect = aspect > 0.05 && aspect < 20 ? aspect : 1.414;
            Label = (source + 1).ToString();
            ThumbRot = -1;
        }
        public int Source { get; private set; }
        public double Aspect { get; private set; }
        /// 그림을 읽은 뒤 알게 된 모양비로 고친다.
        public void SetAspect(double aspect)
        {
            // Uses the same range as the constructor but keeps the current value instead of
            // falling back.
            if (aspect > 0.05 && aspect < 20) Aspect = aspect;
        }
        public int ThumbRot { get; set; }

        System.Windows.Media.Imaging.BitmapSource _thumb;
        public System.Windows.Media.Imaging.BitmapSource Thumb
        {
            get { return _thumb; }
            // Setting Thumb or Label always raises a change notification, even when the value is
            // the same.
            set { _thumb = value; Changed("Thumb"); }
        }

        string _label;
        public string Label
        {
            get { return _label; }
            set { _label = value; Changed("Label"); }
        }

        /// <summary>
        /// The display sizes change only through SetBox, each raising its own change event.
        /// </summary>
        double _w, _h;
        public double DisplayWidth { get { return _w; } private set { _w = value; Changed("DisplayWidth"); } }
        public double DisplayHeight { get { return _h; } private set { _h = value; Changed("DisplayHeight"); } }

        /// 칸 크기(box)에 맞춰 표시 크기를 정한다. 돌린 쪽은 모양비를 뒤집는다.
        public void SetBox(double box, bool rotated)
        {
            // Aspect is treated as height over width, and the width is the smaller of box×1.414
            // and box×1.414 divided by that ratio. Example: box 100 and Aspect 1.414 give 100 by
            // 141; rotated, the ratio becomes about 0.707 and the size 141 by 100.
            double a = rotated ? 1 / Aspect : Aspect;
            double x = Math.Min(box * 1.414, box * 1.414 / a);
            DisplayWidth = Math.Round(x);
            DisplayHeight = Math.Round(x * a);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so one removed at the same moment cannot leave a
        /// null to invoke; the setters pass their property names explicitly.
        /// </summary>
        void Changed([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
