using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Thin rounded bar: a Border-coloured track filled to Value percent in BarColor.
    /// </summary>
    internal sealed class MiniProgressBar : Control
    {
        private int _value;
        private Color _barColor = Theme.Accent;

        public MiniProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// 0 to 100; the form clamps what it sets.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set { _value = value; Invalidate(); }
        }

        public Color BarColor
        {
            get { return _barColor; }
            set { _barColor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF track = new RectangleF(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, track, track.Height / 2f, Theme.Border);
            if (_value > 0)
                Theme.FillRound(g, new RectangleF(0, 0, track.Width * _value / 100f, track.Height), track.Height / 2f, _barColor);
        }
    }
}
