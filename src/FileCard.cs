using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// The queue card of one AudioItem: its name, details, status and progress, coloured by state.
    /// The small buttons on the right are painted and hit-tested by the card itself. Slot 0 is
    /// remove (hidden while Busy); on Done items slot 1 opens the output and slot 2 plays or stops
    /// it. A click anywhere else on a Failed card asks for the failure details.
    /// </summary>
    internal sealed class FileCard : Control
    {
        private readonly Font _nameFont = Theme.Semibold(9.5f);
        private readonly Font _detailFont = Theme.Font(8.4f);
        private bool _busy;

        public FileCard(AudioItem item)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Item = item;
        }

        public event EventHandler RemoveRequested;
        public event EventHandler PlayRequested;
        public event EventHandler OpenRequested;
        public event EventHandler DetailsRequested;

        public AudioItem Item { get; private set; }

        public bool Busy
        {
            get { return _busy; }
            set { _busy = value; Invalidate(); }
        }

        private int S(float v) { return Theme.S(this, v); }

        private Rectangle ButtonRect(int slot)
        {
            int size = S(28);
            return new Rectangle(Width - S(14) - size - slot * (size + S(6)), (Height - size) / 2, size, size);
        }

        private bool HasButton(int slot)
        {
            return slot == 0 ? !_busy : Item.State == ItemState.Done;
        }

        /// <summary>
        /// The slot under the point, or -1 when the point is on no visible button.
        /// </summary>
        private int SlotAt(Point p)
        {
            for (int slot = 0; slot < 3; slot++)
                if (HasButton(slot) && ButtonRect(slot).Contains(p)) return slot;
            return -1;
        }

        private Color StateColor()
        {
            switch (Item.State)
            {
                case ItemState.Analyzing:
                case ItemState.Converting:
                    return Theme.Accent;
                case ItemState.Done:
                    return Theme.Success;
                case ItemState.Failed:
                    return Theme.Danger;
                case ItemState.Canceled:
                    return Theme.Warning;
                default:
                    return Theme.TextMuted;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = SlotAt(e.Location) >= 0 || Item.State == ItemState.Failed ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            EventHandler handler;
            switch (SlotAt(e.Location))
            {
                case 0: handler = RemoveRequested; break;
                case 1: handler = OpenRequested; break;
                case 2: handler = PlayRequested; break;
                default: handler = Item.State == ItemState.Failed ? DetailsRequested : null; break;
            }
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, box, S(11), Theme.Surface);
            Theme.StrokeRound(g, box, S(11), Item.State == ItemState.Failed ? Theme.Danger : Theme.Border, 1f);

            Color stateColor = StateColor();
            int left = S(18);
            int right = ButtonRect(HasButton(1) ? 2 : 0).Left - S(14);
            string status = Item.StatusText + (Item.State == ItemState.Failed ? "  ·  click for details" : string.Empty);
            TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            int statusWidth = TextRenderer.MeasureText(g, status, _detailFont, Size.Empty, line).Width;
            Theme.DrawText(g, status, _detailFont, stateColor, new Rectangle(right - statusWidth, S(12), statusWidth, S(20)), line | TextFormatFlags.Right);
            Theme.DrawText(g, Item.FileName, _nameFont, Theme.TextPrimary, new Rectangle(left, S(12), right - statusWidth - S(12) - left, S(20)), line);
            Theme.DrawText(g, Item.SubText, _detailFont, Item.State == ItemState.Failed ? Theme.Danger : Theme.TextSecondary, new Rectangle(left, S(34), right - left, S(18)), line);

            RectangleF track = new RectangleF(left, Height - S(20), right - left, S(4));
            Theme.FillRound(g, track, track.Height / 2f, Theme.Border);
            if (Item.Progress > 0)
                Theme.FillRound(g, new RectangleF(track.X, track.Y, track.Width * Math.Min(100, Item.Progress) / 100f, track.Height), track.Height / 2f, stateColor);

            for (int slot = 0; slot < 3; slot++)
                if (HasButton(slot)) DrawButton(g, slot);
        }

        private void DrawButton(Graphics g, int slot)
        {
            Rectangle r = ButtonRect(slot);
            Theme.FillRound(g, r, S(7), Theme.FieldFill);
            Theme.StrokeRound(g, r, S(7), Theme.Border, 1f);
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, d = S(5);
            using (Pen pen = new Pen(slot == 0 ? Theme.TextSecondary : Theme.Accent, S(1.6f)))
            using (SolidBrush brush = new SolidBrush(Theme.Accent))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                if (slot == 0)
                {
                    // Remove: a cross.
                    g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d);
                    g.DrawLine(pen, cx - d, cy + d, cx + d, cy - d);
                }
                else if (slot == 1)
                {
                    // Open: an arrow pointing up and out.
                    g.DrawLine(pen, cx - d, cy + d, cx + d, cy - d);
                    g.DrawLines(pen, new[] { new PointF(cx - d / 3f, cy - d), new PointF(cx + d, cy - d), new PointF(cx + d, cy + d / 3f) });
                }
                else if (Item.IsPlaying)
                {
                    // Stop: a square.
                    g.FillRectangle(brush, cx - d * 0.8f, cy - d * 0.8f, d * 1.6f, d * 1.6f);
                }
                else
                {
                    // Play: a triangle pointing right.
                    g.FillPolygon(brush, new[] { new PointF(cx - d * 0.7f, cy - d), new PointF(cx + d, cy), new PointF(cx - d * 0.7f, cy + d) });
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _nameFont.Dispose();
                _detailFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
