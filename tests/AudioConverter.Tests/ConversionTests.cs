/*
 * Drives whole conversion batches through the main window and checks the files left on disk, each
 * item's state and the status text. Each test gets its own temporary folder from Ui.TempDir, and
 * Dispose removes it along with everything the engine wrote there. Private lists and controls are
 * read by field name through Ui, so renaming those fields in MainForm breaks these tests. Ui.Start
 * must come before Ui.Convert or Ui.PumpUntil, because the form's awaited work only resumes while
 * this thread pumps messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AudioConverter.Tests
{
    /// <summary>
    /// The jobs that run the engine: its stand-in from stubs/ffmpeg is embedded in the build, and
    /// Explorer's stand-in is found on PATH.
    /// </summary>
    public sealed class ConversionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes into a folder that no
        /// other test sees.
        /// </summary>
        private readonly string _dir = Ui.TempDir();

        public void Dispose()
        {
            // The delete is recursive, so outputs, logs and any temp copies written into the
            // folder go with it.
            Directory.Delete(_dir, true);
        }

        private string InDir(string name)
        {
            return Path.Combine(_dir, name);
        }

        private static AudioItem Item(MainForm form, int index)
        {
            return Ui.Field<List<AudioItem>>(form, "_items")[index];
        }

        private static FileCard Card(MainForm form, int index)
        {
            return Ui.Field<List<FileCard>>(form, "_cards")[index];
        }

        private static string Head(string path, int count)
        {
            // Reads the whole file but decodes only its first count bytes, which is enough to
            // compare a format's leading signature.
            return Encoding.ASCII.GetString(File.ReadAllBytes(path).Take(count).ToArray());
        }

        [Fact]
        public void Convert_WritesEachFormatBesideTheSourceUnderAFreeName()
        {
            // One second of audio converts quickly, which keeps the pumped waits short.
            string wav = Ui.Wav(InDir("a.wav"), 1);
            byte[] original = File.ReadAllBytes(wav);
            using (MainForm form = Ui.Start(wav))
            {
                Ui.Convert(form);
                Assert.Equal(ItemState.Done, Item(form, 0).State);
                // No output folder has been chosen, so the output lands next to its source under
                // the format's extension.
                Assert.Equal(InDir("a.mp3"), Item(form, 0).OutputPath);
                Assert.Equal("ID3", Head(InDir("a.mp3"), 3));
                Assert.Equal("Done — 1 file converted.", Ui.Status(form));
                Assert.Equal("100%", Ui.Field<Label>(form, "_progressLabel").Text);

                Ui.Field<ComboBox>(form, "_formatCombo").SelectedItem = OutputFormats.ById("flac");
                Ui.Convert(form);
                Assert.Equal("fLaC", Head(InDir("a.flac"), 4));
                // a.flac now exists, so converting the same item again takes the next free name
                // instead of overwriting it.
                Ui.Convert(form);
                Assert.Equal(InDir("a (converted).flac"), Item(form, 0).OutputPath);
            }
            // These checks run after the form is disposed. Converting must leave the source
            // byte-for-byte intact, and no dot-prefixed partial file may remain.
            Assert.Equal(original, File.ReadAllBytes(wav));
            Assert.Empty(Directory.GetFiles(_dir, ".*"));

            // A bare file name is read from the current directory, where its output goes too.
            string cwd = Environment.CurrentDirectory;
            // The current directory is process-wide, so the finally block restores it and later
            // tests resolve relative paths as before.
            Environment.CurrentDirectory = _dir;
            try
            {
                ConversionRequest request = new ConversionRequest { Items = new List<AudioItem> { new AudioItem(0, "a.wav") }, Format = OutputFormats.ById("ogg_opus") };
                // The engine is called without the form and with no progress sink. Result blocks
                // until the batch ends, and one success means the output was written into the
                // current directory.
                Assert.Equal(1, new ConversionEngine().ConvertAsync(request, null, CancellationToken.None).Result.Succeeded);
                Assert.Equal("OggS", Head(InDir("a.opus"), 4));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void Failures_AreReportedPerFileAndShownOnClick()
        {
            string gone = Ui.Wav(InDir("gone.wav"), 1);
            string text = InDir("notes.txt");
            File.WriteAllText(text, "not audio");
            using (MainForm form = Ui.Start(gone, text))
            {
                // The file is deleted after it is queued, so its absence is only discovered when
                // the batch runs.
                File.Delete(gone);
                Ui.Convert(form);
                Assert.Equal("File not found.", Item(form, 0).Error);
                Assert.Equal(ItemState.Failed, Item(form, 1).State);
                Assert.Equal("Unsupported or damaged audio file.", Item(form, 1).Error);
                Assert.Equal("Conversion failed — click a failed file for details.", Ui.Status(form));

                // Slot -1 clicks the card's left edge rather than a button. On a failed card that
                // opens a message box, which the answer closes.
                Form box = Ui.Answer(() => Ui.ClickCard(Card(form, 1), -1), shown => shown.Close());
                Assert.Equal("Conversion failed", box.Text);
            }
        }

        [Fact]
        public void Cancel_ByEscapeOrByClosingTheWindow_KillsTheEngineAndRemovesItsPartialFile()
        {
            // 900 seconds of audio keeps the conversion running long enough to cancel it part-way.
            string wav = Ui.Wav(InDir("long.wav"), 900);
            MainForm form = Ui.Start(wav);
            Ui.Click(Ui.Field<AccentButton>(form, "_convertButton"));
            // While it runs, the engine writes to a dot-prefixed name in the source folder, so
            // waiting for that file shows the conversion has really started.
            Ui.PumpUntil(() => Directory.GetFiles(_dir, ".long.*").Length > 0);
            // Escape is fed through the form's key handling with an empty message, as a key press
            // would be.
            Ui.Call(form, "ProcessCmdKey", new Message(), Keys.Escape);
            Ui.PumpUntil(() => !Ui.Field<bool>(form, "_isConverting"));
            Assert.Equal(ItemState.Canceled, Item(form, 0).State);
            Assert.Equal("Canceled — 0 of 1 files converted.", Ui.Status(form));
            Assert.Empty(Directory.GetFiles(_dir, ".long.*"));

            Ui.Click(Ui.Field<AccentButton>(form, "_convertButton"));
            Ui.PumpUntil(() => Directory.GetFiles(_dir, ".long.*").Length > 0);
            // Closing during a batch asks for confirmation. Clicking Yes cancels the batch and
            // lets the window close, which disposes it, so the form needs no using block.
            Form question = Ui.Answer(form.Close, box => box.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick());
            Assert.NotNull(question);
            Assert.True(form.IsDisposed);
            Assert.Empty(Directory.GetFiles(_dir, ".long.*"));
            // After this cancel, neither the partial file nor a finished output is left.
            Assert.False(File.Exists(InDir("long.mp3")));
        }

        [Fact]
        public void Preview_PlaysADecodedCopyAndStopDeletesIt()
        {
            using (MainForm form = Ui.Start(Ui.Wav(InDir("a.wav"), 2)))
            {
                Ui.Convert(form);
                // Slot 2 is the card's play button, which is usable only after the item has
                // converted.
                Ui.ClickCard(Card(form, 0), 2);
                Ui.PumpUntil(() => Ui.Status(form).StartsWith("Playing"));
                string copy = Ui.Field<string>(form, "_playbackTempFile");
                // The copy is a WAV under a 32-hex-digit name, so each playback gets its own temp
                // file.
                Assert.Matches(@"play-[0-9a-f]{32}\.wav$", copy);
                Assert.Equal("RIFF", Head(copy, 4));
                Assert.True(Item(form, 0).IsPlaying);

                // A second click on the same button turns playback off, and stopping deletes the
                // copy straight away.
                Ui.ClickCard(Card(form, 0), 2);
                Assert.False(Item(form, 0).IsPlaying);
                Assert.False(File.Exists(copy));
                Assert.Equal("Playback stopped.", Ui.Status(form));
            }
        }

        [Fact]
        public void ShowOutput_AsksExplorerForTheFileAndTheFolder()
        {
            string log = InDir("explorer.log");
            // The Explorer requests made below are expected to show up as lines in this file, one
            // per request.
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            using (MainForm form = Ui.Start(Ui.Wav(InDir("a.wav"), 1)))
            {
                Ui.Convert(form);
                // Slot 1 asks Explorer to select the converted file, and the folder link then asks
                // it to open the folder.
                Ui.ClickCard(Card(form, 0), 1);
                Ui.PumpUntil(() => File.Exists(log));
                Ui.Click(Ui.Field<LinkLabel>(form, "_openFolderLink"));
                // The launches do not finish synchronously, so each one is awaited by polling the
                // log for its line.
                Ui.PumpUntil(() => File.ReadAllLines(log).Length == 2);
            }
            Assert.Equal(new[] { "explorer: select file " + InDir("a.mp3"), "explorer: open folder " + _dir }, File.ReadAllLines(log));
        }
    }
}
