using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Rounded panel that hosts child controls. CornerRadius is in design pixels.
    /// </summary>
    internal sealed class CardPanel : Panel
    {
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int CornerRadius { get; set; } = 12;
        public Color FillColor { get; set; } = Theme.Surface;
        public Color BorderColor { get; set; } = Theme.Border;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Outside the corners the panel shows what lies behind it, which for a card nested in
            // another card is that card's fill rather than the inherited BackColor.
            CardPanel outer = Parent as CardPanel;
            g.Clear(outer != null ? outer.FillColor : BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, box, Theme.S(this, CornerRadius), FillColor);
            Theme.StrokeRound(g, box, Theme.S(this, CornerRadius), BorderColor, 1f);
        }
    }
}
