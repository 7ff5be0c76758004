/*
 * Holds the data the converter works with. AudioItem is one queued file: the conversion writes its
 * state, and its SubText and StatusText properties give the text shown on a card. QualityPreset
 * and OutputFormat describe one encoding choice, and BuildArguments turns a format plus preset
 * into an ffmpeg option string. OutputFormats builds its fixed format catalogue once in a static
 * constructor and attaches a description to each entry. ConversionSummary carries the counts a
 * finished run reports back to the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AudioConverter
{
    internal sealed partial class AudioItem
    {
        /// <summary>
        /// A permanent number assigned when the item is queued. Progress reports name items by this
        /// value, not by their queue position.
        /// </summary>
        public int Index { get; }
        public string InputPath { get; }
        /// <summary>
        /// Recomputed from InputPath on every read.
        /// </summary>
        public string FileName { get { return Path.GetFileName(InputPath); } }
        /// <summary>
        /// Read-only. It appears as the first part of SubText's default line.
        /// </summary>
        public long FileSize { get; }
        public ItemState State { get; set; }
        public int Progress { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
        public string DurationText { get; set; }
        public string CodecText { get; set; }
        public double DurationSeconds { get; set; }
        public int Channels { get; set; }
        public bool IsPlaying { get; set; }

        /// <summary>
        /// Card subtitle, chosen by state in this order: the error for Failed, the output name and
        /// size for Done, the target name while Converting, fixed messages for Analyzing and
        /// Canceled, and otherwise a details line.
        /// </summary>
        public string SubText
        {
            get
            {
                // A failed item with a blank error shows the generic "Conversion failed".
                if (State == ItemState.Failed)
                {
                    return string.IsNullOrWhiteSpace(Error) ? "Conversion failed" : Error;
                }
                if (State == ItemState.Done && !string.IsNullOrEmpty(OutputPath))
                {
                    // The size is read from disk on every call. A missing or unreadable output
                    // gives 0, which drops the size part, for example "→ song.mp3".
                    long size = SafeFileSize(OutputPath);
                    string sizeText = size > 0 ? " · " + Theme.FormatBytes(size) : string.Empty;
                    return "→ " + Path.GetFileName(OutputPath) + sizeText;
                }
                if (State == ItemState.Converting && !string.IsNullOrEmpty(OutputPath))
                {
                    return "→ " + Path.GetFileName(OutputPath);
                }
                if (State == ItemState.Analyzing)
                {
                    return "Reading audio information…";
                }
                if (State == ItemState.Canceled)
                {
                    return "Conversion canceled";
                }
                // The default line joins size, extension in upper case, duration and codec with "
                // · ". Parts that are empty are omitted. Example: an item "song.flac" with
                // DurationText "3:45" gives the formatted size, then "FLAC", then "3:45".
                var parts = new List<string> { Theme.FormatBytes(FileSize) };
                string extension = Path.GetExtension(FileName);
                if (!string.IsNullOrEmpty(extension))
                {
                    parts.Add(extension.TrimStart('.').ToUpperInvariant());
                }
                if (!string.IsNullOrEmpty(DurationText))
                {
                    parts.Add(DurationText);
                }
                if (!string.IsNullOrEmpty(CodecText))
                {
                    parts.Add(CodecText);
                }
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Short badge text for the card. Playing takes priority over every conversion state.
        /// </summary>
        public string StatusText
        {
            get
            {
                // A finished item that is being previewed reads "Playing" rather than "Done".
                if (IsPlaying)
                {
                    return "Playing";
                }
                switch (State)
                {
                    case ItemState.Analyzing:
                        return "Checking…";
                    case ItemState.Converting:
                        // Progress is shown as a whole-number percent. Example: 42 becomes "42%".
                        return Progress.ToString("0") + "%";
                    case ItemState.Done:
                        return "Done";
                    case ItemState.Failed:
                        return "Failed";
                    case ItemState.Canceled:
                        return "Canceled";
                    default:
                        return "Ready";
                }
            }
        }

        /// <summary>
        /// Returns the file's length, or 0 when the file does not exist or cannot be read. SubText
        /// treats 0 as "no size to show".
        /// </summary>
        private static long SafeFileSize(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    internal sealed partial class QualityPreset
    {
        /// <summary>
        /// Label is the list text returned by ToString. Summary is the short form used in the
        /// window's summary line. Arguments are the encoder options, left empty for fixed presets.
        /// </summary>
        public QualityPreset(string label, string summary, string arguments)
        {
            Label = label;
            Summary = summary;
            Arguments = arguments;
        }

        public string Label { get; }
        public string Summary { get; }
        public string Arguments { get; }

        /// <summary>
        /// The quality combo lists the presets themselves, so this text is what the user sees.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    internal sealed partial class OutputFormat
    {
        /// <summary>
        /// A MaxChannels, FixedChannels or FixedSampleRate of 0 means that limit is not applied.
        /// See BuildArguments.
        /// </summary>
        public OutputFormat(string id, string displayName, string extension, string formatName, string codec,
            string extraArguments, int maxChannels, int fixedChannels, int fixedSampleRate, bool lossless,
            IList<QualityPreset> qualities, int defaultQuality)
        {
            Id = id;
            DisplayName = displayName;
            Extension = extension;
            FormatName = formatName;
            Codec = codec;
            ExtraArguments = extraArguments;
            MaxChannels = maxChannels;
            FixedChannels = fixedChannels;
            FixedSampleRate = fixedSampleRate;
            Lossless = lossless;
            Qualities = qualities;
            // Clamps the default into the preset list's range. Example: 7 with five presets
            // becomes 4, and −1 becomes 0.
            DefaultQuality = Math.Max(0, Math.Min(defaultQuality, qualities.Count - 1));
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Extension { get; }
        public string FormatName { get; }
        public string Codec { get; }
        public string ExtraArguments { get; }
        /// <summary>
        /// Assigned after construction by the OutputFormats static constructor.
        /// </summary>
        public string Description { get; internal set; }
        public int MaxChannels { get; }
        public int FixedChannels { get; }
        public int FixedSampleRate { get; }
        public bool Lossless { get; }
        public IList<QualityPreset> Qualities { get; }
        public int DefaultQuality { get; }
        /// <summary>
        /// A single preset means there is nothing to choose, and the window disables the quality
        /// combo.
        /// </summary>
        public bool HasQualityChoice { get { return Qualities.Count > 1; } }
        /// <summary>
        /// Used as the fallback preset when a run starts without a selected quality.
        /// </summary>
        public QualityPreset DefaultPreset { get { return Qualities[DefaultQuality]; } }

        /// <summary>
        /// Builds encoder options in a fixed order: codec, preset arguments, extra arguments,
        /// sample rate, channel count, container. Empty parts are skipped. Example: MP3 at 192 kbps
        /// with a 6-channel source gives "-c:a libmp3lame -b:a 192k -id3v2_version 3 -ac 2 -f mp3".
        /// </summary>
        public string BuildArguments(QualityPreset quality, int sourceChannels)
        {
            var args = new List<string>();
            if (!string.IsNullOrWhiteSpace(Codec))
            {
                args.Add("-c:a " + Codec);
            }
            if (quality != null && !string.IsNullOrWhiteSpace(quality.Arguments))
            {
                args.Add(quality.Arguments);
            }
            if (!string.IsNullOrWhiteSpace(ExtraArguments))
            {
                args.Add(ExtraArguments);
            }
            if (FixedSampleRate > 0)
            {
                args.Add("-ar " + FixedSampleRate);
            }
            // A fixed channel count always wins over the cap, so telephony formats get "-ac 1"
            // whatever the source has.
            if (FixedChannels > 0)
            {
                args.Add("-ac " + FixedChannels);
            }
            else if (MaxChannels > 0 && sourceChannels > MaxChannels)
            {
                // The cap applies only when the source's channel count is known and larger. A
                // sourceChannels of 0 never adds "-ac".
                args.Add("-ac " + MaxChannels);
            }
            if (!string.IsNullOrWhiteSpace(FormatName))
            {
                args.Add("-f " + FormatName);
            }
            // Parts are joined with single spaces, and no quoting is added.
            return string.Join(" ", args);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// The fixed catalogue of output formats, built once. Its order is the order of the format
    /// combo, and its first entry is the window's starting format.
    /// </summary>
    internal static class OutputFormats
    {
        /// <summary>
        /// Shorthand for a preset with an explicit label, summary and argument string.
        /// </summary>
        private static QualityPreset Q(string label, string summary, string arguments)
        {
            return new QualityPreset(label, summary, arguments);
        }

        /// <summary>
        /// A bitrate preset. Example: K(192, "Recommended") gives the label "192 kbps  —
        /// Recommended", the summary "192 kbps" and the arguments "-b:a 192k". The em dash is where
        /// ShortQualityName cuts the label.
        /// </summary>
        private static QualityPreset K(int bitrate, string note)
        {
            return Q(bitrate + " kbps  —  " + note, bitrate + " kbps", "-b:a " + bitrate + "k");
        }

        /// <summary>
        /// Shared preset objects, reused by several formats. Their arguments are empty, so they add
        /// nothing to the command line.
        /// </summary>
        private static readonly QualityPreset Lossless = Fixed("Lossless  —  no quality loss", "Lossless");
        private static readonly QualityPreset Standard = Fixed("Standard  —  fixed", "Standard");
        private static readonly QualityPreset Adpcm = Fixed("ADPCM  —  fixed", "ADPCM");
        private static readonly QualityPreset G711 = Fixed("G.711  —  8 kHz mono", "G.711");

        /// <summary>
        /// Filled in the static constructor and never changed afterwards.
        /// </summary>
        public static readonly IList<OutputFormat> All;

        /// <summary>
        /// Keyed by format Id, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions;

        /// <summary>
        /// A preset with no arguments, for formats whose quality is fixed.
        /// </summary>
        private static QualityPreset Fixed(string label, string summary)
        {
            return Q(label, summary, string.Empty);
        }

        /// <summary>
        /// Takes its arguments in the same order as the OutputFormat constructor.
        /// </summary>
        private static OutputFormat F(string id, string displayName, string extension, string formatName, string codec,
            string extra, int maxChannels, int fixedChannels, int fixedRate, bool lossless,
            QualityPreset[] qualities, int defaultQuality)
        {
            return new OutputFormat(id, displayName, extension, formatName, codec, extra, maxChannels, fixedChannels,
                fixedRate, lossless, qualities, defaultQuality);
        }

        /// <summary>
        /// Builds the catalogue, then attaches descriptions. All must be assigned before the
        /// description loop, which iterates it.
        /// </summary>
        static OutputFormats()
        {
            var formats = new List<OutputFormat>();
            // The default index 2 selects K(192, "Recommended"). The channel cap of 2 turns
            // surround sources into stereo.
            formats.Add(F("mp3", "MP3  (.mp3)", ".mp3", "mp3", "libmp3lame", "-id3v2_version 3", 2, 0, 0, false,
                new[] { K(320, "Best"), K(256, "High"), K(192, "Recommended"), K(128, "Compact"), K(96, "Smallest") }, 2));
            // The preset array is built separately and used only by the M4A AAC entry.
            var aac = new[] { K(320, "Best"), K(256, "High"), K(192, "Recommended"), K(128, "Compact"), K(96, "Smallest") };
            formats.Add(F("m4a_aac", "M4A / AAC  (.m4a)", ".m4a", "mp4", "aac", "-movflags +faststart", 8, 0, 0, false, aac, 2));
            formats.Add(F("m4a_alac", "M4A / ALAC  (.m4a)", ".m4a", "mp4", "alac", "-movflags +faststart", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("wav16", "WAV 16-bit PCM  (.wav)", ".wav", "wav", "pcm_s16le", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  16-bit PCM", "Lossless") }, 0));
            formats.Add(F("wav24", "WAV 24-bit PCM  (.wav)", ".wav", "wav", "pcm_s24le", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  24-bit PCM", "Lossless") }, 0));
            formats.Add(F("wav32f", "WAV 32-bit float  (.wav)", ".wav", "wav", "pcm_f32le", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  32-bit float", "Lossless") }, 0));
            // The mu-law and A-law entries force mono at 8000 Hz. Their single G.711 preset
            // disables the quality combo.
            formats.Add(F("wav_mulaw", "WAV mu-law  (.wav)", ".wav", "wav", "pcm_mulaw", "", 0, 1, 8000, false, new[] { G711 }, 0));
            formats.Add(F("wav_alaw", "WAV A-law  (.wav)", ".wav", "wav", "pcm_alaw", "", 0, 1, 8000, false, new[] { G711 }, 0));
            // The ADPCM entries cap output at 2 channels instead of fixing the channel count.
            formats.Add(F("wav_ima", "WAV IMA ADPCM  (.wav)", ".wav", "wav", "adpcm_ima_wav", "", 2, 0, 0, false, new[] { Adpcm }, 0));
            formats.Add(F("wav_ms", "WAV MS ADPCM  (.wav)", ".wav", "wav", "adpcm_ms", "", 2, 0, 0, false, new[] { Adpcm }, 0));
            formats.Add(F("aiff16", "AIFF 16-bit PCM  (.aiff)", ".aiff", "aiff", "pcm_s16be", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  16-bit PCM", "Lossless") }, 0));
            formats.Add(F("aiff24", "AIFF 24-bit PCM  (.aiff)", ".aiff", "aiff", "pcm_s24be", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  24-bit PCM", "Lossless") }, 0));
            formats.Add(F("aiff_ima", "AIFF IMA ADPCM  (.aiff)", ".aiff", "aiff", "adpcm_ima_qt", "", 2, 0, 0, false, new[] { Adpcm }, 0));
            formats.Add(F("flac", "FLAC  (.flac)", ".flac", "flac", "flac", "-compression_level 5", 8, 0, 0, true, new[] { Lossless }, 0));
            // Vorbis uses quality levels instead of bitrates. The default index 2 selects "-q:a
            // 6".
            formats.Add(F("ogg_vorbis", "Ogg Vorbis  (.ogg)", ".ogg", "ogg", "libvorbis", "", 8, 0,
                0, false, new[] { Q("Quality 10  —  ~500 kbps", "Quality 10", "-q:a 10"),
                Q("Quality 8  —  ~256 kbps", "Quality 8", "-q:a 8"),
                Q("Quality 6  —  ~192 kbps", "Quality 6", "-q:a 6"),
                Q("Quality 5  —  ~160 kbps", "Quality 5", "-q:a 5"),
                Q("Quality 4  —  ~128 kbps", "Quality 4", "-q:a 4") }, 2));
            // Opus presets go down to 64 kbps. The default index 2 selects 128 kbps.
            var opus = new[] { K(256, "Best"), K(192, "High"), K(128, "Recommended"), K(96, "Compact"), K(64, "Voice") };
            formats.Add(F("ogg_opus", "Ogg Opus  (.opus)", ".opus", "opus", "libopus", "-vbr on", 8, 0, 0, false, opus, 2));
            formats.Add(F("ogg_flac", "Ogg FLAC  (.oga)", ".oga", "ogg", "flac", "", 8, 0, 0, true, new[] { Lossless }, 0));
            // Speex is forced to mono at 16000 Hz. The default index 1 selects "-q:a 8".
            formats.Add(F("ogg_speex", "Ogg Speex  (.spx)", ".spx", "spx", "libspeex", "", 0, 1, 16000, false,
                new[] { Q("Quality 10  —  high", "Quality 10", "-q:a 10"),
                Q("Quality 8  —  wideband", "Quality 8", "-q:a 8"),
                Q("Quality 4  —  compact", "Quality 4", "-q:a 4") }, 1));
            formats.Add(F("wma", "WMA  (.wma)", ".wma", "asf", "wmav2", "", 2, 0, 0, false,
                new[] { K(320, "Best"), K(192, "Recommended"), K(128, "Compact"), K(96, "Smallest") }, 1));
            formats.Add(F("aac_adts", "AAC (ADTS)  (.aac)", ".aac", "adts", "aac", "", 8, 0, 0, false, new[] { K(256, "High"), K(192, "Recommended"), K(128, "Compact"), K(96, "Smallest") }, 1));
            formats.Add(F("aac_latm", "AAC (LATM)  (.latm)", ".latm", "latm", "aac", "", 8, 0, 0, false, new[] { K(256, "High"), K(192, "Recommended"), K(128, "Compact"), K(96, "Smallest") }, 1));
            formats.Add(F("mp2", "MP2  (.mp2)", ".mp2", "mp2", "mp2", "", 2, 0, 0, false, new[] { K(384, "Best"), K(256, "High"), K(192, "Recommended"), K(128, "Compact") }, 1));
            formats.Add(F("ac3", "AC-3  (.ac3)", ".ac3", "ac3", "ac3", "", 6, 0, 0, false, new[] { K(640, "Best"), K(448, "High"), K(384, "Recommended"), K(256, "Compact"), K(192, "Smallest") }, 2));
            formats.Add(F("eac3", "E-AC-3  (.eac3)", ".eac3", "eac3", "eac3", "", 6, 0, 0, false, new[] { K(640, "Best"), K(448, "High"), K(384, "Recommended"), K(256, "Compact"), K(192, "Smallest") }, 2));
            // "-strict -2" lets ffmpeg use encoders it marks as experimental.
            formats.Add(F("dts", "DTS  (.dts)", ".dts", "dts", "dca", "-strict -2", 6, 0, 0, false, new[] { K(1536, "Best"), K(1152, "High"), K(768, "Recommended"), K(384, "Compact") }, 2));
            formats.Add(F("truehd", "Dolby TrueHD  (.thd)", ".thd", "truehd", "truehd", "-strict -2", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("mlp", "MLP  (.mlp)", ".mlp", "mlp", "mlp", "-strict -2", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("wavpack", "WavPack  (.wv)", ".wv", "wv", "wavpack", "", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("tta", "TTA  (.tta)", ".tta", "tta", "tta", "", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("caf_pcm", "CAF PCM  (.caf)", ".caf", "caf", "pcm_s16le", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  16-bit PCM", "Lossless") }, 0));
            formats.Add(F("caf_alac", "CAF ALAC  (.caf)", ".caf", "caf", "alac", "", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("au", "AU  (.au)", ".au", "au", "pcm_s16be", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  16-bit PCM", "Lossless") }, 0));
            formats.Add(F("w64", "Wave64  (.w64)", ".w64", "w64", "pcm_s16le", "", 8, 0, 0, true, new[] { Fixed("Lossless  —  16-bit PCM", "Lossless") }, 0));
            // "-rf64 always" writes the RF64 form of WAV even for small files. It shares the
            // ".wav" extension with the other WAV entries.
            formats.Add(F("rf64", "RF64 WAV  (.wav)", ".wav", "wav", "pcm_s16le", "-rf64 always", 8, 0, 0, true, new[] { Fixed("Lossless  —  RF64 PCM", "Lossless") }, 0));
            formats.Add(F("mka_flac", "Matroska Audio / FLAC  (.mka)", ".mka", "matroska", "flac", "", 8, 0, 0, true, new[] { Lossless }, 0));
            formats.Add(F("webm_opus", "WebM Audio / Opus  (.webm)", ".webm", "webm", "libopus", "-vbr on", 8, 0, 0, false, new[] { K(256, "Best"), K(192, "High"), K(128, "Recommended"), K(96, "Compact"), K(64, "Voice") }, 2));
            // The AMR-NB presets use fractional bitrates such as "-b:a 12.2k", written out
            // directly instead of through K.
            formats.Add(F("amr_nb", "AMR-NB  (.amr)", ".amr", "amr", "libopencore_amrnb", "", 0, 1, 8000, false,
                new[] { Q("12.2 kbps  —  Best", "12.2 kbps", "-b:a 12.2k"),
                Q("7.95 kbps  —  Standard", "7.95 kbps", "-b:a 7.95k"),
                Q("4.75 kbps  —  Smallest", "4.75 kbps", "-b:a 4.75k") }, 0));
            formats.Add(F("amr_wb", "AMR-WB  (.awb)", ".awb", "amr", "libvo_amrwbenc", "", 0, 1, 16000, false,
                new[] { Q("23.85 kbps  —  Best", "23.85 kbps", "-b:a 23.85k"),
                Q("12.65 kbps  —  Standard", "12.65 kbps", "-b:a 12.65k") }, 0));
            formats.Add(F("gsm", "GSM 6.10  (.gsm)", ".gsm", "gsm", "libgsm", "", 0, 1, 8000, false, new[] { Standard }, 0));
            formats.Add(F("g722", "G.722  (.g722)", ".g722", "g722", "g722", "", 0, 1, 16000, false, new[] { Standard }, 0));
            formats.Add(F("g723", "G.723.1  (.g723_1)", ".g723_1", "g723_1", "g723_1", "", 0, 1, 8000, false, new[] { Fixed("6.3 kbps  —  fixed", "6.3 kbps") }, 0));
            // Fixed at 2 channels and 48000 Hz, so stereo output is forced regardless of the
            // source.
            formats.Add(F("aptx", "aptX  (.aptx)", ".aptx", "aptx", "aptx", "", 0, 2, 48000, false, new[] { Standard }, 0));
            formats.Add(F("sbc", "SBC  (.sbc)", ".sbc", "sbc", "sbc", "", 0, 2, 48000, false, new[] { Standard }, 0));
            formats.Add(F("adx", "CRI ADX  (.adx)", ".adx", "adx", "adpcm_adx", "", 0, 2, 44100, false, new[] { Standard }, 0));
            formats.Add(F("dfpwm", "DFPWM  (.dfpwm)", ".dfpwm", "dfpwm", "dfpwm", "", 0, 1, 48000, false, new[] { Standard }, 0));
            formats.Add(F("voc", "Creative VOC  (.voc)", ".voc", "voc", "pcm_u8", "", 0, 1, 8000, false, new[] { Standard }, 0));
            formats.Add(F("ra", "RealAudio 1.0  (.ra)", ".ra", "rm", "real_144", "", 0, 1, 8000, false, new[] { Standard }, 0));
            formats.Add(F("mmf", "Yamaha SMAF  (.mmf)", ".mmf", "mmf", "adpcm_yamaha", "", 0, 1, 8000, false, new[] { Standard }, 0));
            formats.Add(F("alp", "LEGO ALP  (.alp)", ".alp", "alp", "adpcm_ima_alp", "", 0, 1, 22050, false, new[] { Standard }, 0));
            formats.Add(F("apm", "Rayman 2 APM  (.apm)", ".apm", "apm", "adpcm_ima_apm", "", 0, 1, 22050, false, new[] { Standard }, 0));
            formats.Add(F("kvag", "KVAG  (.kvag)", ".kvag", "kvag", "adpcm_ima_ssi", "", 0, 1, 22050, false, new[] { Standard }, 0));

            All = formats;
            // Ids not listed here fall back to a generic description in the loop below.
            Descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
{"mp3", "Small files, plays virtually everywhere"},
{"m4a_aac", "High-quality AAC for Apple devices and mobile"},
{"m4a_alac", "Apple Lossless, bit-perfect audio"},
{"wav16", "Uncompressed PCM, ideal for editing"},
{"wav24", "24-bit PCM for mastering and archives"},
{"wav32f", "32-bit float PCM for audio production"},
{"wav_mulaw", "G.711 telephony audio, 8 kHz mono"},
{"wav_alaw", "G.711 telephony audio, 8 kHz mono"},
{"wav_ima", "Compact legacy IMA ADPCM in WAV"},
{"wav_ms", "Microsoft ADPCM for legacy Windows"},
{"aiff16", "Uncompressed Apple audio, studio-ready"},
{"aiff24", "24-bit PCM in an Apple AIFF container"},
{"aiff_ima", "IMA ADPCM in an Apple AIFF container"},
{"flac", "Lossless compression for perfect archives"},
{"ogg_vorbis", "Open format with excellent quality"},
{"ogg_opus", "Best quality per byte, modern codec"},
{"ogg_flac", "Lossless FLAC inside an Ogg container"},
{"ogg_speex", "Speech-optimized open-source codec"},
{"wma", "Windows Media Audio compatibility"},
{"aac_adts", "Raw AAC stream for broadcast and tools"},
{"aac_latm", "LOAS/LATM AAC for broadcast systems"},
{"mp2", "Legacy MPEG Layer II for broadcast"},
{"ac3", "Dolby Digital 5.1 for cinema and TV"},
{"eac3", "Dolby Digital Plus, efficient surround"},
{"dts", "DTS Coherent Acoustics surround"},
{"truehd", "Dolby TrueHD lossless surround"},
{"mlp", "Meridian Lossless Packing"},
{"wavpack", "Lossless WavPack for archival use"},
{"tta", "True Audio lossless compression"},
{"caf_pcm", "Apple Core Audio Format, PCM"},
{"caf_alac", "Apple Lossless inside a CAF container"},
{"au", "Sun/NeXT legacy audio format"},
{"w64", "Sony Wave64 for large PCM files"},
{"rf64", "RF64 WAV for files larger than 4 GB"},
{"mka_flac", "Matroska audio container with FLAC"},
{"webm_opus", "WebM audio container with Opus"},
{"amr_nb", "3GPP narrowband speech for mobile"},
{"amr_wb", "3GPP wideband speech for mobile"},
{"gsm", "GSM 6.10 legacy mobile speech"},
{"g722", "Wideband G.722 telephony audio"},
{"g723", "G.723.1 legacy VoIP speech"},
{"aptx", "Raw Bluetooth aptX audio"},
{"sbc", "Raw Bluetooth SBC audio"},
{"adx", "CRI ADX game audio stream"},
{"dfpwm", "1-bit DFPWM computer audio"},
{"voc", "Creative Sound Blaster VOC audio"},
{"ra", "Legacy RealAudio 1.0 stream"},
{"mmf", "Yamaha SMAF ringtone audio"},
{"alp", "LEGO Racers ALP game audio"},
{"apm", "Rayman 2 APM game audio"},
{"kvag", "Simon & Schuster KVAG game audio"}
};
            foreach (OutputFormat format in All)
            {
                string desc;
                if (Descriptions.TryGetValue(format.Id, out desc))
                {
                    format.Description = desc;
                }
                else
                {
                    // Example of the fallback: an Id missing from the table would get "Audio
                    // format: " followed by its display name.
                    format.Description = "Audio format: " + format.DisplayName;
                }
            }
        }

        /// <summary>
        /// Finds a format by Id, ignoring case, and maps the short ids listed below to the current
        /// ones. A null, blank or unknown id returns null.
        /// </summary>
        public static OutputFormat ById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }
            // Example: "wav" maps to "wav16" and "ogg" to "ogg_vorbis". Ids not in this table are
            // looked up as given. The table is rebuilt on every call.
            Dictionary<string, string> legacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "m4a", "m4a_aac" },
                { "alac", "m4a_alac" },
                { "wav", "wav16" },
                { "aiff", "aiff16" },
                { "ogg", "ogg_vorbis" },
                { "opus", "ogg_opus" },
                { "flac", "flac" },
                { "wma", "wma" }
            };
            string mapped;
            if (legacy.TryGetValue(id, out mapped))
            {
                id = mapped;
            }
            // Takes the first format whose Id matches, ignoring case.
            return All.FirstOrDefault(delegate (OutputFormat f) { return string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase); });
        }
    }

    /// <summary>
    /// The result of one run, read by the window's FinishConversion to set the bar, the colors and
    /// the closing message.
    /// </summary>
    internal sealed class ConversionSummary
    {
        public int Total { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int Canceled { get; set; }
        /// <summary>
        /// When set, this becomes the folder behind the "Open output folder" link. When empty, the
        /// window falls back to the custom folder or the first file's folder.
        /// </summary>
        public string LastOutputFolder { get; set; }
        public string FirstError { get; set; }
        /// <summary>
        /// Decides whether the Canceled count is included in the processed count used for the final
        /// bar percentage.
        /// </summary>
        public bool WasCanceled { get; set; }
    }
}
