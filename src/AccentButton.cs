using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// The main action button: accent fill, red while Danger is set (the cancel look), grey when
    /// disabled. An IButtonControl, so a dialog can make it its AcceptButton and CancelButton.
    /// </summary>
    internal sealed class AccentButton : Control, IButtonControl
    {
        private bool _danger;

        public AccentButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            Font = Theme.Semibold(10f);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The colour behind the button, shown outside its rounded corners.
        /// </summary>
        public Color SurfaceColor { get; set; } = Theme.Surface;
        public int CornerRadius { get; set; } = 10;
        public DialogResult DialogResult { get; set; }

        public bool Danger
        {
            get { return _danger; }
            set { _danger = value; Invalidate(); }
        }

        public void NotifyDefault(bool value) { }

        public void PerformClick()
        {
            if (Enabled) OnClick(EventArgs.Empty);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space) PerformClick();
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(SurfaceColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = !Enabled ? Theme.Border : _danger ? Theme.Danger : Theme.Accent;
            Theme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(this, CornerRadius), fill);
            Theme.DrawText(g, Text, Font, Enabled ? Color.White : Theme.TextMuted, ClientRectangle,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
