/*
 * Two WPF windows: a modal dialog that asks how each page should be saved as an image, and a help
 * window whose content is built entirely in code. ImageExportDialog can only be created through
 * its static Ask, which shows it modally and then reads the radio buttons to return a format and a
 * resolution along with the dialog result. ManualDialog fills its Body panel in the constructor:
 * Build calls small helpers that each append elements to Body, so the content appears in call
 * order. All brushes, styles and geometries come from FindResource keys, and FindResource throws
 * if a key is not found. Both windows can be dragged by pressing the left mouse button anywhere on
 * them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Interop;

namespace Pidief
{
    /// <summary>쪽마다 그림 파일로 저장할 형식과 dpi를 고른다 (PDF → 그림).</summary>
    public partial class ImageExportDialog : Window
    {
        /// <summary>
        /// Private, so the only way to get the dialog and its answers is through Ask.
        /// </summary>
        private ImageExportDialog(Window owner, int pages)
        {
            InitializeComponent();
            // If the owner is visible, the dialog is tied to it. Otherwise the dialog has no owner
            // and opens centered on the screen.
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The message always states the page count. The note about numbered file suffixes is
            // added only when pages > 1, so pages = 1 gives just the first sentence. KeepWords is
            // applied to the joined text.
            Info.Text = AppInfo.KeepWords(pages + "쪽을 쪽마다 그림 파일 하나로 저장합니다."
                + (pages > 1 ? " 파일 이름 뒤에 _01, _02 … 가 붙습니다." : ""));
            // Any exception from DragMove is caught and ignored, so a failed drag does nothing
            // instead of ending the dialog.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Returns true only when OK set DialogResult. Both out values are read from the radio
        /// buttons in every case, including Cancel, so callers must check the return value before
        /// using them.
        /// </summary>
        public static bool Ask(Window owner, int pages, out bool jpg, out int dpi)
        {
            ImageExportDialog d = new ImageExportDialog(owner, pages);
            bool ok = d.ShowDialog() == true;
            // jpg is true only when RbJpg is explicitly checked. An unchecked or null state counts
            // as false.
            jpg = d.RbJpg.IsChecked == true;
            // dpi is 150 only when Rb150 is checked. Every other state falls back to 300.
            dpi = d.Rb150.IsChecked == true ? 150 : 300;
            return ok;
        }

        /// <summary>
        /// Setting DialogResult closes the modal window, and ShowDialog in Ask returns this value.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e) { DialogResult = true; }
        /// <summary>
        /// Closes the window and makes ShowDialog return false, so Ask returns false.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    }

    /// <summary>사용 설명서: 이 프로그램이 하는 일을 한곳에 모아 보여 준다.</summary>
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            InitializeComponent();
            // Shows the version with a leading "v".
            VerText.Text = "v" + AppInfo.Version;
            // Build must run after InitializeComponent, because it appends to Body, which comes
            // from the loaded markup.
            Build();
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Sections, paragraphs and rows are laid out strictly in the order they are called. After
        /// the text come the homepage row, a divider and three license blocks.
        /// </summary>
        private void Build()
        {
            // This first Section sees an empty Body, so it gets no top margin.
            Section("이 프로그램은");
            Para("PDF를 보고, 판서하고, 쪽을 정리하고, 스캔한 문서의 글자를 읽어 내는 프로그램입니다.");

            Section("여는 방법");
            Para("[PDF 파일 열기]를 누르거나, PDF 파일을 창에 끌어다 놓습니다. 암호가 걸린 PDF는 암호를 물어봅니다 (암호는 저장하지 않습니다).");

            Section("도구 줄");
            Row("쪽 목록", "왼쪽 썸네일 보이기 · 숨기기. 썸네일을 누르면 그 쪽으로 갑니다");
            Row("쪽 번호", "번호를 넣고 Enter. ‹ › 로 앞 · 다음 쪽");
            Row("배율", "－ ＋ 로 크기 조절. 배율 글자를 누르면 폭 맞춤 · 쪽 맞춤 · 배율을 고릅니다");
            Row("보기 방식", "연속 보기 / 한 쪽씩 넘겨 보기 / 두 쪽씩(책처럼). 두 쪽씩일 때 '첫 쪽(표지)은 따로'를 켜면 책처럼 짝이 맞습니다");
            Row("돌리기", "보기만 90°씩 돌립니다. 파일은 바뀌지 않습니다");
            Row("찾기", "돋보기(Ctrl+F)를 누르면 오른쪽 위에 찾기 칸이 뜹니다. 글자를 넣고 Enter. 찾은 곳은 노란색, 지금 보는 곳은 주황색. Esc로 닫습니다");
            Row("인쇄", "Windows 인쇄 창에서 프린터 · 쪽 범위를 고릅니다. 종이에 맞춰 크기를 조절합니다");

            Section("판서 · 주석");
            Row("판서", "도구 줄의 펜 버튼(Ctrl+D). 검정 · 빨강 · 파랑 펜, 형광펜, 지우개 (숫자 1~5), 굵기 3가지. 휠로 쪽을 넘기며 그을 수 있습니다");
            Row("전체 화면", "판서 중 [전체 화면] 또는 F11. Esc로 돌아옵니다");
            Row("붙잡아 옮기기", "확대했을 때 휠을 누른 채(판서 중에는 오른쪽 버튼도) 끌면 화면이 따라 움직입니다");
            Row("판서 끝내기", "[PDF에 남기기] [그은 선 지우기] [계속 그리기] 중에서 고릅니다 (Esc). '그은 선 지우기'는 이번에 새로 그은 선만 지우고, 지우개로 지운 것은 지운 그대로 둡니다");
            Row("메모", "판서 도구의 메모(6) 또는 오른쪽 클릭 → 여기에 메모 붙이기. 쪽을 누르고 글을 쓴 뒤 Ctrl+Enter(또는 다른 곳 누르기). 붙인 메모를 누르면 고치고, 끌면 옮기고, 오른쪽 클릭 → 메모 지우기(또는 글을 비우기)로 지웁니다. 메모는 노란 쪽지로 PDF에 들어가 다른 프로그램에서도 보입니다");
            Row("형광펜 · 밑줄", "글자를 끌어서 고른 뒤 오른쪽 클릭 → 형광펜 칠하기 · 밑줄 긋기 · 취소선 긋기");
            Row("되돌리기 · 지우개", "Ctrl+Z로 하나씩 되돌립니다. 지우개는 pidief로 그은 판서 · 형광펜만 지웁니다");
            Row("저장", "열기 버튼 옆 저장 버튼(Ctrl+S) → [원본에 저장](덮어쓰기) 또는 [새 PDF로 저장]. 저장한 판서는 다른 PDF 프로그램에서도 보입니다");

            Section("편집");
            Para("도구 줄의 [편집]을 누르면 쪽이 큰 썸네일로 나옵니다. 원본 PDF는 바꾸지 않고, 다 고친 뒤 [새 PDF로 저장하기]로 다른 이름의 파일에 저장합니다. 위쪽 탭에서 할 일을 고릅니다.");
            Row("쪽 정리", "쪽을 끌어서 순서 바꾸기 (Ctrl · Shift로 여러 쪽), 왼쪽 · 오른쪽으로 돌리기, 빼기 (Delete), 되돌리기 (Ctrl+Z)");
            Row("파일로 보기", "PDF마다 서류 뭉치로 보여 줍니다. 뭉치를 끌어서 파일 순서를 바꾸고, 골라서 [빼기]로 통째로 뺍니다");
            Row("PDF 더하기", "고른 쪽(또는 뭉치) 바로 뒤에 넣습니다. 아무것도 안 골랐으면 맨 뒤. 창에 끌어다 놓으면 빨간 막대 자리에 들어갑니다");
            Row("그림 → PDF", "편집 화면에 JPG · PNG 등 그림을 넣으면 한 장이 한 쪽(A4)이 됩니다. 보기 화면에 그림을 끌어다 놓아도 됩니다. 사진 방향은 자동으로 맞춥니다");
            Row("PDF → 그림", "편집 화면 [그림으로 저장]: 결과를 쪽마다 PNG · JPG 그림으로 (150 · 300 dpi). 고른 쪽만은 오른쪽 클릭");
            Row("용량 줄여 저장", "편집 화면 [용량 줄여 저장]: 보통(사진 150 dpi) · 작게(100 dpi) · 쪽을 그림으로(스캔 문서용, 글자를 고를 수 없게 됨). 얼마나 줄었는지 보고 저장합니다");
            Row("나누기 · 합치기", "쪽(짝)을 누르면 '그대로' / '따로'로 바뀝니다. 아래 표시로 결과 쪽 수를 확인합니다");
            Row("오른쪽 클릭", "쪽 · 짝 · 뭉치마다 쓸 수 있는 일이 모여 있습니다 (맨 앞 · 맨 뒤로, 고른 쪽만 저장, 모두 자르기 · 합치기 등)");
            Row("편집 시작 · 끝내기", "도구 줄의 빨간 테두리 [편집]으로 들어가고, 탭 줄 오른쪽 [보기로 돌아가기] (Esc)로 나옵니다. 파일을 열지 않고 [편집]을 누르면 빈 화면에서 PDF를 넣어 시작합니다. 편집한 게 있으면 [저장하고 돌아가기] [저장 안 함] [계속 편집] 중에서 고릅니다. 창을 닫을 때도 같습니다");
            Row("좌우 · 위아래로 나누기", "빨간 선을 따라 한 쪽을 두 쪽으로 자릅니다 (펼친 책 스캔 등). 쪽을 누르면 그 쪽은 자르지 않습니다");
            Row("좌우 · 위아래로 합치기", "두 쪽씩 붙여 한 쪽으로 만듭니다. 크기가 다르면 가운데에 맞춥니다. 짝을 누르면 합치지 않습니다. '역순'은 뒤 쪽을 왼쪽 · 위에 놓습니다");
            Row("여러 파일로 나눠 저장", "결과를 N쪽씩 또는 쪽 범위(예: 1-3, 4-10)로 나눠 PDF 여러 개로 저장합니다. 이름 뒤에 _1, _2 …가 붙습니다");
            Row("크기", "Ctrl + 휠로 썸네일 크게 · 작게");
            Row("저장", "Ctrl+S. 편집에 쓰고 있는 원본 파일에는 저장할 수 없습니다");

            Section("글자 고르기 · 복사");
            Para("쪽 위에서 마우스로 끌면 글자가 파랗게 골라집니다. 여러 쪽에 걸쳐 고를 수 있고, 화면 위 · 아래 끝으로 끌면 저절로 넘어갑니다. 두 번 누르면 단어 하나를 고릅니다.");
            Para("Ctrl+C 또는 오른쪽 클릭 → [복사]로 복사합니다. 오른쪽 클릭 메뉴에서 그 쪽 글자만, 또는 모든 쪽 글자를 한 번에 고를 수 있습니다. 한 번 누르거나 Esc를 누르면 고른 것이 풀립니다.");

            Section("글자 읽기 (OCR)");
            Para("도구 줄의 [글자 읽기] 버튼. 스캔한 PDF처럼 글자를 고를 수 없는 쪽에서 Windows에 들어 있는 OCR로 글자를 읽어 냅니다. 읽은 글은 칸에서 고친 뒤 [모두 복사] 또는 [텍스트로 저장]. 원본 PDF는 바뀌지 않습니다.");
            Row("읽을 언어", "이 PC에 설치된 언어 중 하나를 골라 읽습니다. 한 번에 한 언어만 읽고, 한국어로 읽으면 영어 · 숫자도 대체로 읽힙니다");
            Row("한국어 OCR 설치", "한국어가 없는 PC에서만 보입니다. 누르면 Windows에 한국어 글자 읽기를 설치합니다 (관리자 확인 · 인터넷 필요, 1~2분). 저절로 설치하지는 않습니다");
            Row("언어 추가", "일본어 · 중국어 등 다른 언어를 골라 Windows에 설치합니다. 지울 때는 Windows 설정 → 시간 및 언어 → 언어");
            Row("검색되는 PDF로 저장", "읽은 글자를 보이지 않게 쪽 위에 겹쳐 넣은 새 PDF로 저장합니다. 보이는 모양은 그대로이고 찾기 · 글자 고르기 · 복사가 됩니다. 한글 글꼴(맑은 고딕)이 들어가 파일이 몇 MB 커집니다. 이미 글자가 있는 쪽은 건너뜁니다");
            Row("잘 읽히는 문서", "깨끗하게 인쇄된 문서. 손글씨 · 흐린 스캔 · 표 모양은 잘 읽히지 않을 수 있습니다");

            Section("단축키");
            Row("Ctrl + 휠", "마우스가 있는 곳을 기준으로 확대 · 축소");
            Row("Ctrl + + / -", "확대 · 축소");
            Row("Ctrl + 0", "폭 맞춤");
            Row("← / →", "앞 · 다음 쪽 (가로 스크롤이 없을 때)");
            Row("Space · PageDown", "넘겨 보기에서 다음 쪽 (Shift+Space · PageUp은 앞 쪽)");
            Row("휠", "넘겨 보기에서 화면에 다 들어오면 휠로 넘김");
            Row("Ctrl + Home / End", "첫 쪽 · 마지막 쪽");
            Row("Ctrl + C", "고른 글자 복사");
            Row("Ctrl + Shift + A", "지금 보는 쪽 글자 고르기");
            Row("Ctrl + A", "모든 쪽 글자 고르기");
            Row("Ctrl + F", "찾기 칸으로");
            Row("Enter · F3", "다음 찾기 (Shift를 같이 누르면 앞에서 찾기)");
            Row("Ctrl + R", "보기 돌리기");
            Row("Ctrl + P", "인쇄");
            Row("Ctrl + O", "파일 열기");
            Row("F4", "쪽 목록 보이기 · 숨기기");

            Section("설치판과 휴대용");
            Row("설치판", "pidief_setup.exe로 설치. 내 계정에만 설치되어 관리자 권한이 필요 없습니다. 시작 메뉴에 들어가고 PDF '연결 프로그램'에 나옵니다");
            Row("휴대용", "zip을 풀어 pidief.exe를 바로 실행. USB에 넣어 다닐 수 있고 PC에 아무것도 남기지 않습니다");
            Row("기본 앱", "설치판에서 [PDF 기본 앱으로 정하기] → Windows 설정에서 .pdf 를 pidief로 고르면 PDF를 두 번 눌렀을 때 바로 열립니다 (Windows가 프로그램이 스스로 바꾸지 못하게 막아 둠)");
            Row("지우기", "설정 → 앱 → 설치된 앱 → pidief → 제거");

            Section("업데이트");
            Para("프로그램을 켤 때마다 새 버전이 있는지 확인합니다. 새 버전이 있으면 [지금 업데이트]를 눌러 바로 바꿀 수 있습니다. 위쪽 버전 알약을 누르면 언제든 직접 확인할 수 있습니다. 인터넷이 막힌 PC에서는 조용히 넘어갑니다.");

            Section("주의");
            Warn("※ 그림으로 스캔한 PDF는 글자가 없어서 찾기가 되지 않습니다. [글자 읽기]로 글자를 읽어 낼 수 있습니다.");
            Warn("※ Windows 10 · 11 (64비트)에서 동작합니다.");
            Warn("※ 휴대용은 pidief.exe 하나만 들고 다니면 됩니다. 처음 켤 때 옆에 PDF 엔진 파일(pdfium.dll)이 생기며, 지워도 다음에 켤 때 다시 생깁니다.");

            Section("저작권");
            Para("© 2026 alvaro. All rights reserved.");
            Para("무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.");

            // The homepage row sits below the last warning text and above the license divider.
            Body.Children.Add(HomepageRow());
            // A 1-unit-high Border painted with the "Line" brush acts as the horizontal divider.
            Body.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 16, 0, 4) });
            // The second argument must match a manifest resource name exactly. Otherwise the
            // expanded text shows ReadResource's placeholder message.
            LicenseBlock("글꼴: Pretendard (Copyright 2021 Han Ji-woo) — SIL Open Font License 1.1", "OFL.txt");
            LicenseBlock("아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀", "Lucide-LICENSE.txt");
            LicenseBlock("PDF 엔진: PDFium (Copyright The PDFium Authors) — BSD 3-Clause License (일부 Apache 2.0)", "PDFium-LICENSE.txt");
        }

        /// <summary>라이선스 한 줄 + 전문 펼쳐 보기.</summary>
        private void LicenseBlock(string line, string resource)
        {
            // The short license line is always visible and uses the faint brush at a smaller size.
            Body.Children.Add(new TextBlock { Text = AppInfo.KeepWords(line), FontSize = 12,
                Foreground = (Brush)FindResource("Faint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            // The full text is read once while the window is built, and it starts collapsed.
            TextBlock full = new TextBlock { Text = ReadResource(resource), FontSize = 11,
                Foreground = (Brush)FindResource("Faint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            Button toggle = SmallButton("전문 보기 ▼");
            // Each click flips the visibility of the full text and switches the button label to
            // match. The toggle variable is captured by the closure for this purpose.
            toggle.Click += (s, e) =>
            {
                bool show = full.Visibility != Visibility.Visible;
                full.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = show ? "전문 접기 ▲" : "전문 보기 ▼";
            };
            // The button is added before the text block, so the expanded text opens below it.
            Body.Children.Add(toggle);
            Body.Children.Add(full);
        }

        /// <summary>화살표 글리프가 오른쪽에 붙은 링크 줄(홈페이지). 눌러도 창은 닫히지 않는다.</summary>
        private Button HomepageRow()
        {
            // Both children share the single grid cell. The text sits on the left and the arrow is
            // right-aligned across the same row.
            Grid grid = new Grid();
            grid.Children.Add(new TextBlock
            {
                Text = "홈페이지 pdfviewer-home.example",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Ink"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The Viewbox scales the 24×24 canvas down to 20×20, so a path drawn in 24-unit
            // coordinates fits the smaller box.
            Viewbox vb = new Viewbox { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Right };
            Canvas cv = new Canvas { Width = 24, Height = 24 };
            cv.Children.Add(new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("GeoChevronRight"),
                Stroke = (Brush)FindResource("Accent"),
                StrokeThickness = 2.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
            vb.Child = cv;
            grid.Children.Add(vb);
            Button b = new Button
            {
                Content = grid,
                Style = (Style)FindResource("RowButton"),
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = "브라우저로 홈페이지를 엽니다"
            };
            // The handler only opens the homepage and never calls Close, so the help window stays
            // open.
            b.Click += (s, e) => AppInfo.OpenHomepage();
            return b;
        }

        private Button SmallButton(string text)
        {
            // The Style supplies the colors, and the Height, font size and left alignment are set
            // directly on the button.
            Button b = new Button
            {
                Content = text,
                Style = (Style)FindResource("SecondaryButton"),
                Height = 36,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // A Template assigned directly takes priority over any template that comes from the
            // style.
            b.Template = MakeSmallTemplate();
            return b;
        }

        /// <summary>
        /// The template has a rounded border, a centered ContentPresenter and one trigger that dims
        /// the button to 0.45 opacity when it is disabled. It defines no hover or pressed visuals.
        /// </summary>
        private ControlTemplate MakeSmallTemplate()
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            // TemplateBindingExtension passes the button's own Background, which comes from the
            // style, through to the border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            Trigger dim = new Trigger { Property = IsEnabledProperty, Value = false };
            dim.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(dim);
            return t;
        }

        /// <summary>
        /// Never throws. It returns the resource text decoded as UTF-8, one placeholder string when
        /// the resource stream is null, or another placeholder when opening or reading fails.
        /// </summary>
        private static string ReadResource(string name)
        {
            try
            {
                using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return "(라이선스 전문을 찾지 못했습니다)";
                    using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return "(라이선스 전문을 읽지 못했습니다)"; }
        }

        /// <summary>파란 세로막대가 앞에 붙은 제목.</summary>
        private void Section(string title)
        {
            // The top margin is 18 except for the very first element, which keeps the title flush
            // with the top of Body.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, Body.Children.Count == 0 ? 0 : 18, 0, 8) };
            // A 3×13 rounded bar in the accent brush marks the section title.
            row.Children.Add(new Border { Width = 3, Height = 13, CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("Accent"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Ink") });
            Body.Children.Add(row);
        }

        /// <summary>
        /// Para and Warn build the same wrapped text block and differ only in the foreground brush.
        /// </summary>
        private void Para(string text)
        {
            Body.Children.Add(new TextBlock { Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("FieldLabel"), Margin = new Thickness(0, 0, 0, 4) });
        }

        private void Warn(string text)
        {
            Body.Children.Add(new TextBlock { Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Sub"), Margin = new Thickness(0, 0, 0, 4) });
        }

        /// <summary>왼쪽(버튼 이름 등)과 오른쪽(설명)이 있는 줄.</summary>
        private void Row(string label, string value)
        {
            // Row uses two columns: a fixed 130-unit label column and a value column that takes
            // the remaining width.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The label is neither passed through KeepWords nor wrapped, unlike the value.
            TextBlock l = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Ink") };
            TextBlock v = new TextBlock { Text = AppInfo.KeepWords(value), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("FieldLabel") };
            // Only the value needs an explicit column, because the label stays in column 0 by
            // default.
            Grid.SetColumn(v, 1);
            row.Children.Add(l);
            row.Children.Add(v);
            Body.Children.Add(row);
        }

        /// <summary>
        /// Closes the help window. No result is returned.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
