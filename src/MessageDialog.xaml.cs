/*
 * Shows a modal message box with one, two or three buttons and reports which one ended it. The
 * private constructor fills the title, body and primary label, and drops the second button when
 * there is no second label. Show uses a single close button, Ask returns true only when the
 * primary button sets DialogResult to true, and Choose adds the middle button and reads _choice
 * after the dialog closes.
 */
using System.Windows;

namespace Pidief
{
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Only Choose reads this. OnSecondary leaves it at 2, so the cancel button and any other
        /// way of closing both give 2.
        /// </summary>
        private int _choice = 2; // 0 = 기본, 1 = 추가, 2 = 닫기

        private MessageDialog(Window owner, string title, string body, string primary, string? secondary)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            TitleText.Text = title;
            BodyText.Text = AppInfo.KeepWords(body);
            BtnPrimary.Content = primary;

            // With no second label, the second button and its gap column shrink to zero width,
            // leaving one button. That button is also marked IsCancel, so Esc triggers it.
            if (secondary == null)
            {
                BtnSecondary.Visibility = Visibility.Collapsed;
                ColSecondary.Width = new GridLength(0);
                ColGap.Width = new GridLength(0);
                BtnPrimary.IsCancel = true;
            }
            else
            {
                BtnSecondary.Content = secondary;
            }

            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed and the drag becomes a no-op.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>안내창. [닫기]를 누르면 닫힘.</summary>
        public static void Show(Window? owner, string title, string body)
        {
            new MessageDialog(owner!, title, body, "닫기", null).ShowDialog();
        }

        /// <summary>두 갈래 선택지. 확인 → true.</summary>
        public static bool Ask(Window? owner, string title, string body,
            string primary, string secondary)
        {
            var dlg = new MessageDialog(owner!, title, body, primary, secondary);
            return dlg.ShowDialog() == true;
        }

        /// <summary>세 갈래 선택지.</summary>
        public static int Choose(Window? owner, string title, string body,
            string primary, string middle, string cancel)
        {
            // The constructor's second button becomes the cancel button here. The window is
            // widened, and the third column gets a star width so three buttons share the row.
            var dlg = new MessageDialog(owner!, title, body, primary, cancel)
            {
                Width = 600,
                BtnThird = { Content = middle, Visibility = Visibility.Visible },
                ColThird = { Width = new GridLength(1, GridUnitType.Star) },
                ColGap2 = { Width = new GridLength(10) }
            };
            dlg.ShowDialog();
            return dlg._choice;
        }

        private void OnThird(object sender, RoutedEventArgs e) { _choice = 1; DialogResult = false; }
        private void OnPrimary(object sender, RoutedEventArgs e) { _choice = 0; DialogResult = true; }
        private void OnSecondary(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
