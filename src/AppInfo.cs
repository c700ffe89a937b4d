using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Pidief
{
    /// <summary>프로그램 정보 — 버전, 설치판·휴대용, 기본 PDF 앱, 링크 열기, 한글 줄바꿈.</summary>
    internal static class AppInfo
    {
        private const string UninstallKey =
            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{A7BDC887-530D-410B-9B86-E9C59EF34413}_is1";

        /// <summary>프로그램 버전(주.부.빌드) — csproj의 Version.</summary>
        public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>설치 프로그램이 깐 바로 그 사본인가. 휴대용이거나 레지스트리를 못 읽으면 false.</summary>
        public static bool IsInstalled { get; } = ReadInstalled();

        private static bool ReadInstalled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    string dir = key?.GetValue("InstallLocation") as string;
                    return !string.IsNullOrEmpty(dir) && string.Equals(
                        Path.GetFullPath(dir).TrimEnd('\\'), AppContext.BaseDirectory.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>.pdf 를 열 때 사용자가 고른 앱이 이 프로그램인가.</summary>
        public static bool IsDefaultPdfApp()
        {
            try
            {
                string progId;
                using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.pdf\\UserChoice"))
                {
                    progId = choice?.GetValue("ProgId") as string;
                }
                if (string.IsNullOrEmpty(progId)) return false;
                using (RegistryKey cmd = Registry.ClassesRoot.OpenSubKey(progId + "\\shell\\open\\command"))
                {
                    string line = cmd?.GetValue("") as string;
                    return line != null && line.IndexOf(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Windows 설정의 기본 앱 화면을 연다.</summary>
        public static void OpenDefaultAppsSettings() { OpenUrl("ms-settings:defaultapps"); }

        public static void OpenHomepage() { OpenUrl(UpdateService.PageUrl); }

        /// <summary>주소를 기본 브라우저로 연다. 열지 못해도 조용히 넘어간다.</summary>
        public static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// 띄어쓰기에서만 줄이 바뀌게 한다(CSS keep-all). WPF는 한글 음절 사이 어디서나 줄을 바꾸므로,
        /// 단어 안의 글자 사이에 U+2060(WORD JOINER)을 넣는다. 공백과 줄바꿈은 그대로 둔다.
        /// </summary>
        public static string KeepWords(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length * 2);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A low surrogate stays glued to its high surrogate, so no joiner goes between them.
                if (i > 0 && !char.IsWhiteSpace(c) && !char.IsWhiteSpace(text[i - 1]) && !char.IsLowSurrogate(c))
                    sb.Append('\u2060');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
