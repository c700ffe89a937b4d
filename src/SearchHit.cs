using System.Windows;

namespace Pidief
{
    /// <summary>검색 결과 한 건: 어느 쪽(0부터)과 이어진 줄 구간(0~1 비율).</summary>
    public sealed class SearchHit
    {
        /// <summary>
        /// The rectangles are stored as given, without copying, so a caller that changes the array
        /// also changes this hit.
        /// </summary>
        public SearchHit(int page, Rect[] rects) { Page = page; Rects = rects; }
        public int Page { get; }
        public Rect[] Rects { get; }
    }
}
