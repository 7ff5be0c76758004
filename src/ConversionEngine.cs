/*
 * Converts a batch of audio files by running an external ffmpeg executable twice per file: once to
 * probe the input's stream details and once to encode it, with per-file and overall progress sent
 * through an IProgress callback. ConvertAsync moves the work onto a thread-pool task. ConvertCore
 * validates the request and gets the executable from FfmpegLocator. For each item it checks that
 * the input exists, parses the probe's stderr, chooses a free output name, encodes into a hidden
 * temporary file and renames it into place. RunProcess runs both ffmpeg calls, watching the token
 * and an optional timeout. The returned summary counts successes, failures and cancellations and
 * keeps the first error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AudioConverter
{
    /// <summary>
    /// Holds no instance state; only the static compiled regexes below are shared.
    /// </summary>
    internal sealed class ConversionEngine
    {
        /// <summary>
        /// Reads the 'Duration: H:MM:SS.ss' line that ffmpeg prints for an input. For example
        /// 'Duration: 00:03:25.40' gives groups 00, 03 and 25.40, which Probe turns into 0*3600 +
        /// 3*60 + 25.4 = 205.4 seconds.
        /// </summary>
        private static readonly Regex DurationRegex = new Regex(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the first audio stream line. Group 1 is the codec description up to the first
        /// comma, group 2 is the sample rate in Hz, and group 3 is the channel layout text such as
        /// 'stereo' or '3 channels'. The lazy '.*?' skips stream details that come before 'Audio:'.
        /// </summary>
        private static readonly Regex AudioRegex = new Regex(@"Stream #\d+:\d+.*?Audio:\s*([^,\r\n]+),\s*(\d+)\s*Hz,\s*([^,\r\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Fallback for layouts written as a count, so '3 channels' gives 3.
        /// </summary>
        private static readonly Regex ChannelsRegex = new Regex(@"(\d+)\s+channels", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// What Probe pulls out of ffmpeg's stderr. Channels starts at 2, the same value
        /// ParseChannels falls back to, and is only used when HasAudio is true.
        /// </summary>
        private sealed class ProbeResult
        {
            public bool HasAudio { get; set; }
            public string Error { get; set; }
            public string CodecText { get; set; }
            public string DurationText { get; set; }
            public double DurationSeconds { get; set; }
            public int Channels { get; set; } = 2;
        }
        /// <summary>
        /// Result of RunProcess. When Canceled or TimedOut is set, the process was killed, ExitCode
        /// may be -1, and Stderr holds only what was captured before the kill.
        /// </summary>
        private sealed class ProcessOutcome
        {
            public int ExitCode { get; set; }
            public bool Canceled { get; set; }
            public bool TimedOut { get; set; }
            public string Stderr { get; set; }
        }

        /// <summary>
        /// The task is started with the token, so a token already canceled gives a canceled task
        /// without running ConvertCore. Once running, cancellation ends either in a summary with
        /// WasCanceled set or in an OperationCanceledException thrown between items.
        /// </summary>
        public Task<ConversionSummary> ConvertAsync(ConversionRequest request, IProgress<ConversionUpdate> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => ConvertCore(request, progress, cancellationToken), cancellationToken);
        }

        private ConversionSummary ConvertCore(ConversionRequest request, IProgress<ConversionUpdate> progress, CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.Items == null || request.Items.Count == 0) throw new ArgumentException("No files were provided.");
            if (request.Format == null) throw new ArgumentException("No output format was selected.");
            // A missing quality falls back to the format's default preset, and this value is
            // written back into the caller's request object.
            if (request.Quality == null) request.Quality = request.Format.DefaultPreset;

            var summary = new ConversionSummary { Total = request.Items.Count };
            if (progress != null) progress.Report(ConversionUpdate.Global("Starting the audio engine…"));

            // The executable is resolved or extracted before any file is touched, and its status
            // messages are forwarded as global updates. If it cannot be prepared, the exception
            // ends the whole conversion.
            string ffmpeg = FfmpegLocator.EnsureFfmpeg(delegate(string message) { if (progress != null) progress.Report(ConversionUpdate.Global(message)); });

            for (int i = 0; i < request.Items.Count; i++)
            {
                // Checked only between items, so cancellation at this point throws out of
                // ConvertCore instead of returning a summary. Cancellation during a probe or an
                // encode is reported through the summary instead.
                token.ThrowIfCancellationRequested();
                AudioItem item = request.Items[i];
                // Items already finished in any state; this is the base for the overall
                // percentage. With 10 items and 3 finished, the bar starts this item at 30%.
                int completedBefore = summary.Succeeded + summary.Failed + summary.Canceled;

                // A missing input fails without launching ffmpeg. Only the first error of the
                // batch is kept in FirstError.
                if (!File.Exists(item.InputPath))
                {
                    summary.Failed++;
                    if (summary.FirstError == null) summary.FirstError = "File not found.";
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Failed, Percent = 0, Error = "File not found.", OverallPercent = Overall(completedBefore, 0, summary.Total), Completed = completedBefore, Total = summary.Total });
                    continue;
                }

                if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Analyzing, Percent = 0, OverallPercent = Overall(completedBefore, 0, summary.Total), Completed = completedBefore, Total = summary.Total });

                ProbeResult probe;
                try
                {
                    // Probe throws OperationCanceledException if the token fires during the probe,
                    // and InvalidOperationException on its 30-second timeout. The handlers below
                    // turn these into a stop of the batch or a per-file failure.
                    probe = Probe(ffmpeg, item.InputPath, token);
                }
                catch (OperationCanceledException)
                {
                    summary.Canceled++;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Canceled, Percent = 0, Error = "Conversion canceled.", OverallPercent = Overall(completedBefore, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    summary.WasCanceled = true;
                    // Cancellation stops the whole batch, and the remaining items get no update of
                    // their own.
                    break;
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string clean = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = clean;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Failed, Percent = 0, Error = clean, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    continue;
                }

                // When no audio stream matched, Probe has already derived a reason from stderr.
                // The generic text only covers a null reason.
                if (!probe.HasAudio)
                {
                    summary.Failed++;
                    string reason = probe.Error ?? "This file does not contain an audio stream.";
                    if (summary.FirstError == null) summary.FirstError = reason;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Failed, Percent = 0, Error = reason, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    continue;
                }

                string outputDirectory;
                try
                {
                    // An empty output folder means writing next to the input. An input path with
                    // no directory part falls back to the current directory. CreateDirectory does
                    // nothing if the folder exists, and any exception from these steps becomes a
                    // per-file failure.
                    outputDirectory = string.IsNullOrWhiteSpace(request.OutputFolder) ? Path.GetDirectoryName(item.InputPath) : request.OutputFolder;
                    if (string.IsNullOrWhiteSpace(outputDirectory)) outputDirectory = Environment.CurrentDirectory;
                    Directory.CreateDirectory(outputDirectory);
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string reason = "Cannot write to the output folder: " + CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = reason;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Failed, Percent = 0, Error = reason, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    continue;
                }

                // A new reserved set is passed each time, so the name is checked only against
                // files on disk and the input path. Names chosen for earlier items in this batch
                // are not part of the check.
                string desiredOutput = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                // Encoding writes to a dot-prefixed name with 8 random hex characters, such as
                // '.song.1a2b3c4d.mp3' for a desired 'song.mp3'. A partial file therefore never
                // sits under the final name.
                string tempOutput = Path.Combine(outputDirectory, "." + Path.GetFileNameWithoutExtension(desiredOutput) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + request.Format.Extension);

                // This Converting update carries the probed codec, duration and channel count
                // along with the planned output path.
                if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Converting, Percent = 0, OutputPath = desiredOutput, CodecText = probe.CodecText, DurationText = probe.DurationText, DurationSeconds = probe.DurationSeconds, Channels = probe.Channels, OverallPercent = Overall(completedBefore, 0, summary.Total), Completed = completedBefore, Total = summary.Total });

                try
                {
                    string args = BuildArguments(item.InputPath, tempOutput, request.Format, request.Quality, probe.Channels);
                    double duration = probe.DurationSeconds;
                    // Only changes in the integer percent are reported, so a stream of progress
                    // lines produces at most about a hundred updates per file.
                    int lastPercent = -1;
                    // A timeout of 0 means the encode has no time limit. The callback runs on the
                    // thread that reads ffmpeg's stdout, so it only reads captured locals and
                    // reports progress.
                    ProcessOutcome outcome = RunProcess(ffmpeg, args, token, 0, delegate(string line)
                    {
                        double seconds;
                        // A percentage is computed only when the probed duration is over 0.2 s,
                        // which avoids dividing by zero for unknown or very short durations.
                        if (TryParseProgress(line, out seconds) && duration > 0.2)
                        {
                            // Capped at 99 so that 100 is left for the Done state after the
                            // rename. For example, 61.5 s into a 205.4 s file gives round(29.94) =
                            // 30.
                            int percent = (int)Math.Max(0, Math.Min(99, Math.Round((seconds / duration) * 100.0)));
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Converting, Percent = percent, OverallPercent = Overall(completedBefore, percent, summary.Total), Completed = completedBefore, Total = summary.Total });
                            }
                        }
                        else if (line.StartsWith("progress=end", StringComparison.OrdinalIgnoreCase) && lastPercent != 99)
                        {
                            // ffmpeg's closing 'progress=end' line raises the bar to 99 when the
                            // reported output time never came close to the probed duration.
                            lastPercent = 99;
                            if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Converting, Percent = 99, OverallPercent = Overall(completedBefore, 99, summary.Total), Completed = completedBefore, Total = summary.Total });
                        }
                    });

                    // A killed encode is turned into the same exception that the cancellation
                    // handler below catches.
                    if (outcome.Canceled) throw new OperationCanceledException(token);
                    // Exit code zero is not enough on its own: a missing or empty temp file also
                    // counts as failure, and the message is taken from stderr.
                    if (outcome.ExitCode != 0 || !File.Exists(tempOutput) || new FileInfo(tempOutput).Length == 0)
                        throw new InvalidOperationException(DescribeConversionFailure(outcome.Stderr, outcome.TimedOut));

                    try
                    {
                        // File.Move throws IOException if the destination already exists, for
                        // example when something created it during the encode. A fresh unique name
                        // is then computed and the move is tried once more. A second failure goes
                        // to the general handler, which deletes the temp file.
                        File.Move(tempOutput, desiredOutput);
                    }
                    catch (IOException)
                    {
                        string finalOutput = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        File.Move(tempOutput, finalOutput);
                        desiredOutput = finalOutput;
                    }
                    summary.Succeeded++;
                    // Set only while null, so it holds the folder of the first item that
                    // succeeded.
                    if (summary.LastOutputFolder == null) summary.LastOutputFolder = outputDirectory;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Done, Percent = 100, OutputPath = desiredOutput, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                }
                catch (OperationCanceledException)
                {
                    // On cancellation or failure only the temp file is removed; finished outputs
                    // of earlier items stay.
                    TryDelete(tempOutput);
                    summary.Canceled++;
                    summary.WasCanceled = true;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Canceled, Percent = 0, Error = "Conversion canceled.", OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    break;
                }
                catch (Exception ex)
                {
                    TryDelete(tempOutput);
                    summary.Failed++;
                    string reason = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = reason;
                    if (progress != null) progress.Report(new ConversionUpdate { Index = item.Index, State = ItemState.Failed, Percent = 0, Error = reason, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                }
            }

            if (summary.WasCanceled)
            {
                // Makes sure a canceled run reports at least one canceled item.
                summary.Canceled = Math.Max(summary.Canceled, 1);
            }
            // The last update has no item index and marks the end of the batch. A run that was not
            // canceled always reports 100% even if items failed, while a canceled run reports only
            // the finished share.
            if (progress != null) progress.Report(new ConversionUpdate { OverallPercent = summary.WasCanceled ? Overall(summary.Succeeded + summary.Failed + summary.Canceled, 0, summary.Total) : 100, Completed = summary.Succeeded + summary.Failed + summary.Canceled, Total = summary.Total });
            return summary;
        }

        /// <summary>
        /// Counts each file as 100 points: (completed*100 + current percent) / total, rounded and
        /// clamped to 0..100. For example, 2 of 4 done with the third at 50% gives 250/4 = 62.5,
        /// which Math.Round's default to-even rounding makes 62. A total of zero or less gives 0.
        /// </summary>
        private static int Overall(int completedFiles, int currentPercent, int total)
        {
            if (total <= 0) return 0;
            double value = ((completedFiles * 100.0) + Math.Max(0, Math.Min(100, currentPercent))) / total;
            return (int)Math.Max(0, Math.Min(100, Math.Round(value)));
        }

        /// <summary>
        /// Maps only the first audio stream, copies global metadata, and drops chapters, video,
        /// subtitles and data streams. It asks for key=value progress on stdout with the stats line
        /// turned off, which is what TryParseProgress reads. -y lets ffmpeg overwrite the output
        /// path, and the format adds codec options from the preset and the probed channel count.
        /// </summary>
        private static string BuildArguments(string input, string output, OutputFormat format, QualityPreset quality, int channels)
        {
            var args = new StringBuilder();
            args.Append("-hide_banner -nostdin -y ");
            args.Append("-i ").Append(Quote(input)).Append(' ');
            args.Append("-map 0:a:0 -map_metadata 0 -map_chapters -1 -vn -sn -dn ");
            args.Append(format.BuildArguments(quality, channels)).Append(' ');
            args.Append("-progress pipe:1 -nostats ");
            args.Append(Quote(output));
            return args.ToString();
        }

        /// <summary>
        /// Runs ffmpeg with an input and no output. ffmpeg prints the stream summary to stderr and
        /// exits with an error, so the exit code is ignored and only the text is parsed. The probe
        /// may run for at most 30 seconds.
        /// </summary>
        private static ProbeResult Probe(string ffmpeg, string input, CancellationToken token)
        {
            var probe = new ProbeResult();
            string args = "-hide_banner -nostdin -i " + Quote(input);
            ProcessOutcome outcome = RunProcess(ffmpeg, args, token, 30000, null);
            if (outcome.Canceled) throw new OperationCanceledException(token);
            if (outcome.TimedOut) throw new InvalidOperationException("Timed out while reading this file.");
            string text = outcome.Stderr ?? string.Empty;

            Match duration = DurationRegex.Match(text);
            if (duration.Success)
            {
                int hours = int.Parse(duration.Groups[1].Value, CultureInfo.InvariantCulture);
                int minutes = int.Parse(duration.Groups[2].Value, CultureInfo.InvariantCulture);
                double seconds = double.Parse(duration.Groups[3].Value, CultureInfo.InvariantCulture);
                probe.DurationSeconds = (hours * 3600d) + (minutes * 60d) + seconds;
                probe.DurationText = Theme.FormatDuration(probe.DurationSeconds);
            }

            Match audio = AudioRegex.Match(text);
            if (audio.Success)
            {
                probe.HasAudio = true;
                string codec = audio.Groups[1].Value.Trim();
                // Drops parenthesised detail after the codec name, so 'aac (LC)' becomes 'AAC'.
                // Because cut must be above 0, a description that starts with ' (' is kept whole.
                int cut = codec.IndexOf(" (", StringComparison.Ordinal);
                if (cut > 0) codec = codec.Substring(0, cut);
                probe.CodecText = codec.ToUpperInvariant();
                probe.Channels = ParseChannels(audio.Groups[3].Value);
            }
            else
            {
                probe.HasAudio = false;
                probe.Error = DescribeProbeFailure(text);
            }
            return probe;
        }

        /// <summary>
        /// Named layouts are matched as substrings first, so '5.1(side)' returns 6. Then an 'N
        /// channels' count is tried. Anything unrecognised, or a count of zero, becomes 2.
        /// </summary>
        private static int ParseChannels(string value)
        {
            string lower = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (lower.Contains("mono")) return 1;
            if (lower.Contains("stereo")) return 2;
            if (lower.Contains("5.1")) return 6;
            if (lower.Contains("7.1")) return 8;
            if (lower.Contains("quad")) return 4;
            Match m = ChannelsRegex.Match(lower);
            int parsed;
            if (m.Success && int.TryParse(m.Groups[1].Value, out parsed) && parsed > 0) return parsed;
            return 2;
        }

        /// <summary>
        /// Maps common ffmpeg and operating-system error phrases in stderr to short messages by
        /// substring, and the first match wins. Text that matches nothing gets a generic message.
        /// </summary>
        private static string DescribeProbeFailure(string text)
        {
            string lower = (text ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("no such file") || lower.Contains("cannot find the file")) return "File not found.";
            if (lower.Contains("permission denied") || lower.Contains("access is denied")) return "Access denied while reading this file.";
            if (lower.Contains("invalid data found") || lower.Contains("moov atom not found") || lower.Contains("could not find codec parameters")) return "Unsupported or damaged audio file.";
            if (lower.Contains("no audio") || lower.Contains("does not contain any stream")) return "This file does not contain an audio stream.";
            return "This file does not contain a readable audio stream.";
        }

        /// <summary>
        /// A timeout takes priority over stderr. Otherwise blank lines and 'frame=' progress lines
        /// are dropped, and the last line holding an error keyword is used, or else the last line
        /// of all. For example, 'Invalid argument' followed by a plain info line gives 'Invalid
        /// argument'.
        /// </summary>
        private static string DescribeConversionFailure(string stderr, bool timedOut)
        {
            if (timedOut) return "The conversion timed out.";
            var lines = (stderr ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).Where(l => !l.StartsWith("frame=", StringComparison.OrdinalIgnoreCase)).ToList();
            var important = lines.Where(l => l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.IndexOf("unable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.IndexOf("unsupported", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.IndexOf("cannot", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            string reason = important.Count > 0 ? important[important.Count - 1] : (lines.Count > 0 ? lines[lines.Count - 1] : null);
            if (string.IsNullOrWhiteSpace(reason)) reason = "The converter could not produce a valid output file.";
            return CleanError(reason);
        }

        /// <summary>
        /// Flattens the message to one line and caps it at 320 characters. Longer text keeps its
        /// first 317 characters plus an ellipsis. Empty or whitespace input gives a generic
        /// message.
        /// </summary>
        private static string CleanError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "Conversion failed.";
            string cleaned = message.Replace("\r", " ").Replace("\n", " ").Trim();
            if (cleaned.Length > 320) cleaned = cleaned.Substring(0, 317) + "…";
            return cleaned;
        }

        /// <summary>
        /// Accepts the three time keys ffmpeg writes with -progress. out_time_us and out_time_ms
        /// are both divided by one million, so 61500000 gives 61.5 s. out_time tries the fixed
        /// 'hh:mm:ss.ffffff' form and then general TimeSpan parsing. A value such as 'N/A' returns
        /// false; a negative time returns true, and the caller clamps it to 0.
        /// </summary>
        private static bool TryParseProgress(string line, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrEmpty(line)) return false;

            if (line.StartsWith("out_time_us=", StringComparison.Ordinal))
            {
                long us;
                if (long.TryParse(line.Substring("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                {
                    seconds = us / 1000000.0;
                    return true;
                }
            }
            else if (line.StartsWith("out_time_ms=", StringComparison.Ordinal))
            {
                long value;
                if (long.TryParse(line.Substring("out_time_ms=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    seconds = value / 1000000.0;
                    return true;
                }
            }
            else if (line.StartsWith("out_time=", StringComparison.Ordinal))
            {
                string value = line.Substring("out_time=".Length).Trim();
                TimeSpan span;
                if (TimeSpan.TryParseExact(value, @"hh\:mm\:ss\.ffffff", CultureInfo.InvariantCulture, out span) ||
                    TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out span))
                {
                    seconds = span.TotalSeconds;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries 'name.ext', then 'name (converted).ext', then 'name (2).ext', 'name (3).ext' and
        /// so on. It skips any candidate that exists, is reserved, or resolves to the input itself,
        /// so converting song.mp3 to mp3 in its own folder gives 'song (converted).mp3'. The chosen
        /// path is added to reserved. A file can still appear before the move, which is why the
        /// caller retries.
        /// </summary>
        private static string GetUniqueOutputPath(string inputPath, string outputDirectory, string extension, HashSet<string> reserved)
        {
            string baseName = Path.GetFileNameWithoutExtension(inputPath);
            string candidate = Path.Combine(outputDirectory, baseName + extension);
            string inputFull = Path.GetFullPath(inputPath);

            if (SamePath(candidate, inputFull) || File.Exists(candidate) || reserved.Contains(candidate))
                candidate = Path.Combine(outputDirectory, baseName + " (converted)" + extension);

            int suffix = 2;
            while (File.Exists(candidate) || reserved.Contains(candidate) || SamePath(candidate, inputFull))
            {
                candidate = Path.Combine(outputDirectory, baseName + " (" + suffix + ")" + extension);
                suffix++;
            }

            reserved.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Compares full paths without regard to case; any path error counts as different.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash for the
        /// process command line. A null value becomes an empty quoted argument.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Reads both redirected streams asynchronously, then polls every 100 ms for exit,
        /// cancellation or the timeout; a timeoutMs of 0 or less means no limit. Cancellation or
        /// timeout kills the process, sets the matching flag and leaves the loop. stdout lines go
        /// to the callback, and stderr is collected under a lock because its event fires on another
        /// thread.
        /// </summary>
        private static ProcessOutcome RunProcess(string executable, string arguments, CancellationToken token, int timeoutMs, Action<string> stdoutLine)
        {
            var outcome = new ProcessOutcome();
            var stderr = new StringBuilder();
            var gate = new object();
            var info = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.CurrentDirectory
            };

            using (var process = new Process { StartInfo = info, EnableRaisingEvents = false })
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null && stdoutLine != null) stdoutLine(e.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (gate)
                    {
                        stderr.AppendLine(e.Data);
                        // Bounds memory: once the buffer passes 262,144 characters, the oldest
                        // 131,072 are dropped, so the tail where ffmpeg prints its errors
                        // survives.
                        if (stderr.Length > 262144) stderr.Remove(0, 131072);
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Stopwatch timer = Stopwatch.StartNew();
                bool exited = false;
                while (!exited)
                {
                    if (token.IsCancellationRequested)
                    {
                        TryKill(process);
                        outcome.Canceled = true;
                        break;
                    }
                    if (timeoutMs > 0 && timer.ElapsedMilliseconds > timeoutMs)
                    {
                        TryKill(process);
                        outcome.TimedOut = true;
                        break;
                    }
                    exited = process.WaitForExit(100);
                }
                // After a normal exit, the parameterless WaitForExit also waits for the redirected
                // streams to drain, so all stdout callbacks and stderr lines are in before the
                // text is read. A killed process gets only a bounded 1.5 s wait.
                if (!exited) process.WaitForExit(1500);
                else process.WaitForExit();

                // A process that has not exited, or whose exit code cannot be read, reports -1.
                try { outcome.ExitCode = process.HasExited ? process.ExitCode : -1; } catch { outcome.ExitCode = -1; }
                lock (gate) { outcome.Stderr = stderr.ToString(); }
            }
            return outcome;
        }

        /// <summary>
        /// Kills the process only if it is still running and waits up to 1.5 s. Errors, such as the
        /// process exiting in between, are swallowed.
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
        /// Best-effort removal of a temp output, and any error is ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
