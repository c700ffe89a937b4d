/*
 * Modal dialog that asks for a compression level and hands it back as 0, 1 or 2 from Ask. Ask
 * builds and shows the dialog, ShowLevel rewrites the description whenever a level radio changes,
 * and OK or Cancel sets DialogResult, which ends ShowDialog.
 */
using System.Windows;

namespace Pidief
{
    // 압축 수준 고르기.
    public partial class CompressDialog : Window
    {
        private CompressDialog(Window owner)
        {
            InitializeComponent();
            // A missing or hidden owner is not used; the window then opens centered on the screen
            // instead.
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Info.Text = AppInfo.KeepWords("결과를 줄여 본 뒤, 얼마나 줄었는지 보여 드리고 저장할지 묻습니다. 원본은 바뀌지 않습니다.");
            ShowLevel();
            // 창에 틀이 없어 제목줄이 없으니 바탕을 끌어 옮길 수 있게 한다.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch {} };
        }

        // level: 0 = 보통, 1 = 조금 더, 2 = 가장 작게
        public static bool Ask(Window owner, out int level)
        {
            var d = new CompressDialog(owner);
            bool ok = d.ShowDialog() == true;
            // The radios are read even after Cancel, so level is set in both cases; RbPages wins
            // over RbSmall, and neither checked gives 0.
            level = d.RbPages.IsChecked == true ? 2 : d.RbSmall.IsChecked == true ? 1 : 0;
            return ok;
        }

        private void OnLevel(object sender, RoutedEventArgs e) { ShowLevel(); }

        private void ShowLevel()
        {
            if (LevelText == null) return;
            string s;
            if (RbPages != null && RbPages.IsChecked == true)
                s = "쪽마다 통째로 그림 한 장(100 dpi)으로 바꿉니다. 가장 많이 줄지만 글자를 고르거나 찾을 수 없게 됩니다. 스캔한 문서에 알맞습니다.";
            else if (RbSmall != null && RbSmall.IsChecked == true)
                s = "사진을 100 dpi로 줄이고 더 압축합니다. 글자 · 선은 그대로입니다. 화면으로 볼 때 알맞습니다.";
            else
                s = "사진을 150 dpi로 줄이고 다시 압축합니다. 글자 · 선은 그대로입니다. 보기와 인쇄 모두 괜찮습니다.";
            LevelText.Text = AppInfo.KeepWords(s);
        }

        private void OnOk(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
