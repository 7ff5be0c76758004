/*
 * Draws an information note: a rounded, tinted box with a white circular "i" badge on the left and
 * the control's Text word-wrapped beside it. All drawing happens in OnPaint, double-buffered and
 * redrawn on every resize. Sizes pass through S, which hands pixel values to Theme.S with this
 * control. The badge font is created in the constructor and disposed with the control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    internal sealed class InfoNote : Control
    {
        private readonly Font _iconFont;

        public InfoNote()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = Theme.Font(8.25f);
            ForeColor = Color.FromArgb(63, 93, 150);
            Height = 62;
            _iconFont = Theme.Semibold(8.5f);
        }

        private int S(float v) { return Theme.S(this, v); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the 1-pixel border on whole pixels, and the 1.5 reduction
            // keeps its right and bottom edges inside the client area.
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, box, S(9), Theme.AccentSoft);
            Theme.StrokeRound(g, box, S(9), Theme.AccentSoftBorder, 1f);
            Rectangle iconRect = new Rectangle(S(11), S(12), S(17), S(17));
            using (SolidBrush white = new SolidBrush(Color.White))
                g.FillEllipse(white, iconRect);
            Theme.DrawText(g, "i", _iconFont, Theme.Accent, iconRect, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // If S returns its input, the badge's right edge is 11+17=28, so text starts at x=36
            // and is Width-48 wide.
            Rectangle textRect = new Rectangle(iconRect.Right + S(8), S(9), Width - iconRect.Right - S(20), Height - S(16));
            Theme.DrawText(g, Text, Font, ForeColor, textRect, TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            // Only _iconFont is disposed here, because this control created it.
            if (disposing) { _iconFont?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
