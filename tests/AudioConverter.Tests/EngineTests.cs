/*
 * Calls ConversionEngine's private static helpers directly by name through Ui.Call, checking
 * output naming, probing, channel parsing, progress parsing and the wording of failures. Each
 * theory row pairs a raw input with the value the helper must return. Only Probe runs the engine
 * executable; the other helpers work on strings alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace AudioConverter.Tests
{
    public sealed class EngineTests
    {
        /// <summary>
        /// The arguments travel as an object array, so a parameter count or type mismatch fails at
        /// run time rather than at build.
        /// </summary>
        private static object Engine(string name, params object[] args)
        {
            return Ui.Call(typeof(ConversionEngine), name, args);
        }

        [Fact]
        public void UniqueOutputPath_NeverTakesTheInputAnExistingFileOrAReservedName()
        {
            string dir = Ui.TempDir();
            string input = Path.Combine(dir, "song.mp3");
            File.WriteAllText(input, "x");
            // The set is shared across calls the way one batch shares it, and its names compare
            // without regard to case.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> next = ext => Path.GetFileName((string)Engine("GetUniqueOutputPath", input, dir, ext, reserved));

            Assert.Equal("song.flac", next(".flac"));
            // The name just handed out is reserved for the rest of the batch.
            Assert.Equal("song (converted).flac", next(".flac"));
            // The input itself is skipped, and so is a file already there.
            File.WriteAllText(Path.Combine(dir, "song (converted).mp3"), "x");
            // song.mp3 is the input itself and song (converted).mp3 already exists, so the
            // numbered form is next.
            Assert.Equal("song (2).mp3", next(".mp3"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Probe_ReadsDurationCodecAndChannelsFromTheEngine()
        {
            string dir = Ui.TempDir();
            string wav = Ui.Wav(Path.Combine(dir, "a.wav"), 2);
            // EnsureFfmpeg(null) supplies the engine path that Probe runs against the file.
            object probe = Engine("Probe", FfmpegLocator.EnsureFfmpeg(null), wav, CancellationToken.None);
            Assert.True(Ui.Field<bool>(probe, "<HasAudio>k__BackingField"));
            // The duration is compared to two decimal places, since the reported value may carry
            // rounding.
            Assert.Equal(2.0, Ui.Field<double>(probe, "<DurationSeconds>k__BackingField"), 2);
            Assert.Equal("0:02", Ui.Field<string>(probe, "<DurationText>k__BackingField"));
            Assert.Equal("PCM_S16LE", Ui.Field<string>(probe, "<CodecText>k__BackingField"));
            // Ui.Wav writes a single channel, so one channel is expected.
            Assert.Equal(1, Ui.Field<int>(probe, "<Channels>k__BackingField"));
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("mono", 1)]
        [InlineData("5.1(side)", 6)]
        [InlineData("7.1", 8)]
        [InlineData("quad", 4)]
        [InlineData("3 channels", 3)]
        [InlineData("downmix", 2)]
        public void ParseChannels_KnowsLayoutsAndCounts(string layout, int channels)
        {
            // Named layouts map to their counts, a leading number is taken as the count, and an
            // unrecognised word such as downmix gives 2.
            Assert.Equal(channels, Engine("ParseChannels", layout));
        }

        [Theory]
        [InlineData("a.wav: No such file or directory", "File not found.")]
        [InlineData("a.wav: Permission denied", "Access denied while reading this file.")]
        [InlineData("a.txt: Invalid data found when processing input", "Unsupported or damaged audio file.")]
        [InlineData("Output file #0 does not contain any stream", "This file does not contain an audio stream.")]
        [InlineData("Stream #0:0: Video: png", "This file does not contain a readable audio stream.")]
        public void ProbeFailure_NamesTheReason(string stderr, string reason)
        {
            // Each row is a fragment of the engine's error output and the message shown to the
            // user for it.
            Assert.Equal(reason, Engine("DescribeProbeFailure", stderr));
        }

        [Theory]
        [InlineData("out_time_us=1500000", true, 1.5)]
        // out_time_ms carries microseconds too.
        [InlineData("out_time_ms=2500000", true, 2.5)]
        [InlineData("out_time=00:01:02.500000", true, 62.5)]
        [InlineData("out_time=N/A", false, 0)]
        [InlineData("progress=continue", false, 0)]
        public void ProgressLines_GiveSecondsDone(string line, bool parsed, double seconds)
        {
            // The second element receives the out value, since reflection copies out parameters
            // back into the argument array.
            object[] args = { line, 0.0 };
            Assert.Equal(parsed, Ui.Call(typeof(ConversionEngine), "TryParseProgress", args));
            // Row one gives 1500000 microseconds, which is 1.5 s. Row three gives 1 minute 2.5
            // seconds, which is 62.5 s. Lines without a time return false and leave 0.
            Assert.Equal(seconds, (double)args[1], 3);
        }

        [Theory]
        [InlineData("Input #0\nframe=  1 fps\nUnknown encoder 'x'\nConversion failed!\nExiting normally", false, "Conversion failed!")]
        [InlineData("Input #0\nsome last words\n", false, "some last words")]
        [InlineData("", false, "The converter could not produce a valid output file.")]
        [InlineData("Error while decoding", true, "The conversion timed out.")]
        public void ConversionFailure_PrefersTheLastErrorLine(string stderr, bool timedOut, string reason)
        {
            // In row one, the trailing line with no error in it is passed over in favour of
            // Conversion failed!. With no error line, the last non-empty line is used; empty
            // output gets a generic message, and a timeout wins over any output.
            Assert.Equal(reason, Engine("DescribeConversionFailure", stderr, timedOut));
        }

        [Fact]
        public void LongErrors_KeepTheirFirst317CharactersAndAnEllipsis()
        {
            // 400 characters become 317 plus a single ellipsis character, 318 in all.
            Assert.Equal(new string('e', 317) + "…", Engine("CleanError", new string('e', 400)));
        }
    }
}
