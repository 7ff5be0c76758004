using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// The drop area. A click, or Enter or Space while it has focus, asks for the file browser;
    /// the drops themselves are handled by the form, which only asks this control to highlight.
    /// </summary>
    internal sealed class DropZone : Control
    {
        private readonly Font _titleFont = Theme.Semibold(11f);
        private readonly Font _hintFont = Theme.Font(8.75f);
        private bool _interactive = true;
        private bool _highlight;

        public DropZone()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleName = "Add audio files";
        }

        public event EventHandler BrowseRequested;

        /// <summary>
        /// Off while converting: clicks and keys are ignored and the prompt is muted.
        /// </summary>
        public void SetInteractionEnabled(bool enabled)
        {
            _interactive = enabled;
            Cursor = enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        public void SetDropHighlight(bool highlight)
        {
            if (_highlight == highlight) return;
            _highlight = highlight;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            RequestBrowse();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                RequestBrowse();
            }
            base.OnKeyDown(e);
        }

        private void RequestBrowse()
        {
            if (_interactive && BrowseRequested != null) BrowseRequested(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(1f, 1f, Width - 3f, Height - 3f);
            Theme.FillRound(g, box, Theme.S(this, 14), _highlight ? Theme.AccentSoft : Theme.Surface);
            Theme.StrokeRound(g, box, Theme.S(this, 14), _highlight ? Theme.Accent : Theme.AccentSoftBorder, _highlight ? 2f : 1.5f);
            // The two lines sit just above and below the middle, so the prompt stays centred both
            // in the tall empty-queue area and in the short strip above the list.
            int lineHeight = Theme.S(this, 24);
            Rectangle title = new Rectangle(0, Height / 2 - lineHeight, Width, lineHeight);
            Rectangle hint = new Rectangle(0, Height / 2, Width, lineHeight);
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            Theme.DrawText(g, "Drop audio files or folders here", _titleFont, _interactive ? Theme.TextPrimary : Theme.TextMuted, title, flags);
            Theme.DrawText(g, "or click to browse  ·  Ctrl+O", _hintFont, _interactive ? Theme.Accent : Theme.TextMuted, hint, flags);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _titleFont.Dispose();
                _hintFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
