using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// The product mark: a rounded accent square holding five white level bars.
    /// </summary>
    internal sealed class LogoMark : Control
    {
        private static readonly float[] BarHeights = { 0.26f, 0.48f, 0.68f, 0.48f, 0.26f };

        public LogoMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), Width * 0.26f, Theme.Accent);
            // Bars and gaps share one width, so the five bars span the middle nine elevenths and
            // stay centred at any size.
            float bar = Width / 11f;
            for (int i = 0; i < BarHeights.Length; i++)
            {
                float h = Height * BarHeights[i];
                Theme.FillRound(g, new RectangleF(bar * (1 + 2 * i), (Height - h) / 2f, bar, h), bar / 2f, Color.White);
            }
        }
    }
}
