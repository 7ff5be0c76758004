using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Light bordered button for secondary actions; its text turns muted when disabled.
    /// </summary>
    internal sealed class SoftButton : Control
    {
        public SoftButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            ForeColor = Theme.TextPrimary;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The colour behind the button, shown outside its rounded corners.
        /// </summary>
        public Color SurfaceColor { get; set; } = Theme.Surface;

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && Enabled) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(SurfaceColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, box, Theme.S(this, 8), Theme.FieldFill);
            Theme.StrokeRound(g, box, Theme.S(this, 8), Theme.Border, 1f);
            Theme.DrawText(g, Text, Font, Enabled ? ForeColor : Theme.TextMuted, ClientRectangle,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
