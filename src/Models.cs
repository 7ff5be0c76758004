using System;
using System.Collections.Generic;

namespace AudioConverter
{
    /// <summary>
    /// Done, Failed and Canceled are the outcomes the form shows for each file after a run.
    /// </summary>
    internal enum ItemState
    {
        Ready,
        Queued,
        Analyzing,
        Converting,
        Done,
        Failed,
        Canceled
    }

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
    internal sealed class QualityPreset
    {
        public QualityPreset(string label, QualityMode mode, int value, string summary)
        {
            // Null text becomes empty, so callers never have to check for null.
            Label = label ?? string.Empty;
            Mode = mode;
            Value = value;
            Summary = summary ?? string.Empty;
        }

        public string Label { get; private set; }
        public QualityMode Mode { get; private set; }
        public int Value { get; private set; }
        public string Summary { get; private set; }

        public override string ToString()
        {
            return Label;
        }
    }

    internal sealed class OutputFormat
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
            Qualities = (qualities != null && qualities.Count > 0) ? (IList<QualityPreset>)qualities : new[] { new QualityPreset("Standard", QualityMode.Fixed, 0, "Balanced output for everyday use.") };
            // Clamped into range, so 5 with three presets becomes 2 and -1 becomes 0.
            // DefaultPreset and the form's SelectedIndex rely on this.
            DefaultQuality = Math.Max(0, Math.Min(defaultQuality, Qualities.Count - 1));
            // A choice exists only when more than one preset is available.
            HasQualityChoice = hasQualityChoice && Qualities.Count > 1;
        }

        public string DisplayName { get; private set; }
        public string Extension { get; private set; }
        public string Codec { get; private set; }
        public string Container { get; private set; }
        public bool IsLossless { get; private set; }
        public string Description { get; private set; }
        public IList<QualityPreset> Qualities { get; private set; }
        public int DefaultQuality { get; private set; }
        public bool HasQualityChoice { get; private set; }

        public QualityPreset DefaultPreset { get { return Qualities[DefaultQuality]; } }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    internal sealed class AudioItem
    {
        /// <summary>
        /// A null path becomes empty. The name, extension and base name are derived once from it.
        /// </summary>
        public AudioItem(int index, string inputPath)
        {
            // Unique per queue. Progress updates identify their item by this value.
            Index = index;
            InputPath = inputPath ?? string.Empty;
            FileName = System.IO.Path.GetFileName(InputPath);
            Extension = System.IO.Path.GetExtension(InputPath);
            BaseName = System.IO.Path.GetFileNameWithoutExtension(InputPath);
            State = ItemState.Ready;
        }

        public int Index { get; private set; }
        public string InputPath { get; private set; }
        public string FileName { get; private set; }
        public string Extension { get; private set; }
        public string BaseName { get; private set; }

        /// <summary>
        /// The fields from here down are per-run state; the form resets them before every
        /// conversion.
        /// </summary>
        public ItemState State { get; set; }
        public int Progress { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
        public string DurationText { get; set; }
        public string CodecText { get; set; }
        public double DurationSeconds { get; set; }
        public int Channels { get; set; }
        public bool IsPlaying { get; set; }
    }
}
