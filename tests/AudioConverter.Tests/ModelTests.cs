/*
 * Checks the format catalog and the per-item display text without the engine or a window. The
 * argument rows pin the exact order of options a format emits. The item test walks one AudioItem
 * through every state to check the card's two text lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AudioConverter.Tests
{
    public sealed class ModelTests
    {
        [Theory]
        // A source with more channels than the cap is mixed down; one within it keeps its layout.
        [InlineData("mp3", 2, 6, "-c:a libmp3lame -b:a 192k -id3v2_version 3 -ac 2 -f mp3")]
        [InlineData("mp3", 0, 2, "-c:a libmp3lame -b:a 320k -id3v2_version 3 -f mp3")]
        // A fixed preset adds nothing, and fixed rate and channels win over the source.
        [InlineData("wav_mulaw", 0, 2, "-c:a pcm_mulaw -ar 8000 -ac 1 -f wav")]
        // No preset at all adds no quality option either.
        [InlineData("ogg_vorbis", -1, 1, "-c:a libvorbis -f ogg")]
        public void BuildArguments_KeepsItsFixedOrder(string id, int preset, int channels, string expected)
        {
            // A preset of -1 passes no quality at all, and channels is the source's channel count.
            OutputFormat format = OutputFormats.ById(id);
            // In row one, preset 2 is 192 kbps and 6 source channels exceed the cap of 2, so -ac 2
            // goes in before -f. In row two, 2 channels need no -ac.
            Assert.Equal(expected, format.BuildArguments(preset < 0 ? null : format.Qualities[preset], channels));
        }

        [Theory]
        [InlineData("M4A", "m4a_aac")]
        [InlineData("OGG_OPUS", "ogg_opus")]
        [InlineData("nope", null)]
        [InlineData("  ", null)]
        public void ById_MapsLegacyIdsAndIgnoresCase(string id, string expected)
        {
            // Upper-case legacy ids such as M4A resolve to the current id, while unknown or blank
            // ids give null.
            OutputFormat format = OutputFormats.ById(id);
            Assert.Equal(expected, format == null ? null : format.Id);
        }

        [Fact]
        public void Catalog_HasFiftyOneFormatsEachWithItsOwnDescription()
        {
            // Ids are counted once each, so a duplicated entry would bring the count below 51.
            Assert.Equal(51, OutputFormats.All.Select(f => f.Id).Distinct().Count());
            // No format falls back to a generic description.
            Assert.DoesNotContain(OutputFormats.All, f => f.Description.StartsWith("Audio format: "));
        }

        [Fact]
        public void SubTextAndStatusText_FollowTheState()
        {
            string dir = Ui.TempDir();
            string output = Path.Combine(dir, "a.mp3");
            File.WriteAllBytes(output, new byte[2048]);
            // The file does not exist, so its size reads 0 B.
            AudioItem item = new AudioItem(0, Path.Combine(dir, "missing.wav"));
            item.DurationText = "0:03";
            item.CodecText = "PCM_S16LE";
            Assert.Equal("0 B · WAV · 0:03 · PCM_S16LE", item.SubText);
            Assert.Equal("Ready", item.StatusText);

            item.State = ItemState.Analyzing;
            Assert.Equal("Reading audio information…", item.SubText);
            Assert.Equal("Checking…", item.StatusText);

            item.State = ItemState.Converting;
            item.Progress = 42;
            Assert.StartsWith("0 B · WAV", item.SubText);
            // Once an output path is set during conversion, the sub text switches to the target's
            // name.
            item.OutputPath = output;
            Assert.Equal("→ a.mp3", item.SubText);
            Assert.Equal("42%", item.StatusText);

            item.State = ItemState.Done;
            // The 2048-byte output is shown as 2.0 KB.
            Assert.Equal("→ a.mp3 · 2.0 KB", item.SubText);
            Assert.Equal("Done", item.StatusText);
            // Playing takes precedence over Done in the status.
            item.IsPlaying = true;
            Assert.Equal("Playing", item.StatusText);
            item.IsPlaying = false;

            item.State = ItemState.Failed;
            Assert.Equal("Conversion failed", item.SubText);
            // Without an error the sub text is generic; once an error is set, that text is shown
            // instead.
            item.Error = "File not found.";
            Assert.Equal("File not found.", item.SubText);
            Assert.Equal("Failed", item.StatusText);

            item.State = ItemState.Canceled;
            Assert.Equal("Conversion canceled", item.SubText);
            Assert.Equal("Canceled", item.StatusText);
            Directory.Delete(dir, true);
        }
    }
}
