/*
 * Asks how to split a page count into separate files, either as fixed-size chunks or as typed page
 * ranges, and turns the input into lists of zero-based page indices. Each input change reruns
 * Build through Update, which refreshes the preview text and enables OK. Ask returns the last
 * valid groups once OK closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Pidief;

/// <summary>
/// 자르기를 어떤 식으로 나눌지 묻는 창 — "PDF 문서" 를 두 갈래로 묶을 때:
/// "만큼씩 나누기"(N쪽짜리 여러 "PDF 문서") 를 고르거나 "쪽 범위"(원하는
/// 부분만 "PDF 문서" 하나) 를 넓힌다. 자유 입력을 받아 묶음으로 풀어낸다.
/// </summary>
public partial class SplitFilesDialog : Window
{
    private readonly int _count;
    /// <summary>
    /// Latest Build result, or null while the input is invalid; this is what Ask hands back.
    /// </summary>
    private List<List<int>>? _groups;

    private SplitFilesDialog(Window? owner, int pageCount)
    {
        InitializeComponent();
        _count = pageCount;
        if (owner != null && owner.IsVisible) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Info.Text = AppInfo.KeepWords($"지금 결과는 모두 {pageCount}쪽입니다. 범위에 넣지 않은 쪽은 저장하지 않습니다.");
        Loaded += (_, _) => { TxtEvery.Focus(); TxtEvery.SelectAll(); Update(); };
    }

    /// <summary>
    /// 묶음을 되돌린다. 취소하면 null.
    /// </summary>
    public static List<List<int>>? Ask(Window? owner, int pageCount)
    {
        var dlg = new SplitFilesDialog(owner, pageCount);
        if (dlg.ShowDialog() != true) return null;
        return dlg._groups;
    }

    // 범위 칸을 누르면 그쪽을 고른 꼴로 — 곧장 쓸 수 있게.
    private void OnRangeFocus(object sender, KeyboardFocusChangedEventArgs e)
        => RbRange.IsChecked = true;

    private void OnChanged(object sender, RoutedEventArgs e)
    {
        // Change events raised before Preview exists are ignored; Loaded calls Update once the
        // window is ready.
        if (Preview == null) return;
        Update();
    }

    private void Update()
    {
        _groups = Build(out var error);
        if (_groups == null)
        {
            Preview.Text = error ?? "";
            Preview.Foreground = (Brush)FindResource("StErr");
            BtnOk.IsEnabled = false;
            return;
        }
        Preview.Foreground = (Brush)FindResource("FieldLabel");
        // Only the first six files are listed, and a trailing "…" marks that more follow.
        var lines = _groups.Take(6).Select((g, i) => $"파일 {i + 1}: {Describe(g)}");
        Preview.Text = AppInfo.KeepWords($"→ PDF {_groups.Count}개\n" + string.Join("\n", lines)
            + (_groups.Count > 6 ? "\n…" : ""));
        BtnOk.IsEnabled = _groups.Count > 0;
    }

    // 쪽들을 입력한 꼴대로 적는다 — 1,2,3 이 아니라 1-3.
    private static string Describe(List<int> g)
    {
        if (g.Count == 1) return $"{g[0] + 1}쪽";
        bool seq = true;
        // Consecutive indices print as a range, so [0,1,2] gives "1~3쪽 (3쪽)", while a gap such as
        // [0,2] prints only the count.
        for (int j = 1; j < g.Count; j++) if (g[j] != g[j - 1] + 1) { seq = false; break; }
        return seq
            ? $"{g[0] + 1}~{g[g.Count - 1] + 1}쪽 ({g.Count}쪽)"
            : $"{g.Count}쪽";
    }

    // ───────────────── 토막 만들기 ─────────────────

    /// <summary>
    /// 두 갈래의 입력을 묶음으로 푼다. "2,4", "2-4", "2~4" 를 알아본다.
    /// 못 풀면 error 에 이유를 둔다.
    /// </summary>
    private List<List<int>>? Build(out string? error)
    {
        error = null;
        var groups = new List<List<int>>();
        if (RbEvery.IsChecked == true)
        {
            if (!int.TryParse((TxtEvery.Text ?? "").Trim(), out var n) || n < 1)
            {
                error = "1 이상의 숫자를 넣어 주세요.";
                return null;
            }
            // With 10 pages and n=4 this makes [0..3], [4..7], [8,9]; with 0 pages the list stays
            // empty and OK stays disabled.
            for (int i = 0; i < _count; i += n)
                groups.Add(Enumerable.Range(i, Math.Min(n, _count - i)).ToList());
            return groups;
        }

        var spec = (TxtRange.Text ?? "").Trim();
        if (spec.Length == 0) { error = "쪽 범위를 넣어 주세요. (예: 1-3, 4-10, 11)"; return null; }
        foreach (var token in spec.Split(new[] { ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // '~' becomes '-' so both spellings parse alike; "3-" or "-2" splits into an empty
            // part that fails to parse and reports an error.
            var t = token.Trim().Replace('~', '-');
            if (t.Length == 0) continue;
            int a, b;
            var parts = t.Split('-');
            if (parts.Length == 1 && int.TryParse(parts[0].Trim(), out a)) b = a;
            else if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out a) && int.TryParse(parts[1].Trim(), out b)) { }
            else { error = $"'{t}'을(를) 알아보지 못했습니다. 예: 1-3, 4-10, 11"; return null; }
            if (a < 1 || b < 1 || a > _count || b > _count)
            { error = $"'{t}': 쪽 번호는 1부터 {_count}까지입니다."; return null; }
            // A reversed range like "5-2" is swapped, so it covers pages 2 to 5.
            if (b < a) (a, b) = (b, a);
            // User numbers are one-based, so "2-4" becomes indices 1, 2, 3.
            groups.Add(Enumerable.Range(a - 1, b - a + 1).ToList());
        }
        // Input made only of separators, such as ",,", yields no tokens.
        if (groups.Count == 0) { error = "쪽 범위를 넣어 주세요."; return null; }
        return groups;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (_groups != null && _groups.Count > 0) DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
