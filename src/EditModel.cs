/*
 * Holds the bindable objects for the page grid: EditTile for one PDF page and PairTile for two
 * pages shown together, both built on Notifier, which raises PropertyChanged only when a value
 * really changes. A PairTile stores no keep flag of its own; its Keep lives in A.KeepMerge. Both
 * Keep setters raise their notice first and then call the KeepChanged callback, so a listener set
 * through that field sees the new value already stored.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pidief
{
    // EditTile · BlockTile · PairTile — 그리드에 보여 줄 한 칸·한 묶음·두 칸을
    // 담은 객체다. 아래 Notifier 기반은 INotifyPropertyChanged의 공통 구현이다.
    public abstract class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With CallerMemberName, a call from inside a property setter passes that property's name;
        /// other callers pass the name of the property whose bound value must be refreshed.
        /// </summary>
        protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n));
        }
        protected void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            // Compares with object.Equals, so setting Selected to true twice raises one notice,
            // and replacing null with null raises nothing.
            if (Equals(field, value)) return;
            field = value;
            Changed(n);
        }
    }

    /// <summary>
    /// One PDF page in the grid: DocIndex, Src, Rot, Doc and ThumbKey identify it and raise no
    /// notices, while the bindable properties below, except KeepMerge, notify on change.
    /// </summary>
    public sealed class EditTile : Notifier
    {
        public int DocIndex { get; set; }   // 편집 중인 PDF 문서 목록의 어느 문서냐
        public int Src     { get; set; }   // 그 PDF 문서의 몇 쪽(0부터)
        public int Rot     { get; set; }   // 90도씩, 시계 방향
        internal PdfDoc Doc;                // 물리쪽의 PDF 문서
        // 미리 보기 키. -1은 아직 키가 없다는 표시.
        public long ThumbKey = -1;

        // 선택은 쪽마다 두는 이 속성이 정한다.
        private bool _sel;
        public bool Selected
        {
            get { return _sel; }
            set { Set(ref _sel, value); }
        }

        private Visibility _lv = Visibility.Collapsed, _lh = Visibility.Collapsed;
        public Visibility LineV { get { return _lv; } set { Set(ref _lv, value); } }
        public Visibility LineH { get { return _lh; } set { Set(ref _lh, value); } }
        private Visibility _rv = Visibility.Collapsed;
        public Visibility RotVis { get { return _rv; } set { Set(ref _rv, value); } }

        private Visibility _resV = Visibility.Collapsed;
        public Visibility ResultVis { get { return _resV; } set { Set(ref _resV, value); } }

        private Visibility _kv = Visibility.Collapsed;
        public Visibility KeptVis { get { return _kv; } set { Set(ref _kv, value); } }

        public bool Keep
        {
            get { return _keep; }
            set
            {
                // Keep writes its field by hand instead of Set so that, after PropertyChanged, it
                // can also call KeepChanged; an unchanged value returns before either.
                if (_keep == value) return;
                _keep = value;
                Changed();
                if (KeepChanged != null) KeepChanged(this);
            }
        }
        /// <summary>
        /// KeepMerge raises no notice; it is the store behind PairTile.Keep, whose setter raises
        /// the notice for the pair instead.
        /// </summary>
        public bool KeepMerge
        {
            get { return _keepMerge; }
            set { _keepMerge = value; }
        }
        /// <summary>
        /// Internal callback run after each real Keep change; null means only bindings hear of it.
        /// </summary>
        internal Action<EditTile> KeepChanged = null;

        public BitmapSource Thumb
        {
            get { return _thumb; }
            set { Set(ref _thumb, value); }
        }
        public string Num
        {
            get { return _num; }
            set { Set(ref _num, value); }
        }
        public string Origin
        {
            get { return _origin; }
            set { Set(ref _origin, value); }
        }
        // 마우스를 올리면 뜨는 설명.
        public string Tip
        {
            get { return _tip; }
            set { Set(ref _tip, value); }
        }
        public string RotText
        {
            get { return _rotText; }
            set { Set(ref _rotText, value); }
        }
        public string ResultText
        {
            get { return _resText; }
            set { Set(ref _resText, value); }
        }
        public Brush ResultBg
        {
            get { return _resBg; }
            set { Set(ref _resBg, value); }
        }
        public Brush ResultFg
        {
            get { return _resFg; }
            set { Set(ref _resFg, value); }
        }
        /// <summary>
        /// BoxW, BoxH, CellW and CellH are stored sizes that raise notices when set; nothing here
        /// computes them.
        /// </summary>
        public double BoxW
        {
            get { return _bw; }
            set { Set(ref _bw, value); }
        }
        public double BoxH
        {
            get { return _bh; }
            set { Set(ref _bh, value); }
        }
        public double CellW
        {
            get { return _cw; }
            set { Set(ref _cw, value); }
        }
        public double CellH
        {
            get { return _ch; }
            set { Set(ref _ch, value); }
        }

        private bool _keep;
        private bool _keepMerge;
        private BitmapSource _thumb;
        private string _num;
        private string _origin;
        private string _tip;
        private string _rotText;
        private string _resText;
        private Brush _resBg;
        private Brush _resFg;
        private double _bw, _bh, _cw, _ch;
    }

    // 두 칸을 한 묶음으로 된 칸. EditTile처럼 이것이 그리드에 보일 객체다.
    // A·B는 그 두 칸이고, 순서는 Reverse로만 바꾼다(바꿔 끼우는 대신).
    public sealed class PairTile : Notifier
    {
        public EditTile A { get; set; }
        public EditTile B { get; set; }
        public bool Reverse { get; set; }

        // Reverse를 적용한 실제 순서.
        public EditTile First
        {
            get
            {
                // Reverse only swaps when B exists: with A = page 1, B = page 2 and Reverse set,
                // First is page 2 and Second page 1; with B null, First is A whatever Reverse
                // says.
                return Reverse && B != null ? B : A;
            }
        }
        public EditTile Second
        {
            get
            {
                // Mirrors First, so Second is null exactly when B is null.
                return Reverse && B != null ? A : B;
            }
        }
        public BitmapSource FirstThumb
        {
            get
            {
                // A must be set: First is A whenever B is null or Reverse is off, and reading
                // Thumb through a null A throws NullReferenceException.
                return First.Thumb;
            }
        }
        public BitmapSource SecondThumb
        {
            get
            {
                return Second != null ? Second.Thumb : null;
            }
        }
        /// <summary>
        /// A, B and Reverse raise nothing when changed, and FirstThumb and SecondThumb have no
        /// setters, so this is how bindings to the two pictures get refreshed.
        /// </summary>
        public void ThumbsChanged()
        {
            Changed("FirstThumb");
            Changed("SecondThumb");
        }

        public Orientation Orient
        {
            get
            {
                return _o;
            }
            set
            {
                Set(ref _o, value);
            }
        }
        public double CellW
        {
            get
            {
                return _cw;
            }
            set
            {
                Set(ref _cw, value);
            }
        }
        public double CellH
        {
            get
            {
                return _ch;
            }
            set
            {
                Set(ref _ch, value);
            }
        }
        public double AW
        {
            get
            {
                return _aw;
            }
            set
            {
                Set(ref _aw, value);
            }
        }
        public double AH
        {
            get
            {
                return _ah;
            }
            set
            {
                Set(ref _ah, value);
            }
        }
        public double BW
        {
            get
            {
                return _bw;
            }
            set
            {
                Set(ref _bw, value);
            }
        }
        public double BH
        {
            get
            {
                return _bh;
            }
            set
            {
                Set(ref _bh, value);
            }
        }
        public double SepW
        {
            get
            {
                return _sw;
            }
            set
            {
                Set(ref _sw, value);
            }
        }
        public double SepH
        {
            get
            {
                return _sh;
            }
            set
            {
                Set(ref _sh, value);
            }
        }
        public Brush SepFill
        {
            get
            {
                return _sf;
            }
            set
            {
                Set(ref _sf, value);
            }
        }
        /// <summary>
        /// SecondVis is stored on its own and not derived from B, so it keeps whatever value was
        /// last set even when B is null.
        /// </summary>
        public Visibility SecondVis
        {
            get
            {
                return _sv;
            }
            set
            {
                Set(ref _sv, value);
            }
        }
        public string Num
        {
            get
            {
                return _num;
            }
            set
            {
                Set(ref _num, value);
            }
        }
        public string ResultText
        {
            get
            {
                return _res;
            }
            set
            {
                Set(ref _res, value);
            }
        }
        public string Tip
        {
            get
            {
                return _tip;
            }
            set
            {
                Set(ref _tip, value);
            }
        }
        public Brush ResultBg
        {
            get
            {
                return _rbg;
            }
            set
            {
                Set(ref _rbg, value);
            }
        }
        public Brush ResultFg
        {
            get
            {
                return _rfg;
            }
            set
            {
                Set(ref _rfg, value);
            }
        }

        private Orientation _o;
        private double _cw, _ch, _aw, _ah, _bw, _bh, _sw, _sh;
        private Brush _sf;
        private Visibility _sv;
        private string _num, _res, _tip;
        private Brush _rbg, _rfg;
        /// <summary>
        /// Called with the pair after each Keep assignment on a tile that has a B.
        /// </summary>
        internal Action<PairTile> KeepChanged = null;
        /// <summary>
        /// Only a tile with a B has a Keep value that can change.
        /// </summary>
        public bool CanToggle
        { get { return B != null; } }
        public bool Keep
        {
            get
            {
                // A single tile always reports Keep as true.
                return B == null || A.KeepMerge;
            }
            set
            {
                // Setting Keep on a single tile is ignored and raises no notice.
                if (B == null) return;
                A.KeepMerge = value;
                // Unlike Set, there is no equality check, so assigning the current value still
                // raises the notice and calls KeepChanged.
                Changed();
                if (KeepChanged != null) KeepChanged(this);
            }
        }
    }
}
