using System;
using System.Collections.Generic;

namespace AudioConverter
{
    internal enum QualityMode
    {
        Bitrate,
        Vbr,
        Fixed,
        Lossless
    }

    /// <summary>
    /// Label is what the quality combo shows. ShortQualityName keeps only the text before an em
    /// dash.
    /// </summary>
    internal sealed partial class QualityPreset
    {
        public QualityPreset(string label, QualityMode mode, int value, string summary)
        {
            // Null text becomes empty, so callers never have to check for null.
            Label = label ?? string.Empty;
            Mode = mode;
            Value = value;
            Summary = summary ?? string.Empty;
        }

        public QualityMode Mode { get; private set; }
        public int Value { get; private set; }
    }

    internal sealed partial class OutputFormat
    {
        public OutputFormat(string displayName, string extension, string codec, string container, bool isLossless,
                            string description, IList<QualityPreset> qualities, int defaultQuality, bool hasQualityChoice)
        {
            DisplayName = displayName ?? string.Empty;
            // A missing extension becomes ".mp3", and a leading dot is added when absent, so
            // "flac" becomes ".flac".
            Extension = (extension ?? ".mp3").Trim();
            if (!Extension.StartsWith(".")) Extension = "." + Extension;
            // A null codec falls back to "libmp3lame".
            Codec = codec ?? "libmp3lame";
            Container = container ?? string.Empty;
            IsLossless = isLossless;
            Description = description ?? string.Empty;
            // A null or empty list is replaced by one "Standard" preset, so Qualities is never
            // empty.
            Qualities = (qualities != null && qualities.Count > 0) ? qualities : new[] { new QualityPreset("Standard", QualityMode.Fixed, 0, "Balanced output for everyday use.") };
            // Clamped into range, so 5 with three presets becomes 2 and -1 becomes 0.
            // DefaultPreset and the form's SelectedIndex rely on this.
            DefaultQuality = Math.Max(0, Math.Min(defaultQuality, Qualities.Count - 1));
        }

        public string Container { get; private set; }
        public bool IsLossless { get; private set; }
    }

    internal sealed partial class AudioItem
    {
        /// <summary>
        /// A null path becomes empty. The extension and base name are derived once from it.
        /// </summary>
        public AudioItem(int index, string inputPath)
        {
            // Unique per queue. Progress updates identify their item by this value.
            Index = index;
            InputPath = inputPath ?? string.Empty;
            Extension = System.IO.Path.GetExtension(InputPath);
            BaseName = System.IO.Path.GetFileNameWithoutExtension(InputPath);
            State = ItemState.Ready;
            // Size is read once, when the item is created. A missing or unreadable file gives 0,
            // and FileSize does not change after that.
            FileSize = SafeFileSize(InputPath);
        }

        public string Extension { get; private set; }
        public string BaseName { get; private set; }
    }
}
