/*
 * Groups EditTile pages into one grid block that shows its first member's picture. Only Selected,
 * and Thumb through ThumbChanged, raise change notices; every other property is plain.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Pidief
{
    public sealed class BlockTile : Notifier
    {
        public int DocIndex { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Reads Members[0], so with an empty Members list this and Thumb throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public EditTile FirstTile { get { return Members[0]; } }
        public BitmapSource Thumb { get { return FirstTile.Thumb; } }
        /// <summary>
        /// Thumb has no setter of its own, so this raises its notice after the first member's
        /// picture changes.
        /// </summary>
        public void ThumbChanged() { Changed("Thumb"); }
        public string CountText { get; set; }
        public string RangeText { get; set; }
        public string Tip { get; set; }
        public double CellW { get; set; }
        public double CellH { get; set; }
        public double BoxW { get; set; }
        public double BoxH { get; set; }
        public double Angle0 { get; set; }
        public double Angle1 { get; set; }
        public double Angle2 { get; set; }
        public double Shift1 { get; set; }
        public double Shift2 { get; set; }
        public Visibility BackVis { get; set; }
        private bool _sel;
        public bool Selected
        {
            get { return _sel; }
            set { Set(ref _sel, value); }
        }
        public List<EditTile> Members = new List<EditTile>();
    }
}
