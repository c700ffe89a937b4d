/*
 * Reads text from PDF pages with the Windows OCR engine, then lets the user copy it, save it as
 * text or save a searchable PDF. Installed OCR languages appear as radio buttons whose Tag holds
 * the language code, and missing languages can be installed from this window. A run, an install
 * and a PDF save each set _working, and UpdateUi disables the controls from that flag. While
 * _working is set, closing the window only cancels _cts, which exists only during a run. The page
 * results from the last finished run are kept in _results and become the input for the PDF save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Pidief
{
    /// <summary>
    /// OCR — 글자를 고를 수 없는 쪽(스캔한 문서, 그림으로만 된 쪽)에서 글자를 읽어 낸다.
    /// 읽은 쪽을 새 PDF로 모아 저장하고, 텍스트로도 저장하고, 그 자리에서도 볼 수 있다.
    /// 쓰는 엔진은 Windows 그 자체(WinOCR).
    /// </summary>
    public partial class OcrDialog : Window
    {
        private readonly PdfDoc _doc;
        private readonly int _page;
        private readonly string _pdfPath;
        private readonly bool _supported;

        // 설치된 언어 — Key는 "ko-KR" 꼴, Value는 화면에 보여 줄 이름.
        private List<KeyValuePair<string, string>> _langs = new List<KeyValuePair<string, string>>();
        private List<OcrPageResult>? _results;   // 읽은 쪽 — OCR PDF 저장에 그대로 쓴다
        /// <summary>
        /// Created only in OnRun. Language installs and PDF saves leave it null, so nothing can
        /// cancel them.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True while a run, install or PDF save is in progress. Each of those entry points returns
        /// early when it is already set, so two of them never overlap.
        /// </summary>
        private bool _working;

        private OcrDialog(Window owner, PdfDoc doc, int page, string pdfPath)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _doc = doc;
            // Clamps the page to the document. For example, page 7 in a 5-page document becomes 4,
            // and -1 becomes 0.
            _page = Math.Max(0, Math.Min(page, doc.PageCount - 1));
            _pdfPath = pdfPath;
            // Queried once and cached; UpdateUi picks its messages and button visibility from this
            // value.
            _supported = WinOcr.Supported();

            Info.Text = AppInfo.KeepWords("스캔한 PDF처럼 글자를 고를 수 없는 쪽에서 글자를 읽어 냅니다. " +
                "Windows에 들어 있는 OCR을 씁니다. 읽은 글은 아래 칸에서 고치거나 복사할 수 있습니다. " +
                "원본 PDF는 바뀌지 않습니다.");
            RbThis.Content = "지금 쪽 (" + (_page + 1) + "쪽)";
            RbAll.Content = "모든 쪽 (" + doc.PageCount + "쪽)";

            // Passing null makes LoadLangs fall back to the current selection, which is empty at
            // this point, so Korean or the first language gets checked.
            LoadLangs(null);

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        internal static void Open(Window owner, PdfDoc doc, int page, string pdfPath)
        {
            new OcrDialog(owner, doc, page, pdfPath).ShowDialog();
        }

        // ---------- 언어 ----------

        private void LoadLangs(string? pick)
        {
            // The selection is read before the panel is cleared, since rebuilding the buttons
            // would lose it.
            string? want = pick ?? SelectedTag();
            _langs = WinOcr.Languages();
            LangPanel.Children.Clear();
            RadioButton? chosen = null, korean = null;
            foreach (var kv in _langs)
            {
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("SegItem"),
                    GroupName = "Lang",
                    Content = kv.Value,     // 화면에 보여 줄 이름
                    Tag = kv.Key,           // 실제로 쓰는 코드
                };
                LangPanel.Children.Add(rb);
                // Case-insensitive match, so "KO-kr" selects the "ko-KR" button.
                if (want != null && string.Equals(kv.Key, want, StringComparison.OrdinalIgnoreCase)) chosen = rb;
                // Remembers the first code beginning with "ko" as a fallback.
                if (korean == null && kv.Key.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) korean = rb;
            }
            var first = LangPanel.Children.Count > 0 ? (RadioButton)LangPanel.Children[0] : null;
            // Priority is the wanted code, then the first Korean language, then the first button.
            // For example, with en-US and ko-KR installed and nothing wanted, ko-KR is checked.
            var pickRb = chosen ?? korean ?? first;
            if (pickRb != null) pickRb.IsChecked = true;
            UpdateUi();
        }

        private string? SelectedTag()
        {
            // Returns null when the panel has not been created yet or no button is checked. OnRun
            // treats null as having no language to read with.
            if (LangPanel == null) return null;
            foreach (var child in LangPanel.Children)
                if (child is RadioButton rb && rb.IsChecked == true) return rb.Tag as string;
            return null;
        }

        private void UpdateUi()
        {
            // Asked from WinOcr directly, not derived from _langs.
            bool ko = WinOcr.HasKorean();
            if (!_supported)
                LangText.Text = AppInfo.KeepWords("이 PC의 Windows에서는 글자 읽기를 쓸 수 없습니다. (Windows 10 · 11에서 됩니다)");
            else if (_langs.Count == 0)
                LangText.Text = AppInfo.KeepWords("이 PC에는 글자 읽기 언어가 설치되어 있지 않습니다. " +
                    "[한국어 OCR 설치]를 누르면 Windows에 설치합니다. (관리자 확인 · 인터넷 필요, 1~2분)");
            else if (!ko)
                LangText.Text = AppInfo.KeepWords("이 PC에 설치된 언어입니다. 한국어가 없습니다" +
                    " — 한글 문서는 [한국어 OCR 설치]를 눌러 주세요.");
            else
                LangText.Text = AppInfo.KeepWords("이 PC에 설치된 언어입니다. 한 번에 한 언어로 읽습니다. " +
                    "(한국어로 읽으면 영어 · 숫자도 대체로 읽힙니다)");
            LangBox.Visibility = _langs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            BtnKorean.Visibility = (_supported && !ko) ? Visibility.Visible : Visibility.Collapsed;
            BtnLangs.Visibility = _supported ? Visibility.Visible : Visibility.Collapsed;

            bool free = !_working;
            // Reading needs a free dialog and at least one installed language.
            BtnRun.IsEnabled = free && _langs.Count > 0;
            BtnKorean.IsEnabled = BtnLangs.IsEnabled = free;
            RbThis.IsEnabled = RbAll.IsEnabled = free;
            // The language buttons are created in LoadLangs, so they are disabled one by one here.
            foreach (var child in LangPanel.Children) ((UIElement)child).IsEnabled = free;
            BtnPdf.IsEnabled = BtnSave.IsEnabled = BtnCopy.IsEnabled = free;
            BtnRun.Content = _working ? "읽는 중..." : "글자 읽기";
        }

        private void OnInstallKorean(object? sender, RoutedEventArgs e)
        {
            InstallLangs(new List<string> { "ko-KR" });
        }

        private void OnAddLangs(object? sender, RoutedEventArgs e)
        {
            if (_working) return;
            var picked = OcrLangDialog.Ask(this);
            if (picked != null && picked.Count > 0) InstallLangs(picked);
        }

        private async void InstallLangs(List<string> tags)
        {
            // OnInstallKorean does not check the busy flag itself, so this guard is what stops a
            // second install from starting.
            if (_working) return;
            var names = new List<string>();
            foreach (var t in tags) names.Add(WinOcr.NameOf(t));

            _working = true;
            UpdateUi();
            // UpdateUi never touches the close button. It is disabled here because an install has
            // no token to cancel, and re-enabled in finally.
            BtnClose.IsEnabled = false;
            SetStatus(string.Join(", ", names) + " 글자 읽기를 설치하는 중... (관리자 확인 창에서 [예]를 눌러 주세요. 1~2분 걸릴 수 있습니다)", "StWarn");
            try
            {
                // Each result holds the language code, whether it installed, and an error message
                // used when it failed.
                var results = await WinOcr.InstallAsync(tags);

                var done = new List<string>();
                var failed = new StringBuilder();
                foreach (var r in results)
                {
                    if (r.Item2) done.Add(WinOcr.NameOf(r.Item1));
                    else failed.Append("\n• " + WinOcr.NameOf(r.Item1) + ": " + r.Item3);
                }

                // Cleared before LoadLangs so the UpdateUi call inside it already enables the
                // controls.
                _working = false;
                // Counted before the list is refreshed so it can be compared with the count
                // afterwards.
                int before = _langs.Count;
                // After a successful install, Korean (or else the first language) is picked
                // again. If nothing was installed, the user's current selection is kept.
                LoadLangs(done.Count > 0 ? "ko-KR" : SelectedTag());

                if (failed.Length == 0)
                {
                    SetStatus("설치했습니다: " + string.Join(", ", done) + ". 이제 [글자 읽기]를 누르세요.", "StOk");
                }
                else
                {
                    SetStatus(done.Count > 0 ? "일부만 설치했습니다: " + string.Join(", ", done) : "설치하지 못했습니다.", "StErr");
                    MessageDialog.Show(this, "설치하지 못한 언어가 있습니다",
                        "설치하지 못한 언어:" + failed +
                        "\n\n인터넷 연결이나 Windows 업데이트가 막혀 있는지 확인해 주세요. " +
                        "(학교 PC는 업데이트 서버를 따로 쓰면 설치가 안 될 수 있습니다)");
                }
                // Windows may report an install as successful before the language shows in the
                // list, so fewer languages are listed than before plus those just installed.
                if (done.Count > 0 && _langs.Count < before + done.Count)
                    MessageDialog.Show(this, "설치했지만 아직 목록에 없습니다",
                        "Windows가 새 언어를 알아채는 데 시간이 걸리는 것 같습니다. pidief를 다시 켜 주세요.");
            }
            catch (OperationCanceledException)
            {
                SetStatus("설치를 취소했습니다.", "StIdle");
            }
            catch (Exception ex)
            {
                SetStatus("설치하지 못했습니다.", "StErr");
                MessageDialog.Show(this, "설치하지 못했습니다", "원인: " + ex.Message);
            }
            finally
            {
                // Runs after every outcome, including failures thrown before the list was
                // refreshed.
                _working = false;
                BtnClose.IsEnabled = true;
                UpdateUi();
            }
        }

        private async void OnRun(object sender, RoutedEventArgs e)
        {
            if (_working) return;
            string? tag = SelectedTag();
            if (tag == null) return;

            var pages = new List<int>();
            // "All pages" gives indices 0 to PageCount-1, otherwise just the clamped current page.
            if (RbAll.IsChecked == true)
            {
                for (int i = 0; i < _doc.PageCount; i++) pages.Add(i);
            }
            else pages.Add(_page);

            _working = true;
            _cts = new CancellationTokenSource();
            UpdateUi();
            // While a run is active the close button becomes a stop button, and OnClose cancels
            // the token.
            BtnClose.Content = "멈추기";
            Result.Text = "";
            // Cleared up front so a stopped or failed run leaves nothing for the PDF save to use.
            _results = null;
            SetStatus("읽는 중...", "StWarn");
            DateTime t0 = DateTime.Now;

            try
            {
                // The progress callback may come from another thread, so it is marshalled onto the
                // dispatcher. A report with i equal to n leaves the status unchanged, and the page
                // counter appears only when n is above 1. For example, i=0 and n=3 show "1 / 3".
                var results = await OcrRunner.RunAsync(_doc, pages, tag, (i, n) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (i < n)
                            SetStatus(n > 1 ? "읽는 중... " + (i + 1) + " / " + n + "쪽" : "읽는 중...", "StWarn");
                    })),
                    _cts.Token);
                _results = results;
                Result.Text = OcrRunner.Join(results);
                // The elapsed time shows at least 1, so a half-second run reads as 1 second.
                int sec = Math.Max(1, (int)(DateTime.Now - t0).TotalSeconds);
                SetStatus("다 읽었습니다 — " + pages.Count + "쪽, " + sec + "초. 글자가 틀린 곳은 칸에서 바로 고칠 수 있습니다.", "StOk");
            }
            catch (OperationCanceledException)
            {
                SetStatus("읽기를 멈췄습니다.", "StIdle");
            }
            catch (Exception ex)
            {
                Exception inner = ex;
                while (inner is AggregateException && inner.InnerException != null) inner = inner.InnerException;
                SetStatus("읽지 못했습니다.", "StErr");
                MessageDialog.Show(this, "글자를 읽지 못했습니다", "원인: " + inner.Message);
            }
            finally
            {
                _working = false;
                // The source is disposed and cleared after every run, so OnClose and OnClosing see
                // null once the run is over.
                _cts.Dispose();
                _cts = null;
                BtnClose.Content = "닫기";
                UpdateUi();
            }
        }

        private void OnCopy(object? sender, RoutedEventArgs e)
        {
            // Checks the box text rather than _results, so text typed by hand can also be copied.
            if (string.IsNullOrWhiteSpace(Result.Text))
            {
                SetStatus("복사할 글이 없습니다. 먼저 [글자 읽기]를 누르세요.", "StIdle");
                return;
            }
            try
            {
                // Clipboard access can throw, for example when the clipboard is busy, and the
                // error is shown in the status line.
                Clipboard.SetText(Result.Text);
                SetStatus("모두 복사했습니다.", "StOk");
            }
            catch (Exception ex)
            {
                SetStatus("복사하지 못했습니다: " + ex.Message, "StErr");
            }
        }

        private void OnSave(object? sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Result.Text))
            {
                SetStatus("저장할 글이 없습니다. 먼저 [글자 읽기]를 누르세요.", "StIdle");
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "텍스트로 저장",
                Filter = "텍스트 파일 (*.txt)|*.txt",
                FileName = BaseName() + "_글자.txt",
                InitialDirectory = string.IsNullOrEmpty(_pdfPath) ? null : Path.GetDirectoryName(_pdfPath),
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Saves the edited box text with a UTF-8 byte order mark.
                File.WriteAllText(dlg.FileName, Result.Text, new UTF8Encoding(true));
                SetStatus("저장했습니다: " + Path.GetFileName(dlg.FileName), "StOk");
            }
            catch (Exception ex)
            {
                SetStatus("저장하지 못했습니다: " + ex.Message, "StErr");
            }
        }

        // OCR PDF — 읽은 쪽을 그 쪽에 맞게 글자를 넣은 PDF로 모아 저장한다.
        // 보이는 모양은 원본 그대로이고, 글자를 고르고 찾고 복사할 수 있다.
        // (원본 PDF는 바꾸지 않는다 — 새 파일로 저장한다)
        private async void OnSavePdf(object? sender, RoutedEventArgs e)
        {
            if (_working) return;
            // The PDF is built from the stored results, so edits made in the text box do not reach
            // it.
            if (_results == null || _results.Count == 0)
            {
                SetStatus("먼저 [글자 읽기]를 누르세요. 읽은 쪽에 글자가 들어갑니다.", "StIdle");
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "검색되는 PDF로 저장",
                Filter = "PDF 파일 (*.pdf)|*.pdf",
                FileName = BaseName() + "_검색.pdf",
                InitialDirectory = string.IsNullOrEmpty(_pdfPath) ? null : Path.GetDirectoryName(_pdfPath),
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog(this) != true) return;
            // The full paths are compared case-insensitively, so a different spelling of the open
            // file's path is still refused.
            if (!string.IsNullOrEmpty(_pdfPath) &&
                string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(_pdfPath), StringComparison.OrdinalIgnoreCase))
            {
                MessageDialog.Show(this, "원본에는 저장할 수 없습니다",
                    "지금 보고 있는 원본 PDF에는 덮어쓸 수 없습니다. 다른 이름을 골라 주세요.");
                return;
            }

            _working = true;
            UpdateUi();
            BtnClose.IsEnabled = false;
            SetStatus("검색되는 PDF를 만드는 중...", "StWarn");

            string dest = dlg.FileName;
            // The list is copied into a local so the background task works on a fixed reference.
            List<OcrPageResult> results = _results;
            try
            {
                // Runs on a worker thread. The save returns the number of pages it skipped, and
                // its progress is marshalled back to the UI.
                int skipped = await System.Threading.Tasks.Task.Run(() => OcrPdf.Save(_doc, results, dest,
                    (i, n) => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (i < n && n > 1)
                            SetStatus("검색되는 PDF를 만드는 중... " + (i + 1) + " / " + n + "쪽", "StWarn");
                    }))));

                long size = new FileInfo(dest).Length;
                int withText = 0;
                foreach (var p in results) if (p.Words.Count > 0) withText++;
                // For example, 5 pages read, 4 with words and 1 skipped gives 3 pages that
                // received text.
                withText -= skipped;

                string note = skipped > 0 ? "\n이미 글자가 있어 건너뛴 쪽: " + skipped + "쪽" : "";
                // Bytes divided by 1,048,576 and rounded to one decimal place, so 2,621,440 bytes
                // shows as 2.5MB.
                SetStatus("저장했습니다: " + Path.GetFileName(dest) + " (" + Math.Round(size / 1048576.0, 1) + "MB)", "StOk");
                if (MessageDialog.Ask(this, "검색되는 PDF로 저장했습니다",
                    Path.GetFileName(dest) + " (" + Math.Round(size / 1048576.0, 1) + "MB)" +
                    "\n\n글자를 넣은 쪽: " + withText + "쪽" + note +
                    "\n\n보이는 모양은 그대로이고, 찾기 · 글자 고르기 · 복사가 됩니다. " +
                    "칸에서 고친 글은 반영되지 않고 처음 읽은 글자가 들어갑니다.",
                    "저장한 폴더 열기", "닫기"))
                {
                    // The /select switch opens the folder with the saved file highlighted. If
                    // Explorer fails to start, the error is ignored.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dest + "\""); } catch { }
                }
            }
            catch (Exception ex)
            {
                SetStatus("저장하지 못했습니다.", "StErr");
                MessageDialog.Show(this, "저장하지 못했습니다", "원인: " + ex.Message);
            }
            finally
            {
                _working = false;
                BtnClose.IsEnabled = true;
                UpdateUi();
            }
        }

        private string BaseName()
        {
            // Falls back to "pidief" when there is no source path, so the suggested file names are
            // never blank.
            return !string.IsNullOrEmpty(_pdfPath) ? Path.GetFileNameWithoutExtension(_pdfPath) : "pidief";
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            // While busy, this only requests cancellation. During installs and PDF saves there is
            // no token, so it does nothing.
            if (_working) { if (_cts != null) _cts.Cancel(); return; }
            DialogResult = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Also covers the title bar and Alt+F4, which would otherwise close the window in the
            // middle of an operation.
            if (_working) { e.Cancel = true; if (_cts != null) _cts.Cancel(); return; }
            base.OnClosing(e);
        }

        private void SetStatus(string text, string brush)
        {
            Status.Text = AppInfo.KeepWords(text);
            // The brush is looked up as a resource by key. Callers use StOk, StWarn, StErr and
            // StIdle.
            Status.Foreground = (Brush)FindResource(brush);
        }
    }
}
