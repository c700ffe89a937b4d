using System.Windows;

namespace Pidief;

/// <summary>
/// 암호를 물어 내는 창 — 보호된 "PDF 문서" 를 열기 전에 "암호" 를 받는다.
/// 본문은 좁은 입력 한 줄이다.
/// </summary>
public partial class PasswordDialog : Window
{
    private PasswordDialog(Window? owner, string fileName, bool wrong)
    {
        InitializeComponent();

        // 메인 창이 보이면 그 위에 붙인다. 탐색기 같은 바깥 응용프로그램에서
        // 불러진 경우 메인 창이 숨어 있으니, 화면 가운데에 세운다.
        if (owner != null && owner.IsVisible) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        FileText.Text = AppInfo.KeepWords($"{fileName} 을(를) 열려면 문서 암호가 필요합니다.");
        // The warning appears only when the caller reports that the previous password failed.
        WrongText.Visibility = wrong ? Visibility.Visible : Visibility.Collapsed;

        // 창을 잡고 끌 수 있게.
        MouseLeftButtonDown += (_, _) =>
        {
            // DragMove throws if the left button is already released, so the exception is
            // swallowed to keep the window from failing on a quick click.
            try { DragMove(); } catch { }
        };
        Loaded += (_, _) => Pw.Focus();
    }

    /// <summary>
    /// 암호를 받는다. 취소하면 null.
    /// </summary>
    public static string? Ask(Window? owner, string fileName, bool wrong)
    {
        var dlg = new PasswordDialog(owner, fileName, wrong);
        // Anything other than true, including closing the window, counts as cancel and yields null
        // rather than an empty password.
        if (dlg.ShowDialog() != true) return null;
        return dlg.Pw.Password;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
