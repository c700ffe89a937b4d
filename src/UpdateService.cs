/*
 * Checks a published JSON description of the latest release and compares its version with the
 * running one. When it is newer, the code downloads the new executable, and the PDF engine DLL
 * when its hash differs, checks size and SHA-256, swaps files by renaming and restarts with
 * UpdatedArg. AutoCheckAsync and ManualCheckAsync both go through FetchLatestAsync and IsNewer and
 * then OfferUpdate, which starts RunUpdateAsync. The static _running flag keeps a second update
 * from starting while one is in progress. After the restart, AfterUpdate removes the renamed old
 * files and refreshes the version shown for an installed copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Pidief
{
    // ---- 업데이트 정보 파일 (latest.json) ---------------------------------
    // latest.json 은 프로그램 안에 들어있지 않고 배포 주소에 따로 둔다.
    // 새 버전을 배포할 때 그 파일의 version / size / sha256 을 갈아 끼우면 된다.
    [DataContract]
    internal sealed class LatestInfo
    {
        /// <summary>
        /// Property names map to the JSON keys given in DataMember. A Size or DllSize of 0 skips
        /// the length check, but an empty hash makes that download fail.
        /// </summary>
        [DataMember(Name = "version")]   public string Version { get; set; }
        [DataMember(Name = "size")]      public long   Size    { get; set; }
        [DataMember(Name = "sha256")]    public string Sha256  { get; set; }
        [DataMember(Name = "date")]       public string Date    { get; set; }
        // PDF 보기 엔진(pdfium.dll) 도 같이 관리한다 (있으면 함께 내려받음)
        [DataMember(Name = "dllSize")]   public long   DllSize { get; set; }
        [DataMember(Name = "dllSha256")] public string DllSha256 { get; set; }
    }

    // ==================================================================
    //  프로그램 안에서 업데이트 (pidief)
    //  1) 켤 때 살짝 확인 → 새 버전이 있으면 [지금 업데이트]를 물어봄
    //  2) 버전 알약을 누르면 수동으로 확인/업데이트
    //  흐름: 새 판 내려받기 → 크기·지문 확인 → 옛날 판은 pidief.old.exe 로
    //        옆에 둠 → 새 판으로 바꿔 끼우고 다시 시작 → 옛날 판 지우기
    // ------------------------------------------------------------------
    //  ※ 새 판을 받는 주소는 파일 이름을 바꾸면 안 된다. 이미 나가
    //    있는 옛날 판은 배포 주소에 박힌 이 이름으로 새 판을 찾기
    //    때문이다.
    // ==================================================================
    internal static class UpdateService
    {
        // 새 판·버전 정보가 놓인 곳
        public const string LatestUrl   = "https://updates.example/latest.json";
        /// <summary>
        /// Downloads append a ?v= query built from the published version, so each release gets a
        /// distinct request address.
        /// </summary>
        public const string DownloadUrl = "https://updates.example/pidief.exe";
        public const string DllName     = "pdfium.dll";
        public const string DllUrl      = "https://updates.example/pdfium.dll";

        // 홈페이지(받는 곳)
        public const string PageUrl = "https://homepage.example/pidief/";

        /// <summary>
        /// Passed as the only command-line argument when the replaced executable is started.
        /// </summary>
        public const string UpdatedArg = "--updated";

        /// <summary>
        /// Set only by RunUpdateAsync and cleared in its finally block. ManualCheckAsync reads it
        /// so that it does not start a check during a download.
        /// </summary>
        private static bool _running;

        // 켤 때 살짝: 새 버전이 있으면 업데이트를 권한다(조용히, 막히면 아무것도 안 함)
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            // An 8-second limit, and any failure gives null, so a check at startup never shows an
            // error.
            LatestInfo info = await FetchLatestAsync(8000);
            if (info == null || !IsNewer(info.Version))
            {
                return;
            }
            // isBusy is asked only after the fetch, which can take seconds, so it reflects the
            // state at the moment the dialog would appear.
            if (isBusy())
            {
                return;   // 지금 작업 중이면 물어보지 않고 넘긴다
            }

            OfferUpdate(owner, info);
        }

        // 버전 알약 눌렀을 때: 수동 확인(업데이트가 있으면 권하고, 없으면 "최신"이라고 알림)
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            if (_running)
            {
                return;   // 이미 받는 중이면 끼어들지 않는다
            }

            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo info;
            try
            {
                // Manual checks allow 10 seconds, a little longer than the startup check.
                info = await FetchLatestAsync(10000);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (info == null)
            {
                // When the version information cannot be read, the user is offered the homepage
                // instead, and it opens only if Ask returns true.
                if (MessageDialog.Ask(owner, "새 버전을 확인하지 못했습니다",
                        "업데이트 서버(updates.example)에 연결하지 못했습니다.\n" +
                        "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                        "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
                return;
            }

            if (IsNewer(info.Version))
            {
                if (isBusy())
                {
                    MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + info.Version + IGa(info.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. " +
                        "작업이 끝난 뒤 버전 알약을 다시 눌러 주세요.");
                    return;
                }
                OfferUpdate(owner, info);
            }
            else
            {
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(info.Date) ? "" : "\n(최근 배포일 " + info.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        // 업데이트 다 받고 다시 켜졌을 때
        public static void AfterUpdate(Window owner)
        {
            // 예전 파일(pidief.old.exe)은 다시 켜질 때는 아직 남아 있을 수 있어 지금 지운다
            string oldFile = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());
            // Remembers whether a delete succeeded, so the closing message can mention a leftover
            // file.
            bool deleted = false;

            // Up to 10 tries, 300 ms apart, about 3 seconds in all, because the old process may
            // still hold the file. The loop also stops as soon as the file is gone.
            for (int i = 0; i < 10 && File.Exists(oldFile); i++)
            {
                try { File.Delete(oldFile); deleted = true; }
                catch { System.Threading.Thread.Sleep(300); }
            }

            // 설치판일 때만: 제어판에 보이는 버전 표시도 새 버전으로 맞춘다
            if (AppInfo.IsInstalled)
            {
                try
                {
                    // The uninstall entry is opened writable under the current user. If it is
                    // missing nothing is written, and registry errors are ignored.
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{A7BDC887-530D-410B-9B86-E9C59EF34413}_is1", true))
                    {
                        if (key != null)
                        {
                            key.SetValue("DisplayVersion", AppInfo.Version);
                        }
                    }
                }
                catch
                {
                }
            }

            // 예전 pdfium.dll(pdfium.old.dll)은 옛 프로세스가 붙들고 있었으니 지금 지운다
            string oldDll = Path.Combine(Path.GetDirectoryName(CurrentExePath()), "pdfium.old.dll");
            // The old DLL gets the same retry loop, but a failure here is not reported to the
            // user.
            for (int i = 0; i < 10 && File.Exists(oldDll); i++)
            {
                try { File.Delete(oldDll); }
                catch { System.Threading.Thread.Sleep(300); }
            }

            // The leftover note appears only when no delete succeeded and the old file is still
            // there.
            MessageDialog.Show(owner, "업데이트했습니다",
                "pidief을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                (deleted || !File.Exists(oldFile) ? "" :
                    "\n\n예전 파일 " + OldExeName() + "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요."));
        }

        // ---------- 흐름 ----------
        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            // RunUpdateAsync starts only when Ask returns true, so choosing the second button
            // leaves everything unchanged.
            if (MessageDialog.Ask(owner, "새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") +
                    "\n\n[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                    "지금 업데이트", "나중에"))
            {
                // RunUpdateAsync shows its own failure dialog, so OfferUpdate does not wait for
                // the outcome.
                RunUpdateAsync(owner, latest);
            }
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            // Guards against a second update, for example a manual check answered while a startup
            // offer is already downloading.
            if (_running)
            {
                return;
            }
            _running = true;

            string exe      = CurrentExePath();
            string dir      = Path.GetDirectoryName(exe);
            // Side files are named after the running executable: pidief.exe gives pidief.new.exe
            // and pidief.old.exe in the same folder.
            string newFile  = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile  = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;

            // pdfium.dll 도 같이 요즘 판으로 맞춘다
            string dll    = Path.Combine(dir, DllName);
            string newDll = Path.Combine(dir, "pdfium.new.dll");
            string oldDll = Path.Combine(dir, "pdfium.old.dll");
            // These flags record which renames have already happened, so the catch block undoes
            // only those.
            bool dllSwapped = false, exeSwapped = false;

            try
            {
                // 1) 새 판 받기 — 버전을 ?v= 로 붙여 옛날 저장본을 피한다
                await DownloadVerifiedAsync(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""), newFile, latest.Size, latest.Sha256);

                // pdfium.dll 이 같은 자리에 없거나 판이 다르면 새로 받아 바꿔 끼운다
                bool needDll = !string.IsNullOrEmpty(latest.DllSha256) &&
                    (!File.Exists(dll) ||
                     !string.Equals(Sha256Of(dll), latest.DllSha256, StringComparison.OrdinalIgnoreCase));

                // needDll is false when the JSON has no DLL hash, so in that case the DLL is never
                // touched.
                if (needDll)
                {
                    await DownloadVerifiedAsync(DllUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""), newDll, latest.DllSize, latest.DllSha256);
                }

                // Both downloads finish before any file is renamed, so a failed or mismatched
                // download leaves the installed files as they were.
                if (needDll)
                {
                    TryDelete(oldDll);
                    if (File.Exists(dll))
                    {
                        File.Move(dll, oldDll);
                    }
                    File.Move(newDll, dll);
                    dllSwapped = true;
                }

                // 2) 지금 켜져 있는 판을 옆으로 비키고 새 판을 끼운다
                TryDelete(oldFile);
                // The running executable is moved aside instead of deleted, and any oldFile left
                // by an earlier update is removed first so the move has a free name.
                File.Move(exe, oldFile);
                try
                {
                    File.Move(newFile, exe);
                    exeSwapped = true;
                }
                catch
                {
                    // If the new file cannot take the executable's name, the old one is renamed
                    // back before rethrowing, and exeSwapped stays false.
                    try { File.Move(oldFile, exe); } catch { }
                    throw;
                }

                // 3) 새 판으로 다시 켜고 이 프로세스는 끝낸다
                Process.Start(new ProcessStartInfo(exe, UpdatedArg)
                {
                    UseShellExecute = true,
                    WorkingDirectory = dir
                });

                Mouse.OverrideCursor = null;
                // The current process shuts down only after the new executable has been started.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // Partial downloads are removed in every failure case, whether or not a swap
                // happened.
                TryDelete(newFile);
                TryDelete(newDll);
                // pdfium.dll 을 이미 갈았으면 되돌린다
                if (dllSwapped)
                {
                    try
                    {
                        if (File.Exists(oldDll))
                        {
                            TryDelete(dll);
                            // The old DLL is restored only if the moved copy still exists, since
                            // there was none when no DLL had been installed before.
                            File.Move(oldDll, dll);
                        }
                    }
                    catch
                    {
                    }
                }
                // 새 판을 이미 끼웠으면 옛 판을 제 이름으로 되돌린다
                if (exeSwapped)
                {
                    // This undoes an executable swap if a later step throws.
                    try { TryDelete(exe); File.Move(oldFile, exe); } catch { }
                }

                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n" +
                        "홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                {
                    AppInfo.OpenUrl(PageUrl);
                }
            }
            finally
            {
                _running = false;
            }
        }

        // ---------- 내려받기 + 확인 ----------
        private static async Task DownloadVerifiedAsync(string url, string dest, long size, string sha)
        {
            // A download without a published hash is refused before any network request is made.
            if (string.IsNullOrEmpty(sha))
            {
                throw new InvalidDataException("버전 정보에 받은 파일(" + Path.GetFileName(dest) + ")의 확인값(SHA-256)이 없습니다.");
            }

            // A leftover file from an earlier failed attempt is removed so the download starts
            // from nothing.
            TryDelete(dest);

            using (WebClient wc = new WebClient())
            {
                Task task = wc.DownloadFileTaskAsync(new Uri(url), dest);
                // The download gets 3 minutes. On timeout it is cancelled and a TimeoutException
                // reaches RunUpdateAsync's handler.
                Task timeout = Task.Delay(180000);
                if (await Task.WhenAny(task, timeout) != task)
                {
                    wc.CancelAsync();
                    throw new TimeoutException("3분 안에 내려받지 못했습니다.");
                }
                await task;
            }

            FileInfo fi = new FileInfo(dest);
            // The length is compared only when a positive size was published.
            if (size > 0 && fi.Length != size)
            {
                throw new InvalidDataException("받은 파일(" + Path.GetFileName(dest) + ") 크기가 다릅니다. " +
                    "(받음 " + fi.Length + " / 정상 " + size + ")");
            }
            // Sha256Of returns lowercase hex, so the comparison ignores case to accept a published
            // hash in uppercase.
            if (!string.Equals(Sha256Of(dest), sha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("받은 파일(" + Path.GetFileName(dest) + ")의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
            }
        }

        // ---------- 버전 정보 ----------
        // 반환 null = 서버에 닿지 않았거나 내용이 올바르지 않음.
        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // ?t= 로 같은 주소를 해결하지 않도록 섞고, CDN·중간 중계의 옛날 저장본도 쓰지 않는다
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The tick count makes each request address unique, and together with no-cache
                    // this keeps stored copies from being reused.
                    Task<byte[]> task = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    Task timeout = Task.Delay(timeoutMs);
                    if (await Task.WhenAny(task, timeout) != task)
                    {
                        wc.CancelAsync();
                        return null;
                    }
                    byte[] data = await task;
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        var ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        LatestInfo info = ser.ReadObject(ms) as LatestInfo;
                        // Parsed JSON without a version counts as a failure and gives null, the
                        // same as a network error.
                        return info != null && !string.IsNullOrEmpty(info.Version) ? info : null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// IsNewer returns false when either string fails Version.TryParse. Otherwise parts compare
        /// as numbers, so 1.10.0 is newer than 1.9.2.
        /// </summary>
        public static bool IsNewer(string latest)
        {
            Version l, cur;
            if (!Version.TryParse(latest ?? "", out l) || !Version.TryParse(AppInfo.Version, out cur))
            {
                return false;
            }
            return l > cur;
        }

        // ---------- 작은 도우미 ----------
        private static string CurrentExePath()
        {
            // CurrentExePath is the path of the running process's main module. Every side-file
            // name is derived from it.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs))
                {
                    // Each hash byte becomes two lowercase hex digits, which gives a 64-character
                    // string.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        // 앞 버전에 받침이 있는지(이/가, 으로/로) — 상황을 가려 정확히 씀
        private static string IGa(string v)
        {
            // IGa looks up the last character of the version in the digit set. 1.2.3 ends in 3,
            // which is listed, so it gets 이, and 1.2.5 gets 가.
            return "013678".IndexOf(BatchimChar(v)) < 0 ? "가" : "이";
        }
        private static string EuroRo(string v)
        {
            // EuroRo uses a smaller digit set. 2.0.1 ends in 1, which is not listed, so it gets 로,
            // and 2.0.3 gets 으로.
            return "036".IndexOf(BatchimChar(v)) < 0 ? "로" : "으로";
        }
        private static char BatchimChar(string v)
        {
            // A null or empty version is treated as ending in 0.
            return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1];
        }

        private static void TryDelete(string path)
        {
            // TryDelete ignores every error, so callers cannot tell whether the file was actually
            // removed.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
