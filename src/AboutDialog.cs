/*
 * Builds a fixed-size modal "About" dialog entirely in code, with no designer layout. Every
 * position and size is a design-pixel value passed through U, so the whole layout grows with
 * Theme.UiScale. The form is split into a header, a body and a footer panel, and each child
 * control is placed by absolute coordinates relative to its panel. The footer holds link labels
 * that hand their target to the Windows shell, plus one button that closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AudioConverter
{
    internal sealed class AboutDialog : Form
    {
        private readonly float _scale;

        /// <summary>
        /// Converts a design-pixel value to real pixels by multiplying by the scale and rounding to
        /// the nearest integer; with a scale of 1.5, U(112) gives 168 and U(56) gives 84.
        /// </summary>
        private int U(float designPixels) { return (int)Math.Round(designPixels * _scale); }

        public AboutDialog()
        {
            // A zero or negative scale falls back to 1, so U never produces zero or negative
            // sizes.
            _scale = Theme.UiScale <= 0f ? 1f : Theme.UiScale;
            this.Text = "About AFC NXT - Audio Files Converter";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.BackColor = Theme.Background;
            this.ClientSize = new Size(U(680), U(660));
            this.Font = Theme.Font(9);
            // Scaling is already applied by hand through U, so framework auto-scaling is switched
            // off to keep it from being applied a second time.
            this.AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            // If the icon cannot be extracted, the error is ignored and the form keeps its default
            // icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var header = new Panel { BackColor = Theme.HeaderBackground };
            var body = new Panel { BackColor = Theme.Background };
            var footer = new Panel { BackColor = Theme.HeaderBackground };
            // The header takes the top 112 units and the footer the bottom 64, and the body fills
            // the gap between them. At scale 1 the body is 660 - 176 = 484 pixels tall.
            header.SetBounds(0, 0, ClientSize.Width, U(112));
            footer.SetBounds(0, ClientSize.Height - U(64), ClientSize.Width, U(64));
            body.SetBounds(0, U(112), ClientSize.Width, ClientSize.Height - U(176));

            // Draws a one-pixel border line along the bottom edge of the header; the footer
            // handler below draws the same line along its top edge.
            header.Paint += (s, e) => { using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
            footer.Paint += (s, e) => { using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };

            var logo = new LogoMark { BackColor = Theme.HeaderBackground };
            logo.SetBounds(U(28), U(24), U(56), U(56));
            var name = TextLabel("AFC NXT - Audio Files Converter", Theme.Semibold(14.5f), Theme.TextPrimary);
            name.SetBounds(U(100), U(20), U(540), U(30));
            var meta = TextLabel("Version 1.1.0  ·  Windows 10 / 11  ·  64-bit", Theme.Font(8.9f), Theme.TextSecondary);
            meta.SetBounds(U(101), U(51), U(540), U(20));
            var promise = TextLabel("Portable audio conversion, playback and batch processing", Theme.Font(9.1f), Theme.Accent);
            promise.SetBounds(U(101), U(73), U(540), U(20));
            header.Controls.Add(logo); header.Controls.Add(name); header.Controls.Add(meta); header.Controls.Add(promise);

            // Body children use coordinates relative to the body panel. BackColor is reassigned
            // here because TextLabel creates labels with a white background.
            var dev = Section("DEVELOPED & PUBLISHED BY"); dev.SetBounds(U(28), U(14), U(624), U(16)); dev.BackColor = Theme.Background;
            var company = TextLabel("WELRIVIA ICT Support – Computer and network services", Theme.Semibold(11.5f), Theme.TextPrimary);
            company.SetBounds(U(28), U(32), U(624), U(22)); company.BackColor = Theme.Background;
            var established = TextLabel("WELRIVIA I.C.T. – Advanced Solutions  ·  Founded 2023  ·  Athens & Corfu, Greece", Theme.Font(8.8f), Theme.TextSecondary);
            established.SetBounds(U(28), U(56), U(624), U(18)); established.BackColor = Theme.Background;
            body.Controls.Add(dev); body.Controls.Add(company); body.Controls.Add(established);

            // Two 302-wide cards sit side by side with a 20-unit gap, starting at 28 and 350.
            var left = new CardPanel { CornerRadius = 11, BackColor = Theme.Background, FillColor = Theme.Surface, BorderColor = Theme.Border };
            left.SetBounds(U(28), U(84), U(302), U(228));
            // The card must be sized before this call, because AddLeftDetails derives its label
            // widths from card.Width.
            AddLeftDetails(left); body.Controls.Add(left);
            var right = new CardPanel { CornerRadius = 11, BackColor = Theme.Background, FillColor = Theme.Surface, BorderColor = Theme.Border };
            right.SetBounds(U(350), U(84), U(302), U(228));
            AddRightDetails(right); body.Controls.Add(right);

            var productHead = Section("PRODUCT & RUNTIME"); productHead.SetBounds(U(28), U(326), U(624), U(16)); productHead.BackColor = Theme.Background;
            var productMeta = TextLabel("AFC NXT - Audio Files Converter  ·  Version 1.1.0 (64-bit)", Theme.Font(8.9f), Theme.TextPrimary);
            productMeta.SetBounds(U(28), U(344), U(624), U(18)); productMeta.BackColor = Theme.Background;
            // The format count is read from OutputFormats.All once, when the dialog is built.
            var formats = TextLabel(OutputFormats.All.Count + " output audio formats  ·  Bundled FFmpeg 9.1 media engine · GPLv3  ·  No installer, no telemetry", Theme.Font(8.5f), Theme.TextSecondary);
            formats.SetBounds(U(28), U(364), U(624), U(18)); formats.BackColor = Theme.Background;
            var license = TextLabel("© 2026 WELRIVIA ICT Support. All rights reserved.", Theme.Font(8.4f), Theme.TextMuted);
            license.SetBounds(U(28), U(388), U(624), U(18)); license.BackColor = Theme.Background;
            var pride = TextLabel("AFC NXT is designed and supported in Athens and Corfu, Greece.", Theme.Font(8.4f), Theme.TextSecondary);
            pride.SetBounds(U(28), U(420), U(624), U(18)); pride.BackColor = Theme.Background;
            body.Controls.Add(productHead); body.Controls.Add(productMeta); body.Controls.Add(formats); body.Controls.Add(license); body.Controls.Add(pride);

            var website = Link("Website: https://vendor.example", "https://vendor.example");
            website.SetBounds(U(28), U(18), U(245), U(28));
            var email = Link("Email: info@vendor.example", "mailto:info@vendor.example");
            email.SetBounds(U(286), U(18), U(245), U(28));
            var close = new AccentButton { Text = "Close", SurfaceColor = Theme.Surface, CornerRadius = 9 };
            close.SetBounds(U(560), U(14), U(92), U(36));
            // The button's click handler only calls Close. Dismissing the dialog is all this
            // button does.
            close.Click += (s, e) => Close();
            footer.Controls.Add(website); footer.Controls.Add(email); footer.Controls.Add(close);

            Controls.Add(body); Controls.Add(header); Controls.Add(footer);
            // Because the same button is both CancelButton and AcceptButton, pressing either
            // Escape or Enter closes the dialog.
            this.CancelButton = close; this.AcceptButton = close;
        }

        /// <summary>
        /// Stacks heading and body label pairs from top to bottom, using a running y offset. Each
        /// label's width of card.Width - U(32) leaves a 16-unit margin on each side.
        /// </summary>
        private void AddLeftDetails(CardPanel card)
        {
            // After a heading, y advances by 19 units (its height of 14 plus a 5-unit gap). After
            // a three-line body it advances by 62 units (its height of 54 plus an 8-unit gap).
            int left = U(16); int y = U(12);
            var hq = Section("HEAD OFFICE"); hq.SetBounds(left, y, card.Width - U(32), U(14)); card.Controls.Add(hq); y += U(19);
            var addr = Body("Example Street 1\n000 00 Athens\nGreece"); addr.SetBounds(left, y, card.Width - U(32), U(54)); card.Controls.Add(addr); y += U(62);
            var corfu = Section("CORFU BRANCH"); corfu.SetBounds(left, y, card.Width - U(32), U(14)); card.Controls.Add(corfu); y += U(19);
            var cAddr = Body("Example Road 2\n000 00 Corfu\nGreece"); cAddr.SetBounds(left, y, card.Width - U(32), U(54)); card.Controls.Add(cAddr);
        }

        /// <summary>
        /// Uses the same stacking as AddLeftDetails, but with five-line bodies that are 82 units
        /// tall. The last body ends at 12 + 19 + 91 + 19 + 82 = 223, which fits inside the card's
        /// height of 228.
        /// </summary>
        private void AddRightDetails(CardPanel card)
        {
            int left = U(16); int y = U(12);
            var contact = Section("CONTACT"); contact.SetBounds(left, y, card.Width - U(32), U(14)); card.Controls.Add(contact); y += U(19);
            var contactBody = Body("+30 000 000 0000  (Athens)\n+30 00000 00000  (Corfu)\n+30 000 000 0000  (Mobile)\ninfo@vendor.example\nhttps://vendor.example"); contactBody.SetBounds(left, y, card.Width - U(32), U(82)); card.Controls.Add(contactBody); y += U(91);
            var legal = Section("LEGAL & TAX"); legal.SetBounds(left, y, card.Width - U(32), U(14)); card.Controls.Add(legal); y += U(19);
            var legalBody = Body("Manager: Jane Example\nVAT No.: 000000000\nTax Office: KEFODE Attikis\nGEMI No.: 00000000000\nFounded: 2023"); legalBody.SetBounds(left, y, card.Width - U(32), U(82)); card.Controls.Add(legalBody);
        }

        /// <summary>
        /// Creates a fixed-size label with left-aligned text. UseMnemonic is off, so an ampersand
        /// is shown literally, as in "DEVELOPED &amp; PUBLISHED BY", rather than underlining the
        /// next letter. Text that overflows is cut off with an ellipsis.
        /// </summary>
        private static Label TextLabel(string text, Font font, Color color)
        {
            return new Label { Text = text, AutoSize = false, BackColor = Color.White, ForeColor = color, Font = font, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true };
        }
        private static Label Section(string text) { return TextLabel(text, Theme.Semibold(7.9f), Theme.TextMuted); }
        /// <summary>
        /// Body text is top-aligned so that multi-line content starts at the top of its box.
        /// </summary>
        private static Label Body(string text) { var l = TextLabel(text, Theme.Font(8.5f), Theme.TextSecondary); l.TextAlign = ContentAlignment.TopLeft; l.UseMnemonic = false; return l; }
        /// <summary>
        /// The whole text acts as the link. Clicking it opens target, not the text that is
        /// displayed.
        /// </summary>
        private static LinkLabel Link(string text, string target)
        {
            var l = new LinkLabel { Text = text, AutoSize = false, BackColor = Color.White, Font = Theme.Font(8.4f), LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDark, VisitedLinkColor = Theme.Accent, LinkBehavior = LinkBehavior.HoverUnderline, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            l.LinkClicked += (s, e) => OpenLink(target); return l;
        }
        /// <summary>
        /// Because the target is shell-executed, a web address opens in the default browser and a
        /// mailto target opens in the default mail client. Any failure to start is ignored.
        /// </summary>
        private static void OpenLink(string target)
        {
            try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); } catch { }
        }
    }
}
