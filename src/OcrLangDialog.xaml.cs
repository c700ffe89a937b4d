/*
 * Lets the user tick OCR languages to install, from the catalog that WinOcr provides. Languages
 * already installed are shown ticked, greyed out and disabled, and they are kept out of _boxes.
 * The install button counts only the ticked boxes in _boxes and is enabled when at least one is
 * ticked. Ask opens the dialog and, if it ends with DialogResult true, returns the codes of the
 * ticked new languages; otherwise it returns null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pidief
{
    /// <summary>
    /// 글자 읽기(OCR)에 쓸 언어를 고르는 창. Windows에 설치할 언어를 고른다.
    /// </summary>
    public partial class OcrLangDialog : Window
    {
        /// <summary>
        /// Holds only the boxes for languages not yet installed, so both counting and the returned
        /// codes ignore installed ones.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        private OcrLangDialog(Window owner)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Info.Text = AppInfo.KeepWords("Windows에 설치할 언어를 고릅니다. 설치할 때 관리자 확인 창이 한 번 뜨고, 인터넷(Windows 업데이트)이 필요합니다. 언어마다 1~2분 걸릴 수 있습니다. 설치한 언어는 Windows 설정 → 시간 및 언어 → 언어에서 지울 수 있습니다.");

            foreach (var l in WinOcr.Catalog())
            {
                // Installed languages start checked and disabled, so they show as already present
                // but cannot be changed or returned.
                var cb = new CheckBox
                {
                    Content = new TextBlock
                    {
                        Text = l.Installed ? l.Name + " (설치됨)" : l.Name,
                        FontSize = 14,
                        Foreground = (Brush)FindResource(l.Installed ? "Faint" : "Ink"),
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    Tag = l.Tag,
                    IsEnabled = !l.Installed,
                    IsChecked = l.Installed,
                    Width = 170,
                    Margin = new Thickness(0, 6, 0, 6),
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                cb.Style = (Style)FindResource("RedCheck");
                // The install button's count is refreshed after every tick or untick.
                cb.Checked += (s, e) => UpdateOk();
                cb.Unchecked += (s, e) => UpdateOk();
                LangList.Children.Add(cb);
                if (!l.Installed) _boxes.Add(cb);
            }
            UpdateOk();

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>설치할 언어의 코드(예: ko-KR)를 돌려준다. 취소하면 null.</summary>
        public static List<string>? Ask(Window owner)
        {
            var d = new OcrLangDialog(owner);
            if (d.ShowDialog() != true) return null;
            var tags = new List<string>();
            // The Tag set in the constructor holds the language code, such as "ko-KR".
            foreach (var cb in d._boxes) if (cb.IsChecked == true) tags.Add((string)cb.Tag);
            return tags;
        }

        private void UpdateOk()
        {
            int n = 0;
            foreach (var cb in _boxes) if (cb.IsChecked == true) n++;
            // With n=2 the label reads "(2개)". With none ticked, the count is dropped and the
            // button is disabled.
            BtnOk.IsEnabled = n > 0;
            BtnOk.Content = n > 0 ? "고른 언어 설치 (" + n + "개)" : "고른 언어 설치";
        }

        private void OnOk(object? sender, RoutedEventArgs e) { DialogResult = true; }
        private void OnCancel(object? sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
