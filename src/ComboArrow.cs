using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// A chevron painted over the right end of its Target combo, in place of the system drop-down
    /// button. A click drops the Target down when it is enabled.
    /// </summary>
    internal sealed class ComboArrow : Control
    {
        public ComboArrow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public ComboBox Target { get; set; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Target == null || !Target.Enabled) return;
            Target.Focus();
            Target.DroppedDown = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool enabled = Target != null && Target.Enabled;
            g.Clear(Target != null ? Target.BackColor : Theme.FieldFill);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f, half = Theme.S(this, 4.5f);
            using (Pen pen = new Pen(enabled ? Theme.TextSecondary : Theme.TextMuted, Theme.S(this, 1.6f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawLines(pen, new[] { new PointF(cx - half, cy - half / 2f), new PointF(cx, cy + half / 2f), new PointF(cx + half, cy - half / 2f) });
            }
        }
    }
}
