/*
 * Builds the converter's single window and drives all of its user work. Files enter a queue from
 * the browse dialog, drag and drop or the command line; each becomes an AudioItem shown by a
 * FileCard. A run sends a ConversionRequest to ConversionEngine, which reports back through an
 * IProgress callback that updates items, cards and the footer until a ConversionSummary arrives.
 * While _isConverting is set, queue and settings edits are blocked and the convert button acts as
 * a cancel button. Converted files can be previewed: ffmpeg decodes the output to a temporary WAV
 * that a SoundPlayer plays, and a token counter discards stale playback attempts. Layout is set by
 * hand from 96-DPI design pixels scaled through U.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AudioConverter
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used as the window text, the header title and the caption of every message box the form
        /// shows.
        /// </summary>
        private const string Title = "AFC NXT - Audio Files Converter";

        /// <summary>
        /// Used only when a folder is added: AddFiles keeps the top-level files of that folder
        /// whose extension is in this set, ignoring case. Files added one by one are not checked
        /// against it. The open-file dialog filter in BrowseFiles is a separate literal list, so
        /// adding an extension here does not add it to the dialog.
        /// </summary>
        private static readonly HashSet<string> KnownMediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wma",
            ".aiff", ".aif", ".aifc", ".alac", ".ape", ".wv", ".tta", ".dsf", ".dff",
            ".mp2", ".mp1", ".mpc", ".ofr", ".ac3", ".eac3", ".dts", ".thd", ".mlp",
            ".amr", ".awb", ".au", ".caf", ".mka", ".spx", ".ra", ".rm", ".3gp", ".mp4",
            ".m4b", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".flv", ".mpeg", ".mpg", ".ts",
            ".g722", ".g723_1", ".gsm", ".aptx", ".sbc", ".adx", ".dfpwm", ".voc", ".mmf",
            ".alp", ".apm", ".kvag", ".w64", ".rf64", ".latm"
        };

        // ---------- state ----------
        private readonly List<AudioItem> _items = new List<AudioItem>();
        /// <summary>
        /// Kept parallel to _items, with one card per item. AddFiles, RemoveItem and ClearQueue
        /// change both lists together, and lookups find a card by reference to its Item.
        /// </summary>
        private readonly List<FileCard> _cards = new List<FileCard>();
        /// <summary>
        /// Runs the actual conversion. The form only builds the request, awaits ConvertAsync and
        /// reacts to its progress reports and summary.
        /// </summary>
        private readonly ConversionEngine _engine = new ConversionEngine();

        /// <summary>
        /// Initialized here rather than by the combo handler, because the constructor selects index
        /// 0 while _initializing is still true. The handler returns early at that point, yet
        /// PopulateQualities needs _format.
        /// </summary>
        private OutputFormat _format = OutputFormats.All[0];
        /// <summary>
        /// Set by PopulateQualities and by the quality combo. If it is still null when a run
        /// starts, ConvertButton_Click falls back to the format's DefaultPreset.
        /// </summary>
        private QualityPreset _quality;
        /// <summary>
        /// Null or blank means each converted file is saved next to its source. The value is passed
        /// unchanged as the request's OutputFolder.
        /// </summary>
        private string _customOutputFolder;
        /// <summary>
        /// Filled after a run by FinishConversion. It is the first folder tried by OpenOutputFolder
        /// and decides whether the footer link is enabled.
        /// </summary>
        private string _lastOutputFolder;
        /// <summary>
        /// Only ever incremented, even after removals or Clear all. Each AudioItem.Index is
        /// therefore distinct, which ApplyUpdate relies on to match a progress report to its item.
        /// </summary>
        private int _nextIndex;

        /// <summary>
        /// True for the whole constructor. LayoutAll, LayoutWorkspace and the format and quality
        /// handlers return early until the combos are filled and this is cleared.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Raised by PopulateQualities while it refills the quality list, so the
        /// SelectedIndexChanged events this causes do not reach QualityCombo_SelectedIndexChanged.
        /// </summary>
        private bool _updatingQualities;
        /// <summary>
        /// Set by SetBusyUi and cleared again in ConvertButton_Click's finally block. Every method
        /// that edits the queue, folder or settings checks it first.
        /// </summary>
        private bool _isConverting;
        /// <summary>
        /// Decides whether LayoutFooter shows the overall bar and percent label. Callers set it and
        /// then call LayoutFooter.
        /// </summary>
        private bool _showOverall;
        /// <summary>
        /// Set in MainForm_FormClosing and checked after each await and in ApplyUpdate. This stops
        /// late results from updating controls of a window that is closing.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// Exists only during a run. CancelConversion and FormClosing cancel it, and the finally
        /// block in ConvertButton_Click disposes and clears it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the engine task while it runs so MainForm_FormClosing can wait briefly for it
        /// after canceling.
        /// </summary>
        private Task<ConversionSummary> _activeTask;
        private readonly ToolTip _toolTip = new ToolTip();

        // ---------- controls ----------
        private readonly Panel _header = new Panel(), _main = new Panel(), _footer = new Panel();
        private readonly LogoMark _logo = new LogoMark();
        private readonly Label _titleLabel, _subtitleLabel;
        private readonly Pill _portablePill = new Pill();
        private readonly SoftButton _aboutButton = new SoftButton();

        private readonly DropZone _dropZone = new DropZone();
        private readonly Label _queueLabel, _queueCount;
        private readonly LinkLabel _clearLink;
        private readonly FlowLayoutPanel _queue = new FlowLayoutPanel();

        private readonly CardPanel _settings = new CardPanel();
        private readonly Label _sectionConversion, _formatLabel, _formatDescription, _qualityLabel;
        private readonly ComboBox _formatCombo = new ComboBox();
        private readonly ComboArrow _formatArrow = new ComboArrow();
        private readonly ComboBox _qualityCombo = new ComboBox();
        private readonly ComboArrow _qualityArrow = new ComboArrow();
        private readonly Panel _divider = new Panel();
        private readonly Label _sectionSave, _summaryLabel;
        private readonly CardPanel _pathBox = new CardPanel();
        private readonly Label _outputPathLabel;
        private readonly SoftButton _browseFolder = new SoftButton();
        private readonly LinkLabel _resetFolder;
        private readonly InfoNote _infoNote = new InfoNote();
        private readonly AccentButton _convertButton = new AccentButton();

        private readonly StatusDot _statusDot = new StatusDot();
        private readonly Label _statusLabel, _progressLabel;
        private readonly MiniProgressBar _overallBar = new MiniProgressBar();
        private readonly LinkLabel _openFolderLink;
        /// <summary>
        /// Stands in for an end-of-playback signal. TogglePlayback starts it with the item's
        /// duration plus 350 ms, and its Tick runs CleanupPlayback, which also stops the timer.
        /// </summary>
        private readonly System.Windows.Forms.Timer _playbackTimer = new System.Windows.Forms.Timer();
        // ---------- audio playback ----------
        private SoundPlayer _soundPlayer;
        /// <summary>
        /// These fields, together with _soundPlayer, describe the one playback that can be active.
        /// CleanupPlayback detaches each of them and releases it.
        /// </summary>
        private AudioItem _playingItem;
        private CancellationTokenSource _playbackCts;
        private Process _playbackProcess;
        private string _playbackTempFile;
        /// <summary>
        /// Incremented when a playback starts and again on every cleanup. An async playback attempt
        /// compares its captured value with this field after each await and gives up when they
        /// differ. For example, a stop pressed during decoding moves the counter from 3 to 4, so
        /// the attempt holding 3 returns.
        /// </summary>
        private int _playbackToken;

        /// <summary>
        /// Screen DPI divided by 96. Example: at 144 DPI it is 1.5.
        /// </summary>
        private readonly float _scale;
        /// <summary>
        /// Converts a 96-DPI design size into device pixels, rounded to the nearest integer.
        /// Example: at a scale of 1.5, U(28) = 42 and U(9) = 13.5, which rounds to 14.
        /// </summary>
        private int U(float designPixels) => (int)Math.Round(designPixels * _scale);

        // ---------- construction ----------
        public MainForm(string[] initialFiles = null)
        {
            // A Graphics for the null window handle measures the desktop, so the scale follows the
            // primary screen's DPI when the form is created.
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                _scale = screen.DpiX / 96f;
            // Guards against a zero or negative DPI reading, which would otherwise collapse every
            // U result to zero.
            if (_scale <= 0f) _scale = 1f;
            // Published through Theme.UiScale so code outside this form can read the same factor.
            Theme.UiScale = _scale;
            _toolTip.AutoPopDelay = 15000;
            _toolTip.InitialDelay = 450;
            _toolTip.ReshowDelay = 120;
            _toolTip.ShowAlways = true;
            // The timer tick is treated as the natural end of playback.
            _playbackTimer.Tick += delegate { CleanupPlayback("Playback finished.", Theme.TextMuted); };
            // Deletes preview WAV files over a day old left in the shared temp folder by earlier
            // sessions.
            CleanupOldPlaybackFiles();
            Text = Title;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(U(1040), U(680));
            MinimumSize = SizeFromClientSize(new Size(U(960), U(680)));
            BackColor = Theme.Background;
            Font = Theme.Font(9.0f);
            // Scaling is already done by U. Automatic WinForms scaling would apply the DPI factor
            // a second time.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            KeyPreview = true;
            // The form accepts drops itself. WireDropTree later extends this to every child
            // control.
            AllowDrop = true;

            // If the icon cannot be extracted from the executable, the window keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _header.BackColor = Theme.HeaderBackground;
            _main.BackColor = Theme.Background;
            _footer.BackColor = Theme.HeaderBackground;
            // Draws a one-pixel border along the bottom edge of the header.
            _header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border, 1f)) e.Graphics.DrawLine(p, 0, _header.Height - 1, _header.Width, _header.Height - 1);
            };
            // Draws a one-pixel border along the top edge of the footer.
            _footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border, 1f)) e.Graphics.DrawLine(p, 0, 0, _footer.Width, 0);
            };

            // -- header contents
            _titleLabel = MakeLabel(Title, Theme.Semibold(15.5f), Theme.TextPrimary);
            // MakeLabel defaults to a white background for the settings card, so the queue labels
            // below have their background set to Theme.Background again.
            _subtitleLabel = MakeLabel("Fast, offline audio conversion for Windows 10 & 11", Theme.Font(9.25f), Theme.TextSecondary);
            _portablePill.Text = "PORTABLE  ·  NO INSTALL";
            _portablePill.Font = Theme.Semibold(8.0f);
            _portablePill.ForeColor = Theme.Accent;
            _aboutButton.Text = "About";
            _aboutButton.Font = Theme.Font(8.75f);
            _aboutButton.SurfaceColor = Theme.HeaderBackground;
            _aboutButton.Click += delegate { ShowAbout(); };

            _header.Controls.Add(_logo);
            _header.Controls.Add(_titleLabel);
            _header.Controls.Add(_subtitleLabel);
            _header.Controls.Add(_portablePill);
            _header.Controls.Add(_aboutButton);

            // -- queue
            _queueLabel = MakeLabel("QUEUE", Theme.Semibold(8.0f), Theme.TextMuted);
            _queueLabel.BackColor = Theme.Background;
            _queueCount = MakeLabel(string.Empty, Theme.Font(8.25f), Theme.TextMuted);
            _queueCount.BackColor = Theme.Background;
            _clearLink = MakeLink("Clear all", 8.5f, Theme.TextSecondary);
            _clearLink.BackColor = Theme.Background;
            _clearLink.LinkClicked += delegate { ClearQueue(); };
            // A top-down flow without wrapping stacks the cards in one scrollable column.
            _queue.AutoScroll = true;
            _queue.FlowDirection = FlowDirection.TopDown;
            _queue.WrapContents = false;
            _queue.BackColor = Theme.Background;
            _queue.Padding = new Padding(0);
            _queue.Margin = new Padding(0);
            // Keeps card widths matched to the queue whenever its size changes, including when the
            // scrollbar appears.
            _queue.SizeChanged += delegate { UpdateQueueCardWidths(); };

            // The drop zone's browse request opens the same dialog as Ctrl+O.
            _dropZone.BrowseRequested += delegate { BrowseFiles(); };
            _main.Controls.Add(_dropZone);
            _main.Controls.Add(_queueLabel);
            _main.Controls.Add(_queueCount);
            _main.Controls.Add(_clearLink);
            _main.Controls.Add(_queue);

            // -- settings panel
            _settings.FillColor = Theme.Surface;
            // The settings card is a rounded panel. Every control inside it is positioned by
            // LayoutSettings.
            _settings.BorderColor = Theme.Border;
            _settings.CornerRadius = 14;

            _sectionConversion = MakeSection("CONVERSION");
            _formatLabel = MakeFieldLabel("Output format");
            _formatDescription = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextSecondary);
            _formatDescription.AutoEllipsis = true;
            _qualityLabel = MakeFieldLabel("Quality");
            _divider.BackColor = Theme.Border;
            _sectionSave = MakeSection("SAVE TO");
            _summaryLabel = MakeLabel(string.Empty, Theme.Font(8.4f), Theme.TextMuted);
            _summaryLabel.TextAlign = ContentAlignment.MiddleLeft;
            _summaryLabel.AutoEllipsis = true;

            // ConfigureCombo sets unscaled heights of 27 and 300. The next lines overwrite them
            // with scaled values, so they must run after it.
            ConfigureCombo(_formatCombo, "Output format");
            ConfigureCombo(_qualityCombo, "Quality");
            _formatCombo.ItemHeight = U(27);
            _qualityCombo.ItemHeight = U(27);
            _formatCombo.DropDownHeight = U(420);
            _qualityCombo.DropDownHeight = U(300);
            // The items are the OutputFormat objects themselves. Their ToString returns
            // DisplayName, which Combo_DrawItem paints.
            _formatCombo.Items.AddRange(OutputFormats.All.Cast<object>().ToArray());
            _formatLabel.Text = "Output format  ·  " + OutputFormats.All.Count + " options";
            _formatCombo.SelectedIndexChanged += FormatCombo_SelectedIndexChanged;
            _qualityCombo.SelectedIndexChanged += QualityCombo_SelectedIndexChanged;

            // Uses the same fill as _outputPathLabel's BackColor, so the label blends into the box
            // drawn around it.
            _pathBox.FillColor = Color.FromArgb(249, 251, 254);
            _pathBox.BorderColor = Theme.Border;
            _pathBox.CornerRadius = 9;
            _pathBox.Cursor = Cursors.Hand;
            // Clicking the box, its label or the Browse button all open the same folder dialog.
            _pathBox.Click += delegate { BrowseOutputFolder(); };
            _outputPathLabel = new Label
            {
                AutoSize = false, AutoEllipsis = true, BackColor = Color.FromArgb(249, 251, 254),
                ForeColor = Theme.TextSecondary, Font = Theme.Font(8.7f),
                TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Cursor = Cursors.Hand
            };
            _outputPathLabel.Click += delegate { BrowseOutputFolder(); };
            _pathBox.Controls.Add(_outputPathLabel);

            _browseFolder.Text = "Browse folder…";
            _browseFolder.SurfaceColor = Theme.Surface;
            _browseFolder.Click += delegate { BrowseOutputFolder(); };
            _resetFolder = MakeLink("Use source folder", 8.5f, Theme.Accent);
            _resetFolder.TextAlign = ContentAlignment.MiddleRight;
            _resetFolder.LinkClicked += delegate { ResetOutputFolder(); };

            _infoNote.Text = "Originals are never overwritten. Converted files are saved with a unique name.";

            // Starts disabled. UpdateSummary enables it and sets its "Convert to" text once the
            // queue has items.
            _convertButton.Text = "Add files to convert";
            _convertButton.Enabled = false;
            _convertButton.SurfaceColor = Theme.Surface;
            _convertButton.CornerRadius = 11;
            _convertButton.Click += ConvertButton_Click;

            _settings.Controls.Add(_sectionConversion);
            _settings.Controls.Add(_formatLabel);
            _settings.Controls.Add(_formatCombo);
            _settings.Controls.Add(_formatDescription);
            _settings.Controls.Add(_qualityLabel);
            _settings.Controls.Add(_qualityCombo);
            _settings.Controls.Add(_divider);
            _settings.Controls.Add(_sectionSave);
            _settings.Controls.Add(_pathBox);
            _settings.Controls.Add(_browseFolder);
            _settings.Controls.Add(_resetFolder);
            _settings.Controls.Add(_infoNote);
            _settings.Controls.Add(_summaryLabel);
            _settings.Controls.Add(_convertButton);
            // Each arrow overlays the right end of its combo; LayoutSettings places it there.
            _formatArrow.Target = _formatCombo;
            _qualityArrow.Target = _qualityCombo;
            _settings.Controls.Add(_formatArrow);
            _settings.Controls.Add(_qualityArrow);
            // Brought to the front after all controls are added, so the arrows paint above the
            // combos.
            _formatArrow.BringToFront();
            _qualityArrow.BringToFront();

            _main.Controls.Add(_settings);

            // -- footer
            _statusLabel = MakeLabel("Ready. Drop audio files to get started.", Theme.Font(9.0f), Theme.TextPrimary);
            _statusLabel.AutoEllipsis = true;
            _progressLabel = MakeLabel(string.Empty, Theme.Semibold(8.5f), Theme.TextSecondary);
            _progressLabel.TextAlign = ContentAlignment.MiddleRight;
            _openFolderLink = MakeLink("Open output folder", 9.0f, Theme.Accent);
            _openFolderLink.TextAlign = ContentAlignment.MiddleRight;
            // The open-folder link starts disabled because no run has produced an output folder
            // yet.
            SetOpenFolderEnabled(false);
            _openFolderLink.LinkClicked += delegate { OpenOutputFolder(); };

            _footer.Controls.Add(_statusDot);
            _footer.Controls.Add(_statusLabel);
            _footer.Controls.Add(_overallBar);
            _footer.Controls.Add(_progressLabel);
            _footer.Controls.Add(_openFolderLink);

            // Nothing is docked, so this order affects only z-order. Every position comes from
            // SetBounds in LayoutAll.
            Controls.Add(_main);
            Controls.Add(_header);
            Controls.Add(_footer);

            // -- populate
            _formatCombo.SelectedIndex = 0;
            PopulateQualities();
            // Cleared before the first LayoutAll, otherwise the layout methods would return
            // without placing anything.
            _initializing = false;
            _showOverall = false;
            _overallBar.Visible = false;
            _progressLabel.Visible = false;
            UpdateOutputFolderLabel();
            UpdateSummary();

            // Runs after every child exists so each one gets drop handlers. Cards created later
            // are wired individually by AddFiles.
            WireDropTree(this);
            Resize += delegate { LayoutAll(); };
            FormClosing += MainForm_FormClosing;
            LayoutAll();

            // Command-line paths go through the same AddFiles path as dropped files, including
            // folder expansion and duplicate checks.
            if (initialFiles != null && initialFiles.Length > 0)
                AddFiles(initialFiles);
        }

        // ---------- factory helpers ----------
        private static Label MakeLabel(string text, Font font, Color color)
        {
            // AutoSize is off because the layout methods set every bound. UseMnemonic is off so an
            // '&' in a file name or path is shown as written.
            return new Label
            {
                Text = text,
                AutoSize = false,
                BackColor = Color.White,
                ForeColor = color,
                Font = font,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };
        }

        private static Label MakeSection(string text)
        {
            return MakeLabel(text, Theme.Semibold(8.0f), Theme.TextMuted);
        }

        private static Label MakeFieldLabel(string text)
        {
            return MakeLabel(text, Theme.Font(9.0f), Theme.TextPrimary);
        }

        /// <summary>
        /// All three link colors are the same so a link never changes color after a click. A
        /// disabled link uses the muted text color.
        /// </summary>
        private static LinkLabel MakeLink(string text, float size, Color color)
        {
            return new LinkLabel
            {
                Text = text,
                AutoSize = false,
                BackColor = Color.White,
                LinkColor = color,
                ActiveLinkColor = color,
                VisitedLinkColor = color,
                DisabledLinkColor = Theme.TextMuted,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Font = Theme.Font(size),
                TextAlign = ContentAlignment.MiddleLeft,
                TabStop = true
            };
        }

        private static void ConfigureCombo(ComboBox combo, string accessibleName)
        {
            // DropDownList prevents typing, so SelectedItem is always one of the listed objects or
            // null.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Theme.FieldFill;
            combo.ForeColor = Theme.TextPrimary;
            combo.Font = Theme.Font(9.5f);
            // With IntegralHeight off, DropDownHeight is used exactly instead of being trimmed to
            // whole rows.
            combo.IntegralHeight = false;
            combo.DropDownHeight = 300;
            // Owner drawing sends every item, including the closed combo's text, through
            // Combo_DrawItem.
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 27;
            combo.AccessibleName = accessibleName;
            combo.DrawItem += Combo_DrawItem;
        }

        /// <summary>
        /// Paints one row: accent-soft background when selected, muted text when the combo is
        /// disabled, and a single line cut with an ellipsis.
        /// </summary>
        private static void Combo_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when there is nothing to draw, for example an empty list, so the
            // call returns without painting.
            if (e.Index < 0) return;
            ComboBox combo = (ComboBox)sender;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color background = selected ? Theme.AccentSoft : Color.White;
            Color foreground = !combo.Enabled ? Theme.TextMuted : selected ? Theme.AccentDark : Theme.TextPrimary;
            using (SolidBrush fill = new SolidBrush(background))
                e.Graphics.FillRectangle(fill, e.Bounds);
            string text = combo.Items[e.Index]?.ToString() ?? string.Empty;
            // The 9-pixel inset on each side is fixed, not passed through U, because this handler
            // is static.
            Rectangle textRect = new Rectangle(e.Bounds.X + 9, e.Bounds.Y, e.Bounds.Width - 18, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, combo.Font, textRect, foreground,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }

        // ---------- layout ----------
        private void LayoutAll()
        {
            // LayoutAll can be called by Resize before the constructor finishes, and the controls
            // are not fully configured then.
            if (_initializing) return;
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // A minimized window reports a zero-sized client area. Laying out at that size would
            // produce negative bounds.
            if (w < 100 || h < 100) return;

            // The header and footer have fixed heights and the main panel takes the rest. Example
            // at scale 1 and 680 pixels high: 680 − 84 − 58 = 538.
            int headerH = U(84);
            int footerH = U(58);
            _header.SetBounds(0, 0, w, headerH);
            _footer.SetBounds(0, h - footerH, w, footerH);
            _main.SetBounds(0, headerH, w, h - headerH - footerH);

            _logo.SetBounds(U(28), U(19), U(46), U(46));
            _titleLabel.SetBounds(U(88), U(17), U(500), U(30));
            _subtitleLabel.SetBounds(U(89), U(48), U(600), U(22));
            // The pill is anchored 28 from the right edge. The About button sits 10 to its left,
            // so both follow the window width.
            _portablePill.SetBounds(w - U(28) - U(188), U(28), U(188), U(27));
            _aboutButton.SetBounds(w - U(28) - U(188) - U(10) - U(62), U(28), U(62), U(27));

            LayoutFooter();

            LayoutWorkspace();
        }

        /// <summary>
        /// Places footer items from right to left: the link, then the percent label 14 to its left,
        /// then the bar 12 further left. The status label takes what remains, but never less than
        /// U(120).
        /// </summary>
        private void LayoutFooter()
        {
            int w = _footer.ClientSize.Width;
            _statusDot.SetBounds(U(28), U(25), U(9), U(9));
            // Example at scale 1 with a 1040-wide footer: the link starts at 1040 − 28 − 160 =
            // 852, so the percent label spans 796–838 and the bar spans 652–784.
            _openFolderLink.SetBounds(w - U(28) - U(160), U(17), U(160), U(24));
            int barWidth = U(132);
            int rightEdge = _openFolderLink.Left - U(14);
            _progressLabel.SetBounds(rightEdge - U(42), U(16), U(42), U(24));
            _overallBar.SetBounds(rightEdge - U(42) - U(12) - barWidth, U(27), barWidth, U(6));
            _statusLabel.SetBounds(U(46), U(16), Math.Max(U(120), _overallBar.Left - U(62)), U(26));
            // Visibility comes only from _showOverall, so setting that flag has no visible effect
            // until LayoutFooter runs.
            _overallBar.Visible = _showOverall;
            _progressLabel.Visible = _showOverall;
        }

        /// <summary>
        /// Splits the main panel into the queue column on the left and the settings card on the
        /// right.
        /// </summary>
        private void LayoutWorkspace()
        {
            if (_initializing) return;
            int outer = U(28), topMargin = U(22), rightMargin = U(28);
            Rectangle available = new Rectangle(outer, topMargin,
                Math.Max(U(200), _main.ClientSize.Width - outer - rightMargin),
                Math.Max(U(200), _main.ClientSize.Height - topMargin - U(14)));

            // Example at scale 1 with a 1040-wide window: available width is 1040 − 28 − 28 = 984,
            // which is at least 900, so settings get 344 and the queue gets 984 − 344 − 22 = 618.
            int settingsWidth = U(344);
            int settingsGap = U(22);
            if (available.Width < U(900)) settingsWidth = U(320);
            // The queue column keeps at least U(260), even when that means overlapping the
            // settings card.
            int queueWidth = Math.Max(U(260), available.Width - settingsWidth - settingsGap);

            _settings.SetBounds(available.Right - settingsWidth, available.Top, settingsWidth, available.Height);
            LayoutSettings();

            bool hasItems = _items.Count > 0;
            _queueLabel.Visible = hasItems;
            _queueCount.Visible = hasItems;
            _clearLink.Visible = hasItems;
            _queue.Visible = hasItems;

            // With an empty queue the drop zone fills the whole left column, and the queue header
            // and list stay hidden.
            if (!hasItems)
            {
                _dropZone.SetBounds(available.Left, available.Top, queueWidth, available.Height);
                return;
            }

            // With items present the drop zone shrinks to a strip. The queue header sits 14 below
            // it and the cards 32 below the header.
            int dropHeight = U(84);
            _dropZone.SetBounds(available.Left, available.Top, queueWidth, dropHeight);
            int listTop = _dropZone.Bottom + U(14);
            _queueLabel.SetBounds(available.Left, listTop, U(76), U(22));
            _queueCount.SetBounds(available.Left + U(84), listTop, U(100), U(22));
            _clearLink.SetBounds(available.Left + queueWidth - U(76), listTop, U(76), U(22));
            int cardsTop = listTop + U(32);
            _queue.SetBounds(available.Left, cardsTop, queueWidth, Math.Max(U(40), available.Bottom - cardsTop));
            UpdateQueueCardWidths();
        }

        /// <summary>
        /// The upper fields sit at fixed offsets from the card's top. The note, summary and button
        /// are stacked upward from the bottom edge, so extra height opens space between the two
        /// groups.
        /// </summary>
        private void LayoutSettings()
        {
            int width = _settings.ClientSize.Width;
            int height = _settings.ClientSize.Height;
            // Skips layout while the card is still tiny, for example before its first real
            // SetBounds.
            if (width < U(100) || height < U(100)) return;
            int pad = U(22);
            int innerWidth = width - U(44);

            _sectionConversion.SetBounds(pad, U(22), innerWidth, U(16));
            _formatLabel.SetBounds(pad, U(48), innerWidth, U(17));
            _formatCombo.SetBounds(pad, U(66), innerWidth, U(32));
            _formatArrow.SetBounds(_formatCombo.Right - U(50), _formatCombo.Top, U(52), _formatCombo.Height);
            _formatDescription.SetBounds(pad, U(102), innerWidth, U(18));
            _qualityLabel.SetBounds(pad, U(130), innerWidth, U(17));
            _qualityCombo.SetBounds(pad, U(148), innerWidth, U(32));
            _qualityArrow.SetBounds(_qualityCombo.Right - U(50), _qualityCombo.Top, U(52), _qualityCombo.Height);
            _divider.SetBounds(pad, U(196), innerWidth, Math.Max(1, U(1)));
            _sectionSave.SetBounds(pad, U(214), innerWidth, U(16));

            _pathBox.SetBounds(pad, U(234), innerWidth, U(40));
            // The label's coordinates are relative to _pathBox, not to the settings card, because
            // the label is a child of the box.
            _outputPathLabel.SetBounds(U(12), 0, innerWidth - U(24), U(40));
            _browseFolder.SetBounds(pad, U(284), U(166), U(32));
            _resetFolder.SetBounds(pad + U(174), U(284), innerWidth - U(174), U(32));

            // Example at a card height of 500 and scale 1: the button top is 500 − 22 − 48 = 430,
            // the summary top is 430 − 10 − 18 = 402, and the note top is 402 − 12 − 62 = 328.
            int buttonTop = height - pad - U(48);
            int summaryTop = buttonTop - U(10) - U(18);
            int noteTop = summaryTop - U(12) - U(62);
            _infoNote.SetBounds(pad, noteTop, innerWidth, U(62));
            _summaryLabel.SetBounds(pad, summaryTop, innerWidth, U(18));
            _convertButton.SetBounds(pad, buttonTop, innerWidth, U(48));

            // The reset link is recomputed here because LayoutSettings is called right after the
            // folder is chosen or reset.
            bool hasCustomFolder = !string.IsNullOrWhiteSpace(_customOutputFolder);
            _resetFolder.Enabled = hasCustomFolder && !_isConverting;
        }

        // ---------- files ----------
        private void BrowseFiles()
        {
            // Adding files is blocked during a run, whether it is requested by the drop zone or by
            // Ctrl+O.
            if (_isConverting) return;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Add audio files";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                // The first filter is the default. Its list is maintained separately from
                // KnownMediaExtensions.
                dialog.Filter = "All supported media|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg;*.oga;*.opus;*.wma;*.aiff;*.aif;*.aifc;*.alac;*.ape;*.wv;*.tta;*.dsf;*.dff;*.mp2;*.ac3;*.eac3;*.dts;*.thd;*.mlp;*.amr;*.awb;*.au;*.caf;*.mka;*.spx;*.ra;*.rm;*.3gp;*.mp4;*.m4b;*.mkv;*.webm;*.mov;*.avi;*.wmv;*.flv;*.mpeg;*.mpg;*.ts;*.g722;*.g723_1;*.gsm;*.aptx;*.sbc;*.adx;*.dfpwm;*.voc;*.mmf;*.alp;*.apm;*.kvag;*.w64;*.rf64;*.latm|Audio files|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg;*.oga;*.opus;*.wma;*.aiff;*.aif;*.aifc;*.alac;*.ape;*.wv;*.tta;*.dsf;*.dff;*.mp2;*.ac3;*.eac3;*.dts;*.thd;*.mlp;*.amr;*.awb;*.au;*.caf;*.mka;*.spx;*.ra;*.rm;*.g722;*.g723_1;*.gsm;*.aptx;*.sbc;*.adx;*.dfpwm;*.voc;*.mmf;*.alp;*.apm;*.kvag;*.w64;*.rf64;*.latm|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Normalizes each path and expands folders one level deep into media files. It adds only
        /// paths not already queued, then rebuilds the cards, summary and layout.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            if (_isConverting || paths == null) return;
            // Seeded with the queued paths, normalized and compared case-insensitively. New paths
            // are added to this set as they are accepted, so a file listed twice in one batch is
            // queued once.
            HashSet<string> existing = new HashSet<string>(_items.Select(i => SafeFullPath(i.InputPath)), StringComparer.OrdinalIgnoreCase);
            List<string> toAdd = new List<string>();
            int skipped = 0;

            foreach (string raw in paths)
            {
                // Blank entries are dropped without being counted as skipped.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string full;
                // A path that cannot be normalized, for example one with characters that are not
                // valid in a path, counts as skipped.
                try { full = Path.GetFullPath(raw); } catch { skipped++; continue; }

                // A folder contributes only its top-level files. Files with other extensions are
                // ignored without being counted as skipped.
                if (Directory.Exists(full))
                {
                    try
                    {
                        // If enumeration throws, for example because access is denied, the whole
                        // folder counts as one skip, and files already collected from it stay in
                        // toAdd.
                        foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.TopDirectoryOnly))
                        {
                            string ext = Path.GetExtension(file) ?? string.Empty;
                            if (KnownMediaExtensions.Contains(ext))
                            {
                                string path = Path.GetFullPath(file);
                                // Example: a dropped folder holds a.mp3, b.txt and c.flac, and
                                // a.mp3 is already queued. c.flac is added, a.mp3 is skipped and
                                // b.txt is ignored.
                                if (existing.Add(path)) toAdd.Add(path); else skipped++;
                            }
                        }
                    }
                    catch { skipped++; }
                }
                else if (File.Exists(full))
                {
                    // A duplicate single file is counted as skipped, which changes the status to
                    // "No new files were added."
                    if (existing.Add(full)) toAdd.Add(full); else skipped++;
                }
                else skipped++;
            }

            // With nothing new, the status tells the user whether duplicates or unreadable paths
            // were the cause. Example: dropping only files that are already queued gives "No new
            // files were added."
            if (toAdd.Count == 0)
            {
                SetStatus(skipped > 0 ? "No new files were added." : "No files were found.", Theme.TextMuted);
                return;
            }

            foreach (string path in toAdd)
            {
                // The index is taken before the increment, so the first item gets 0.
                AudioItem item = new AudioItem(_nextIndex++, path);
                _items.Add(item);
                FileCard card = new FileCard(item);
                card.Height = U(82);
                card.Margin = new Padding(0, 0, 0, U(8));
                // Each handler captures its own item, so a card always acts on the item it was
                // created for, whatever its position in the queue.
                card.RemoveRequested += delegate { RemoveItem(item); };
                card.DetailsRequested += delegate { ShowItemError(item); };
                card.OpenRequested += delegate { OpenOutputFile(item); };
                card.PlayRequested += delegate { TogglePlayback(item); };
                _cards.Add(card);
                _queue.Controls.Add(card);
                // The tooltip shows the full input path. ApplyUpdate replaces it when the item
                // finishes or fails.
                _toolTip.SetToolTip(card, item.InputPath);
                // New cards need drop handlers of their own because WireDropTree ran only once, in
                // the constructor.
                AttachDrop(card);
            }

            // Adding files hides the previous run's overall bar, since its percentage no longer
            // describes the queue.
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            // The link stays usable after adding files if the last run's folder still exists.
            SetOpenFolderEnabled(!string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder));
            LayoutFooter();
            SetStatus(toAdd.Count == 1 ? "Added 1 file." : "Added " + toAdd.Count + " files.", Theme.Accent);
            UpdateSummary();
            LayoutWorkspace();
            UpdateQueueCardWidths();
        }

        /// <summary>
        /// Removes one queued item and its card, then refreshes the footer, summary and layout.
        /// Removal is refused during a run.
        /// </summary>
        private void RemoveItem(AudioItem item)
        {
            if (_isConverting || item == null) return;
            // Playback of the removed item is stopped first, without a status message, because its
            // card is about to be disposed.
            if (object.ReferenceEquals(_playingItem, item)) StopPlayback(false);
            int index = _items.IndexOf(item);
            if (index < 0) return;
            // The card is found by item reference, not by position, so the two lists may differ in
            // order.
            FileCard card = _cards.FirstOrDefault(c => object.ReferenceEquals(c.Item, item));
            if (card != null)
            {
                _queue.Controls.Remove(card);
                _cards.Remove(card);
                card.Dispose();
            }
            _items.RemoveAt(index);
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            LayoutFooter();
            SetStatus("File removed.", Theme.TextMuted);
            UpdateSummary();
            LayoutWorkspace();
        }

        /// <summary>
        /// Empties the queue and stops any playback. _lastOutputFolder is kept, but the footer link
        /// is disabled.
        /// </summary>
        private void ClearQueue()
        {
            if (_isConverting) return;
            StopPlayback(false);
            // Iterates over a copy of the card list.
            foreach (FileCard card in _cards.ToList())
            {
                _queue.Controls.Remove(card);
                card.Dispose();
            }
            _cards.Clear();
            _items.Clear();
            _showOverall = false;
            _overallBar.Value = 0;
            _progressLabel.Text = string.Empty;
            SetOpenFolderEnabled(false);
            LayoutFooter();
            SetStatus("Ready. Drop audio files to get started.", Theme.TextMuted);
            UpdateSummary();
            LayoutWorkspace();
        }

        /// <summary>
        /// Sets every card to the queue's client width minus U(22), leaving room for the vertical
        /// scrollbar, with a floor of U(240).
        /// </summary>
        private void UpdateQueueCardWidths()
        {
            // Example at scale 1: a queue 618 wide gives cards 596 wide.
            int width = Math.Max(U(240), _queue.ClientSize.Width - U(22));
            foreach (FileCard card in _cards)
                if (card.Width != width) card.Width = width;
        }

        // ---------- format / quality ----------
        private void FormatCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores the selection made during construction, when PopulateQualities is called
            // directly instead.
            if (_initializing) return;
            // A null selection, such as while the list is empty, is ignored.
            OutputFormat selected = _formatCombo.SelectedItem as OutputFormat;
            if (selected == null) return;
            _format = selected;
            // Changing format resets the quality to the new format's default preset. The previous
            // choice is not carried over.
            PopulateQualities();
            UpdateSummary();
        }

        private void QualityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Also ignores the selection changes that PopulateQualities causes itself.
            if (_initializing || _updatingQualities) return;
            QualityPreset selected = _qualityCombo.SelectedItem as QualityPreset;
            if (selected == null) return;
            _quality = selected;
            UpdateSummary();
        }

        /// <summary>
        /// Refills the quality combo for _format, selects its default and reads the chosen preset
        /// back into _quality. It also updates the enabled state, the description and the arrow
        /// cursors.
        /// </summary>
        private void PopulateQualities()
        {
            // Set before the list is cleared, because clearing and selecting both raise
            // SelectedIndexChanged.
            _updatingQualities = true;
            _qualityCombo.BeginUpdate();
            try
            {
                _qualityCombo.Items.Clear();
                foreach (QualityPreset preset in _format.Qualities) _qualityCombo.Items.Add(preset);
                // DefaultQuality was clamped into the preset list's range by the OutputFormat
                // constructor, so this index is valid for any non-empty list.
                _qualityCombo.SelectedIndex = _format.DefaultQuality;
                _quality = (QualityPreset)_qualityCombo.SelectedItem;
                // Enabled only when there is more than one preset and no run is active. For
                // example, FLAC has the single "Lossless" preset, so its combo is disabled.
                _qualityCombo.Enabled = _format.HasQualityChoice && !_isConverting;
                _formatDescription.Text = _format.Description;
                _formatArrow.Cursor = _formatCombo.Enabled ? Cursors.Hand : Cursors.Default;
                _qualityArrow.Cursor = _qualityCombo.Enabled ? Cursors.Hand : Cursors.Default;
                _formatArrow.Invalidate();
                _qualityArrow.Invalidate();
            }
            finally
            {
                _qualityCombo.EndUpdate();
                _updatingQualities = false;
            }
        }

        /// <summary>
        /// Builds the summary line, the queue count and the convert button's text. Example: 3 files
        /// as MP3 at the 192 kbps preset gives "3 files  ·  MP3  ·  192 kbps" and "Convert to MP3".
        /// </summary>
        private void UpdateSummary()
        {
            // With an empty queue the button is disabled, unless a run is active, in which case it
            // stays the cancel button.
            if (_items.Count == 0)
            {
                _summaryLabel.Text = "Add audio files to get started.";
                _convertButton.Text = "Add files to convert";
                // During a run SetBusyUi owns the button, so its state is left alone here.
                if (!_isConverting) _convertButton.Enabled = false;
                _queueCount.Text = string.Empty;
                return;
            }

            // Example: "AAC (ADTS)  (.aac)" becomes "AAC (ADTS)", because the cut happens at the
            // two spaces before "(.".
            string formatName = ShortFormatName(_format);
            // For single-preset formats the short Summary is used, for example "Lossless" for FLAC
            // or "G.711" for mu-law.
            string presetName = _format.HasQualityChoice ? ShortQualityName(_quality) : (_quality?.Summary ?? string.Empty);
            int count = _items.Count;
            _summaryLabel.Text = count + (count == 1 ? " file" : " files") + "  ·  " + formatName + "  ·  " + presetName;
            _queueCount.Text = count + (count == 1 ? " file" : " files");
            // The button's text and enabled state are changed only while idle. While busy it reads
            // "Cancel conversion" or "Canceling…".
            if (!_isConverting)
            {
                _convertButton.Text = "Convert to " + formatName;
                _convertButton.Enabled = count > 0;
            }
        }

        private static string ShortFormatName(OutputFormat format)
        {
            // Strip the file-extension hint for a cleaner summary, keep "AAC / M4A" forms tidy.
            string name = format.DisplayName;
            // Example: "M4A / AAC  (.m4a)" is cut to "M4A / AAC" and then mapped to "M4A". "WAV
            // 16-bit PCM  (.wav)" becomes "WAV 16-bit PCM".
            int paren = name.IndexOf("  (", StringComparison.Ordinal);
            if (paren > 0) name = name.Substring(0, paren);
            // Both M4A variants share the ".m4a" hint, so the codec decides the short name.
            if (name.StartsWith("M4A / AAC", StringComparison.Ordinal)) return "M4A";
            if (name.StartsWith("M4A / ALAC", StringComparison.Ordinal)) return "ALAC";
            return name.Trim();
        }

        /// <summary>
        /// Returns the part of a preset label before its em dash. Example: "192 kbps  —
        /// Recommended" becomes "192 kbps".
        /// </summary>
        private static string ShortQualityName(QualityPreset quality)
        {
            if (quality == null) return string.Empty;
            string label = quality.Label;
            // A label without a dash, or with the dash as its first character, is returned whole
            // after trimming.
            int dash = label.IndexOf('—');
            if (dash > 0) label = label.Substring(0, dash);
            return label.Trim();
        }

        /// <summary>
        /// Sets the footer text and dot color together. It is called from async continuations,
        /// hence the disposal check.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            // After disposal, a status update arriving late is dropped instead of touching
            // disposed controls.
            if (IsDisposed) return;
            _statusLabel.Text = text;
            _statusDot.DotColor = color;
        }

        /// <summary>
        /// Keeps the link's enabled state and its colors in step.
        /// </summary>
        private void SetOpenFolderEnabled(bool enabled)
        {
            if (_openFolderLink == null) return;
            _openFolderLink.Enabled = enabled;
            // Every link color and the fore color are forced together, so a disabled link looks
            // muted and an enabled one stays accent-colored.
            Color color = enabled ? Theme.Accent : Theme.TextMuted;
            _openFolderLink.LinkColor = color;
            _openFolderLink.ActiveLinkColor = color;
            _openFolderLink.VisitedLinkColor = color;
            _openFolderLink.ForeColor = color;
        }

        /// <summary>
        /// Switches the whole window between the idle and converting states. It is called with true
        /// when a run starts and with false in its finally block.
        /// </summary>
        private void SetBusyUi(bool busy)
        {
            // Set first, so UpdateSummary at the end sees the new state and rewrites the button
            // when leaving busy mode.
            _isConverting = busy;
            _formatCombo.Enabled = !busy;
            _qualityCombo.Enabled = !busy && _format.HasQualityChoice;
            _browseFolder.Enabled = !busy;
            _resetFolder.Enabled = !busy && !string.IsNullOrWhiteSpace(_customOutputFolder);
            _clearLink.Enabled = !busy;
            _dropZone.SetInteractionEnabled(!busy);
            foreach (FileCard card in _cards) card.Busy = busy;
            _formatArrow.Cursor = !busy ? Cursors.Hand : Cursors.Default;
            _qualityArrow.Cursor = !busy && _format.HasQualityChoice ? Cursors.Hand : Cursors.Default;
            _formatArrow.Invalidate();
            _qualityArrow.Invalidate();
            _convertButton.Danger = busy;
            // The button stays enabled in both states, because while busy it is the cancel button.
            _convertButton.Enabled = true;
            if (busy) _convertButton.Text = "Cancel conversion";
            else UpdateSummary();
        }

        // ---------- conversion ----------
        private async void ConvertButton_Click(object sender, EventArgs e)
        {
            // A click during a run means cancel. Ctrl+Enter calls this method only when idle.
            if (_isConverting) { CancelConversion(); return; }
            if (_items.Count == 0) return;
            // Playback is stopped silently before files are rewritten, and its temp file is
            // removed.
            StopPlayback(false);

            // Every item is reset so a rerun starts clean and does not show results or metadata
            // from the previous run.
            foreach (AudioItem item in _items)
            {
                item.State = ItemState.Ready;
                item.Progress = 0;
                item.OutputPath = null;
                item.Error = null;
                item.DurationText = null;
                item.CodecText = null;
                item.DurationSeconds = 0;
                item.Channels = 0;
            }
            foreach (FileCard card in _cards)
            {
                card.Invalidate();
                _toolTip.SetToolTip(card, card.Item.InputPath);
            }

            // Shows the overall bar at 0% in the accent color before the first report arrives.
            _showOverall = true;
            _overallBar.Value = 0;
            _overallBar.BarColor = Theme.Accent;
            _progressLabel.Text = "0%";
            LayoutFooter();
            SetStatus("Starting the audio engine…", Theme.Accent);
            SetBusyUi(true);

            // A new token source for each run. The finally block below disposes it.
            _cts = new CancellationTokenSource();
            // Progress<T> posts ApplyUpdate to the synchronization context it was created on,
            // which is the UI thread here. ApplyUpdate can therefore touch controls directly.
            IProgress<ConversionUpdate> progress = new Progress<ConversionUpdate>(ApplyUpdate);
            // Items are copied, so the engine works on a fixed list even if _items changes. Edits
            // are blocked during a run anyway.
            ConversionRequest request = new ConversionRequest
            {
                Items = _items.ToList(),
                Format = _format,
                Quality = _quality ?? _format.DefaultPreset,
                OutputFolder = _customOutputFolder
            };

            try
            {
                // Stored so MainForm_FormClosing can wait for it.
                _activeTask = _engine.ConvertAsync(request, progress, _cts.Token);
                ConversionSummary summary = await _activeTask;
                // The form may have started closing during the await, in which case its controls
                // are left alone.
                if (!_closing)
                {
                    FinishConversion(summary);
                    UpdateSummary();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation that surfaces as an exception ends up here.
                if (!_closing) SetStatus("Conversion canceled.", Theme.Warning);
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    // Any other exception from the engine is reported as a failure to start, with
                    // the exception message in a dialog.
                    SetStatus("Conversion could not start.", Theme.Danger);
                    MessageBox.Show(this, "The conversion could not start.\n\n" + ex.Message, Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs after success, cancellation or error. It clears the run state so the next
                // click starts a new run instead of canceling.
                _isConverting = false;
                if (_cts != null) { _cts.Dispose(); _cts = null; }
                _activeTask = null;
                // SetBusyUi(false) restores the controls and, through UpdateSummary, the button's
                // "Convert to" text.
                if (!_closing && !IsDisposed)
                {
                    SetBusyUi(false);
                    UpdateSummary();
                    LayoutFooter();
                }
            }
        }

        /// <summary>
        /// Only requests cancellation. The run actually ends when the awaited engine task
        /// completes, and the finally block restores the controls.
        /// </summary>
        private void CancelConversion()
        {
            // Without an active run or token source there is nothing to cancel.
            if (!_isConverting || _cts == null) return;
            _cts.Cancel();
            // The button is disabled so repeated clicks cannot cancel again. SetBusyUi(false)
            // re-enables it.
            _convertButton.Enabled = false;
            _convertButton.Text = "Canceling…";
            SetStatus("Canceling the conversion…", Theme.Warning);
        }

        /// <summary>
        /// Applies one progress report on the UI thread. Per-item reports update the matching item,
        /// card, tooltip and status; reports without an item may carry general status text; any
        /// report may carry the overall percentage.
        /// </summary>
        private void ApplyUpdate(ConversionUpdate update)
        {
            // Reports can still be queued after the window starts closing or is disposed, and
            // these are dropped.
            if (update == null || IsDisposed || Disposing) return;
            if (_closing) return;

            // A negative Index marks a report that is not about one file.
            if (update.Index >= 0)
            {
                // Items are matched by their permanent Index, not by list position, since removals
                // leave gaps.
                AudioItem item = _items.FirstOrDefault(i => i.Index == update.Index);
                FileCard card = _cards.FirstOrDefault(c => c.Item != null && c.Item.Index == update.Index);
                if (item != null)
                {
                    // Only fields present in the report are copied, so a report carrying only a
                    // percentage leaves the output path, error and metadata unchanged.
                    if (update.State.HasValue) item.State = update.State.Value;
                    if (update.Percent.HasValue) item.Progress = update.Percent.Value;
                    if (update.OutputPath != null) item.OutputPath = update.OutputPath;
                    if (update.Error != null) item.Error = update.Error;
                    if (update.CodecText != null) item.CodecText = update.CodecText;
                    if (update.DurationText != null) item.DurationText = update.DurationText;
                    if (update.DurationSeconds.HasValue) item.DurationSeconds = update.DurationSeconds.Value;
                    if (update.Channels.HasValue) item.Channels = update.Channels.Value;
                    // A finished item always shows 100%, whatever percentage was last reported.
                    if (item.State == ItemState.Done) item.Progress = 100;

                    if (card != null)
                    {
                        card.Invalidate();
                        // The tooltip is extended with the error text for a failed item and the
                        // output path for a finished one.
                        if (item.State == ItemState.Failed)
                            _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\n" + (item.Error ?? "Conversion failed."));
                        else if (item.State == ItemState.Done)
                            _toolTip.SetToolTip(card, item.InputPath + "\r\n\r\nOutput: " + item.OutputPath);
                    }
                }

                // This is the item's 1-based position in the queue, which can differ from Index.
                // Example: after removing the item with Index 1 from a queue with Indexes 0, 1 and
                // 2, the item with Index 2 is reported as "2 of 2". If the item is not found,
                // Index + 1 is used.
                int current = item == null ? update.Index + 1 : _items.IndexOf(item) + 1;
                int total = Math.Max(1, _items.Count);
                // The switch uses the nullable State. A report without a state matches no case and
                // leaves the status text unchanged.
                switch (update.State)
                {
                    case ItemState.Analyzing:
                        SetStatus("Reading " + Truncate(item?.FileName, 62) + "…", Theme.Accent);
                        break;
                    case ItemState.Converting:
                        SetStatus("Converting " + current + " of " + total + "  ·  " + (update.Percent ?? 0) + "%", Theme.Accent);
                        break;
                    case ItemState.Done:
                        SetStatus("Converted " + (update.Completed ?? current) + " of " + total + "…", Theme.Success);
                        break;
                    case ItemState.Failed:
                        SetStatus("Could not convert " + Truncate(item?.FileName, 54) + " — click it for details.", Theme.Danger);
                        break;
                    case ItemState.Canceled:
                        SetStatus("Conversion canceled.", Theme.Warning);
                        break;
                }
            }
            else if (!string.IsNullOrWhiteSpace(update.StatusText))
            {
                // General engine messages are shown in the accent color.
                SetStatus(update.StatusText, Theme.Accent);
            }

            if (update.OverallPercent.HasValue)
            {
                // The percentage is clamped to 0–100 before it reaches the bar. Example: 105 shows
                // as 100% and −3 shows as 0%.
                int value = Math.Max(0, Math.Min(100, update.OverallPercent.Value));
                _overallBar.Value = value;
                _progressLabel.Text = value + "%";
            }
        }

        /// <summary>
        /// Sets the final bar value and color, remembers the output folder and picks one of four
        /// closing status messages from the summary.
        /// </summary>
        private void FinishConversion(ConversionSummary summary)
        {
            _showOverall = true;
            // On cancel, only succeeded and failed files count as processed. Example: 10 files
            // canceled after 4 successes and 1 failure gives 5 processed, so the bar shows 50%.
            int processed = summary.WasCanceled ? (summary.Succeeded + summary.Failed) : (summary.Succeeded + summary.Failed + summary.Canceled);
            int percent = summary.Total > 0 ? (int)Math.Round(processed * 100.0 / summary.Total) : 0;
            // A run that was not canceled and had no failures always shows 100%, whatever the
            // rounding gives.
            if (!summary.WasCanceled && summary.Failed == 0) percent = 100;
            _overallBar.Value = Math.Max(0, Math.Min(100, percent));
            _progressLabel.Text = _overallBar.Value + "%";
            // The bar turns to the warning color if anything failed or the run was canceled, and
            // to the success color otherwise.
            _overallBar.BarColor = summary.Failed > 0 || summary.WasCanceled ? Theme.Warning : Theme.Success;
            _showOverall = true;
            LayoutFooter();

            // The output folder is chosen in order: the folder reported by the engine, then the
            // chosen custom folder, then the first queued file's own folder.
            if (!string.IsNullOrEmpty(summary.LastOutputFolder)) _lastOutputFolder = summary.LastOutputFolder;
            else if (!string.IsNullOrEmpty(_customOutputFolder)) _lastOutputFolder = _customOutputFolder;
            else if (_items.Count > 0) _lastOutputFolder = Path.GetDirectoryName(_items[0].InputPath);
            _openFolderLink.Enabled = !string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder);
            SetOpenFolderEnabled(_openFolderLink.Enabled);

            // Canceled runs report how many files were converted. Runs with failures report the
            // error count, or total failure when nothing succeeded.
            if (summary.WasCanceled)
            {
                SetStatus("Canceled — " + summary.Succeeded + " of " + summary.Total + " files converted.", Theme.Warning);
            }
            else if (summary.Failed > 0)
            {
                if (summary.Succeeded == 0)
                    SetStatus("Conversion failed — click a failed file for details.", Theme.Danger);
                else
                    SetStatus("Finished with " + summary.Failed + (summary.Failed == 1 ? " error" : " errors") + " — " +
                              summary.Succeeded + " of " + summary.Total + " converted.", Theme.Warning);
            }
            else
            {
                SetStatus("Done — " + summary.Succeeded + (summary.Succeeded == 1 ? " file" : " files") + " converted.", Theme.Success);
            }
        }

        /// <summary>
        /// Shortens text for the status line. A null or empty name becomes "file".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "file";
            // Example: with max 62, a 70-character name becomes its first 61 characters plus "…",
            // which is 62 characters.
            return text.Length <= max ? text : text.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        // ---------- output folder ----------
        private void BrowseOutputFolder()
        {
            // The folder cannot be changed during a run, which has already received the old folder
            // in its request.
            if (_isConverting) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose where converted files are saved";
                dialog.ShowNewFolderButton = true;
                // The dialog opens on the current custom folder only if one is set and still
                // exists.
                if (!string.IsNullOrWhiteSpace(_customOutputFolder) && Directory.Exists(_customOutputFolder))
                    dialog.SelectedPath = _customOutputFolder;
                // Canceling the dialog leaves the current setting unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _customOutputFolder = dialog.SelectedPath;
                    UpdateOutputFolderLabel();
                    LayoutSettings();
                }
            }
        }

        private void ResetOutputFolder()
        {
            if (_isConverting) return;
            // Null means each output is saved next to its own source file.
            _customOutputFolder = null;
            UpdateOutputFolderLabel();
            LayoutSettings();
        }

        /// <summary>
        /// Updates the path box text, color and tooltips, and the reset link's enabled state, from
        /// _customOutputFolder.
        /// </summary>
        private void UpdateOutputFolderLabel()
        {
            // Blank or whitespace counts as "no custom folder", the same test used by
            // LayoutSettings and SetBusyUi.
            if (string.IsNullOrWhiteSpace(_customOutputFolder))
            {
                _outputPathLabel.Text = "Same folder as each original file";
                _outputPathLabel.ForeColor = Theme.TextMuted;
                _toolTip.SetToolTip(_pathBox, "Converted files are saved next to their source files.");
                _toolTip.SetToolTip(_outputPathLabel, "Converted files are saved next to their source files.");
                _resetFolder.Enabled = false;
            }
            else
            {
                _outputPathLabel.Text = _customOutputFolder;
                _outputPathLabel.ForeColor = Theme.TextPrimary;
                _toolTip.SetToolTip(_pathBox, _customOutputFolder);
                _toolTip.SetToolTip(_outputPathLabel, _customOutputFolder);
                _resetFolder.Enabled = !_isConverting;
            }
        }


        /// <summary>
        /// A click on the card that is playing stops it. A click on any other card stops the
        /// current playback silently and starts a new one for that item's converted file.
        /// </summary>
        private async void TogglePlayback(AudioItem item)
        {
            // Null items are ignored.
            if (item == null) return;
            // Reference comparison: the same file queued under another item would still count as a
            // different item.
            if (object.ReferenceEquals(_playingItem, item))
            {
                StopPlayback();
                return;
            }
            StopPlayback(false);
            // Only finished items whose output file still exists can be previewed.
            if (item.State != ItemState.Done || string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
            {
                SetStatus("The converted file is not available for playback.", Theme.Danger);
                return;
            }

            // Captures this attempt's token. Any stop, cleanup or new toggle during the awaits
            // below increments the field, and the comparisons after each await then abandon this
            // attempt.
            int token = ++_playbackToken;
            _playingItem = item;
            item.IsPlaying = true;
            InvalidateCard(item);
            SetStatus("Preparing playback of “" + item.FileName + "”…", Theme.Accent);
            _playbackCts = new CancellationTokenSource();

            try
            {
                // Locating ffmpeg runs off the UI thread.
                string ffmpeg = await Task.Run(() => FfmpegLocator.EnsureFfmpeg(null));
                // The attempt was superseded while ffmpeg was being located, so it stops here.
                if (token != _playbackToken) return;

                string tempRoot = Path.Combine(Path.GetTempPath(), "AFC NXT", "Playback");
                Directory.CreateDirectory(tempRoot);
                // A new GUID in each name keeps concurrent or leftover previews from colliding.
                // The "play-*.wav" pattern is what CleanupOldPlaybackFiles looks for.
                _playbackTempFile = Path.Combine(tempRoot, "play-" + Guid.NewGuid().ToString("N") + ".wav");
                // Copied to locals so the worker keeps its own values even if CleanupPlayback
                // clears the fields meanwhile.
                string tempFile = _playbackTempFile;
                CancellationToken playbackToken = _playbackCts.Token;

                // Decoding runs off the UI thread. Cancellation from CleanupPlayback makes it
                // throw OperationCanceledException.
                await Task.Run(() => PreparePlayback(ffmpeg, item.OutputPath, tempFile, playbackToken));
                if (token != _playbackToken) return;

                // Play starts asynchronous playback of the WAV.
                _soundPlayer = new SoundPlayer(tempFile);
                _soundPlayer.Play();
                SetStatus("Playing “" + item.FileName + "” — use the stop button on the card.", Theme.Accent);

                // Durations of 0.3 seconds or less, including an unknown duration of 0, start no
                // timer. The card then stays in "Playing" until it is stopped.
                if (item.DurationSeconds > 0.3)
                {
                    // Example: a 3.2-second file gives 3200 + 350 = 3550 ms. The cap keeps very
                    // long durations within the timer's int range, and the 500 ms floor applies to
                    // short clips.
                    double ms = Math.Min(int.MaxValue - 1, item.DurationSeconds * 1000.0 + 350.0);
                    _playbackTimer.Interval = Math.Max(500, (int)ms);
                    _playbackTimer.Start();
                }
            }
            catch (OperationCanceledException)
            {
                // Cleanup runs only if this attempt is still current. A superseded attempt must
                // not tear down the newer playback.
                if (token == _playbackToken) CleanupPlayback("Playback canceled.", Theme.TextMuted);
            }
            catch (Exception ex)
            {
                if (token == _playbackToken) CleanupPlayback("Playback failed: " + CleanError(ex.Message), Theme.Danger);
            }
        }

        /// <summary>
        /// Runs on a worker thread. It has ffmpeg decode the first audio stream of input into a
        /// stereo 44.1 kHz 16-bit WAV at tempFile, and throws OperationCanceledException on cancel
        /// or InvalidOperationException on failure.
        /// </summary>
        private void PreparePlayback(string ffmpeg, string input, string tempFile, CancellationToken token)
        {
            // Collects ffmpeg's error output. It is written from the process's event thread and
            // read here, so both sides lock on gate.
            StringBuilder stderr = new StringBuilder();
            object gate = new object();
            // "-y" overwrites the target, "-nostdin" keeps ffmpeg from waiting on input, "-map
            // 0:a:0" picks the first audio stream and "-vn" drops video.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = "-hide_banner -loglevel error -nostdin -y -i " + QuoteArgument(input) +
                            " -map 0:a:0 -vn -ac 2 -ar 44100 -c:a pcm_s16le -f wav " + QuoteArgument(tempFile),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(ffmpeg) ?? Environment.CurrentDirectory
            };

            using (Process process = new Process { StartInfo = info })
            {
                // Called for each line of redirected stderr. A null Data marks the end of the
                // stream.
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (gate)
                    {
                        stderr.AppendLine(e.Data);
                        // Once the buffer passes 32768 characters, its first 16384 are dropped, so
                        // the most recent error lines are kept.
                        if (stderr.Length > 32768) stderr.Remove(0, 16384);
                    }
                };

                // A cancel that arrived before start skips launching the process.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                process.Start();
                // Published so CleanupPlayback on the UI thread can kill the process while this
                // thread is still waiting.
                _playbackProcess = process;
                process.BeginErrorReadLine();
                try
                {
                    // Polls every 100 ms instead of blocking, so cancellation is noticed promptly
                    // and the process is killed.
                    while (!process.WaitForExit(100))
                    {
                        if (token.IsCancellationRequested)
                        {
                            TryKill(process);
                            throw new OperationCanceledException(token);
                        }
                    }
                    // After the timed wait succeeds, this untimed wait also waits for the
                    // redirected stderr to be fully read, so the error text below is complete.
                    process.WaitForExit();
                }
                finally
                {
                    // The field is cleared only if it still holds this process, since
                    // CleanupPlayback may already have taken and disposed it.
                    if (object.ReferenceEquals(_playbackProcess, process)) _playbackProcess = null;
                }

                // A cancel during the final wait is still reported as cancellation, not as a
                // decode failure.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                // 44 bytes is the size of a canonical PCM WAV header, so a smaller file holds no
                // audio.
                if (process.ExitCode != 0 || !File.Exists(tempFile) || new FileInfo(tempFile).Length < 44)
                {
                    string detail;
                    lock (gate) detail = stderr.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(detail)) detail = "The audio could not be decoded.";
                    throw new InvalidOperationException(CleanError(detail));
                }
            }
        }

        /// <summary>
        /// Stops playback if anything playback-related is active. announce false suppresses the
        /// status message when stopping is only a side effect.
        /// </summary>
        private void StopPlayback(bool announce = true)
        {
            // With nothing active, the status line is left untouched.
            if (_playingItem == null && _soundPlayer == null && _playbackProcess == null && _playbackCts == null) return;
            CleanupPlayback(announce ? "Playback stopped." : null, Theme.TextMuted);
        }

        /// <summary>
        /// Tears down all playback state in a fixed order. Each step swallows its own errors, so a
        /// failure in one step does not prevent the later ones.
        /// </summary>
        private void CleanupPlayback(string status, Color color)
        {
            // Incremented first, so an attempt still awaiting inside TogglePlayback sees a new
            // value and abandons.
            _playbackToken++;
            _playbackTimer.Stop();

            // Each resource is detached from its field before being released, so a repeated
            // cleanup finds nothing to release twice.
            SoundPlayer player = _soundPlayer;
            _soundPlayer = null;
            if (player != null)
            {
                try { player.Stop(); } catch { }
                try { player.Dispose(); } catch { }
            }

            Process process = _playbackProcess;
            _playbackProcess = null;
            if (process != null)
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
                try { process.Dispose(); } catch { }
            }

            CancellationTokenSource cts = _playbackCts;
            _playbackCts = null;
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }

            AudioItem item = _playingItem;
            _playingItem = null;
            if (item != null)
            {
                item.IsPlaying = false;
                InvalidateCard(item);
            }

            // The temp WAV is removed last, after the player and the decoding process have
            // released it.
            string tempFile = _playbackTempFile;
            _playbackTempFile = null;
            if (!string.IsNullOrEmpty(tempFile)) DeletePlaybackFile(tempFile);

            // A null status means silent cleanup, used on close, on dispose and when stopping as a
            // side effect.
            if (!string.IsNullOrEmpty(status) && !_closing && !IsDisposed) SetStatus(status, color);
        }

        /// <summary>
        /// Repaints the card of the given item so its play or stop state is redrawn. Items whose
        /// card was removed or disposed are skipped.
        /// </summary>
        private void InvalidateCard(AudioItem item)
        {
            if (item == null) return;
            FileCard card = _cards.FirstOrDefault(c => object.ReferenceEquals(c.Item, item));
            if (card != null && !card.IsDisposed) card.Invalidate();
        }

        /// <summary>
        /// Kills the process and waits up to 1.5 seconds for it to exit. Errors are ignored, for
        /// example when the process has already exited.
        /// </summary>
        private static void TryKill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(1500);
                }
            }
            catch { }
        }

        /// <summary>
        /// Flattens a message into one status-friendly line.
        /// </summary>
        private static string CleanError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "Unknown playback error.";
            string clean = message.Replace("\r", " ").Replace("\n", " ").Trim();
            // Messages over 240 characters are cut to their first 237 characters plus "…".
            return clean.Length <= 240 ? clean : clean.Substring(0, 237) + "…";
        }

        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes embedded quotes. A null value
        /// becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Deletes preview files named "play-*.wav" in the playback temp folder whose last write is
        /// over a day old. Any error, for one file or for the folder, is ignored.
        /// </summary>
        private static void CleanupOldPlaybackFiles()
        {
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "AFC NXT", "Playback");
                if (!Directory.Exists(root)) return;
                // Example: a file last written 30 hours ago is deleted, while one written an hour
                // ago is kept.
                DateTime cutoff = DateTime.Now.AddDays(-1);
                foreach (string path in Directory.GetFiles(root, "play-*.wav"))
                {
                    try { if (File.GetLastWriteTime(path) < cutoff) File.Delete(path); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes a preview file, retrying in the background if the first attempt throws.
        /// </summary>
        private static void DeletePlaybackFile(string path)
        {
            // On success, or when the file is already gone, the return skips the retry loop.
            try { if (File.Exists(path)) File.Delete(path); return; }
            catch { }
            // Retries up to 30 times, 150 ms apart, about 4.5 seconds in total. This covers a file
            // still held briefly by the player or the decoder.
            Task.Run(delegate
            {
                for (int i = 0; i < 30; i++)
                {
                    try { if (!File.Exists(path)) break; File.Delete(path); break; }
                    catch { Thread.Sleep(150); }
                }
            });
        }
        // ---------- misc actions ----------
        private void ShowAbout()
        {
            // Shown modally and disposed when it closes.
            using (AboutDialog dialog = new AboutDialog())
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// Opens Explorer on the output folder, chosen in the same order as FinishConversion: the
        /// last run's folder, then the custom folder, then the first queued file's folder.
        /// </summary>
        private void OpenOutputFolder()
        {
            // Shows a status message and opens nothing if no candidate exists on disk.
            string target = _lastOutputFolder;
            if (string.IsNullOrEmpty(target) && !string.IsNullOrWhiteSpace(_customOutputFolder))
                target = _customOutputFolder;
            if (string.IsNullOrEmpty(target) && _items.Count > 0)
                target = Path.GetDirectoryName(_items[0].InputPath);
            if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
            {
                SetStatus("The output folder is not available yet.", Theme.TextMuted);
                return;
            }
            try
            {
                // The path is quoted so folders with spaces open correctly.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + target + "\"", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SetStatus("Could not open the folder: " + ex.Message, Theme.Danger);
            }
        }

        /// <summary>
        /// Falls back to opening the folder when the item has no existing output file, or when
        /// Explorer cannot be started with the file selected.
        /// </summary>
        private void OpenOutputFile(AudioItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
            {
                OpenOutputFolder();
                return;
            }
            try
            {
                // "/select," makes Explorer open the containing folder with the file highlighted.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + item.OutputPath + "\"", UseShellExecute = true });
            }
            catch { OpenOutputFolder(); }
        }

        /// <summary>
        /// Shows the input path and the stored error, or "Unknown error." when none was recorded.
        /// </summary>
        private void ShowItemError(AudioItem item)
        {
            if (item == null) return;
            string message = "Could not convert:\n" + item.InputPath + "\n\n" +
                             (string.IsNullOrWhiteSpace(item.Error) ? "Unknown error." : item.Error);
            MessageBox.Show(this, message, "Conversion failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ---------- drag & drop ----------
        private void WireDropTree(Control root)
        {
            // Recurses into children first and then wires the root, so every control already in
            // the tree accepts drops.
            foreach (Control child in root.Controls) WireDropTree(child);
            AttachDrop(root);
        }

        /// <summary>
        /// Drag events go to the control under the cursor, so every control gets the same handlers.
        /// A drop then works anywhere in the window.
        /// </summary>
        private void AttachDrop(Control control)
        {
            // Handlers are added, not replaced, so a control wired twice would run them twice.
            control.AllowDrop = true;
            control.DragEnter += DragEnterHandler;
            control.DragLeave += DragLeaveHandler;
            control.DragDrop += DragDropHandler;
        }

        /// <summary>
        /// Accepts only file drops and only while idle, and highlights the drop zone as feedback.
        /// </summary>
        private void DragEnterHandler(object sender, DragEventArgs e)
        {
            // During a run every drop is refused with the no-drop cursor.
            if (_isConverting) { e.Effect = DragDropEffects.None; return; }
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                _dropZone.SetDropHighlight(true);
            }
            else e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Leaving any wired control turns the highlight off.
        /// </summary>
        private void DragLeaveHandler(object sender, EventArgs e)
        {
            _dropZone.SetDropHighlight(false);
        }

        /// <summary>
        /// The drop is handed to AddFiles, which expands folders and skips duplicates.
        /// </summary>
        private void DragDropHandler(object sender, DragEventArgs e)
        {
            _dropZone.SetDropHighlight(false);
            if (_isConverting || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // A drop whose data is not a string array adds nothing.
            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped != null) AddFiles(dropped);
        }

        // ---------- lifecycle ----------
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Playback is stopped silently before closing, which also removes its temp file.
            StopPlayback(false);
            // When idle, the window closes at once.
            if (!_isConverting) { _closing = true; return; }
            DialogResult answer = MessageBox.Show(this, "A conversion is still running. Cancel it and close AFC NXT?",
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Answering No keeps the window open and the run continues.
            if (answer != DialogResult.Yes) { e.Cancel = true; return; }

            _closing = true;
            try { _cts?.Cancel(); } catch { }
            // After canceling, waits up to 2.5 seconds for the engine task. Exceptions from the
            // canceled task are ignored.
            try { _activeTask?.Wait(2500); } catch { }
        }

        /// <summary>
        /// Normalizes a path for duplicate checks. If normalization throws, the raw path is used,
        /// or an empty string for null.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return Path.GetFullPath(path); }
            catch { return path ?? string.Empty; }
        }

        /// <summary>
        /// Handles Ctrl+O (add files), Ctrl+Enter (convert) and Escape during a run (cancel).
        /// Returning true stops the key from reaching the focused control.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.O))
            {
                BrowseFiles();
                return true;
            }
            // Ctrl+Enter is consumed even when nothing happens, so it never reaches the focused
            // control.
            if (keyData == (Keys.Control | Keys.Enter))
            {
                if (!_isConverting && _items.Count > 0) ConvertButton_Click(this, EventArgs.Empty);
                return true;
            }
            if (keyData == Keys.Escape && _isConverting)
            {
                CancelConversion();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Silent cleanup kills any decoding process and deletes the preview file before
                // the form's resources go away.
                CleanupPlayback(null, Theme.TextMuted);
                _playbackTimer.Dispose();
                _toolTip.Dispose();
                if (_cts != null) _cts.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
