using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Pidief;

/// <summary>
/// 쪽들이 화면에 놓이는 꼴.
/// </summary>
public enum ViewLayout { Continuous, Flip }


public enum ZoomMode { Custom, FitWidth, FitPage }

/// <summary>
/// 원천 "PDF 문서" — 화면 쪽들의 바닥.
/// </summary>
internal interface IPageSource : IDisposable
{
    int PageCount { get; }
    /// <summary>
    /// The size is at zoom 1.0 in device-independent units, and callers scale it from there.
    /// </summary>
    Size PageSize(int index);                       // 기본 확대(1.0) "화면 단위(DIP)"
    /// <summary>
    /// The rotate value is passed through with the width in pixels; printing lets the source render
    /// differently for the printer.
    /// </summary>
    BitmapSource Render(int index, int pixelWidth, int rotate, bool printing = false);
    string PageName(int index);
    bool HasText { get; }

}

/// <summary>OCR 이 읽은 단어 하나. x,y,w,h 는 "화면 단위"(쪽 좌표 그대로).</summary>
internal struct OcrWord
{
    public string Text;
    /// <summary>
    /// Coordinates use page units unchanged, so they scale with the page like the rendered image.
    /// </summary>
    public double X, Y, W, H;
    public bool LineEnd;       // 줄의 끝
}
