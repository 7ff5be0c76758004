/*
 * Checks the main window's queue and settings without running a conversion. It covers adding files
 * from the command line, a folder or a drop, removing them, and choosing format, quality and
 * output folder, plus opening About. Forms are built with the constructor alone, so nothing waits
 * on pumped messages except where Ui.Answer handles a modal dialog. The queued files are never
 * decoded here, and each test instance owns a temp folder that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AudioConverter.Tests
{
    public sealed class MainFormTests : IDisposable
    {
        private readonly string _dir = Ui.TempDir();

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string Touch(string name)
        {
            string path = Path.Combine(_dir, name);
            // 64 bytes gives a known size, which the card's sub text then shows as 64 B.
            File.WriteAllBytes(path, new byte[64]);
            return path;
        }

        private static List<FileCard> Cards(MainForm form)
        {
            return Ui.Field<List<FileCard>>(form, "_cards");
        }

        [Fact]
        public void Start_QueuesCommandLineFilesAndTheMediaFilesOfAFolder()
        {
            // A folder argument is expanded to the media files inside it.
            string folder = Directory.CreateDirectory(Path.Combine(_dir, "more")).FullName;
            Touch("more/c.FLAC");
            Touch("more/notes.txt");
            using (MainForm form = new MainForm(new[] { Touch("a.wav"), Touch("b.mp3"), folder }))
            {
                // Command-line order is kept and the folder's files follow. The extension match
                // ignores case, so c.FLAC is taken, while notes.txt is left out.
                Assert.Equal(new[] { "a.wav", "b.mp3", "c.FLAC" }, Cards(form).Select(c => c.Item.FileName));
                Assert.Equal("Added 3 files.", Ui.Status(form));
                Assert.Equal("3 files", Ui.Field<Label>(form, "_queueCount").Text);
                // The sub text opens with the size, followed by the upper-case extension.
                Assert.Equal("64 B · WAV", Cards(form)[0].Item.SubText);
            }
        }

        [Fact]
        public void DroppedDuplicatesAndMissingPaths_AreSkipped()
        {
            string a = Touch("a.wav");
            using (MainForm form = new MainForm(new[] { a }))
            {
                // Calls the drop handler as Windows would, with a file-drop payload holding the
                // given paths.
                Action<string[]> drop = delegate(string[] paths)
                {
                    DataObject data = new DataObject(DataFormats.FileDrop, paths);
                    Ui.Call(form, "DragDropHandler", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                };
                // a is already queued and gone.wav does not exist, so nothing is added.
                drop(new[] { a, Path.Combine(_dir, "gone.wav") });
                Assert.Equal("No new files were added.", Ui.Status(form));
                // An empty drop has its own message, distinct from a drop whose paths were all
                // skipped.
                drop(new string[0]);
                Assert.Equal("No files were found.", Ui.Status(form));
                string b = Touch("b.wav");
                // A duplicate inside one drop counts once, and an already queued path is skipped,
                // so only b is added.
                drop(new[] { b, b, a });
                Assert.Equal("Added 1 file.", Ui.Status(form));
                Assert.Equal(new[] { "a.wav", "b.wav" }, Cards(form).Select(c => c.Item.FileName));
            }
        }

        [Fact]
        public void RemoveButtonAndClearAll_EmptyTheQueue()
        {
            using (MainForm form = new MainForm(new[] { Touch("a.wav"), Touch("b.wav") }))
            {
                FileCard first = Cards(form)[0];
                // Slot 0 is the card's remove button. Clicking it disposes the card and takes its
                // item out of _items.
                Ui.ClickCard(first, 0);
                Assert.True(first.IsDisposed);
                Assert.Equal(new[] { "b.wav" }, Ui.Field<List<AudioItem>>(form, "_items").Select(i => i.FileName));
                Assert.Equal("File removed.", Ui.Status(form));
                // A count of one takes the singular noun.
                Assert.Equal("1 file", Ui.Field<Label>(form, "_queueCount").Text);

                // Clearing empties both lists and returns the window to its empty state, with the
                // convert button disabled.
                Ui.Click(Ui.Field<LinkLabel>(form, "_clearLink"));
                Assert.Empty(Cards(form));
                Assert.Empty(Ui.Field<List<AudioItem>>(form, "_items"));
                Assert.Equal("Add audio files to get started.", Ui.Field<Label>(form, "_summaryLabel").Text);
                AccentButton convert = Ui.Field<AccentButton>(form, "_convertButton");
                Assert.Equal("Add files to convert", convert.Text);
                Assert.False(convert.Enabled);
            }
        }

        [Fact]
        public void FormatAndQualityChoice_SetSummaryAndButtonText()
        {
            using (MainForm form = new MainForm(new[] { Touch("a.wav"), Touch("b.wav") }))
            {
                ComboBox formats = Ui.Field<ComboBox>(form, "_formatCombo");
                ComboBox qualities = Ui.Field<ComboBox>(form, "_qualityCombo");
                Label summary = Ui.Field<Label>(form, "_summaryLabel");
                AccentButton convert = Ui.Field<AccentButton>(form, "_convertButton");
                // The combo has one entry per catalogued format.
                Assert.Equal(51, formats.Items.Count);
                // MP3 is the default format with its 192 kbps preset, and the summary joins count,
                // format and quality.
                Assert.Equal("2 files  ·  MP3  ·  192 kbps", summary.Text);

                // Index 0 of the MP3 presets is 320 kbps.
                qualities.SelectedIndex = 0;
                Assert.Equal("2 files  ·  MP3  ·  320 kbps", summary.Text);

                // A single preset locks the quality combo, and its Summary stands in the line.
                formats.SelectedItem = OutputFormats.ById("flac");
                Assert.Equal("2 files  ·  FLAC  ·  Lossless", summary.Text);
                Assert.Equal("Convert to FLAC", convert.Text);
                Assert.False(qualities.Enabled);
                Assert.Equal("Lossless compression for perfect archives", Ui.Field<Label>(form, "_formatDescription").Text);

                // Each format starts at its own default preset.
                formats.SelectedItem = OutputFormats.ById("m4a");
                // The 320 kbps choice made for MP3 is not carried over. M4A opens at 192 kbps, and
                // its quality can be chosen again.
                Assert.Equal("2 files  ·  M4A  ·  192 kbps", summary.Text);
                Assert.True(qualities.Enabled);
            }
        }

        [Fact]
        public void OutputFolder_ChosenInTheBrowserThenResetToTheSourceFolder()
        {
            // With no arguments the queue starts empty.
            using (MainForm form = new MainForm())
            {
                Label label = Ui.Field<Label>(form, "_outputPathLabel");
                Assert.Equal("Same folder as each original file", label.Text);
                // The browse button opens a modal folder dialog, and the answer picks its first
                // root node and accepts.
                Ui.Answer(() => Ui.Click(Ui.Field<SoftButton>(form, "_browseFolder")), delegate(Form dialog)
                {
                    TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                    tree.SelectedNode = tree.Nodes[0];
                    dialog.AcceptButton.PerformClick();
                });
                // The label now shows the chosen absolute folder, which is also stored as the
                // custom output folder.
                Assert.True(Path.IsPathRooted(label.Text));
                Assert.Equal(label.Text, Ui.Field<string>(form, "_customOutputFolder"));
                LinkLabel reset = Ui.Field<LinkLabel>(form, "_resetFolder");
                // Reset is enabled only while a custom folder is set, and using it returns both
                // the label and the button to their start state.
                Assert.True(reset.Enabled);

                Ui.Click(reset);
                Assert.Equal("Same folder as each original file", label.Text);
                Assert.False(reset.Enabled);
            }
        }

        [Fact]
        public void About_OpensFromTheHeaderAndEscapeClosesIt()
        {
            using (MainForm form = new MainForm())
            {
                // Escape is passed to the dialog's key handling, which closes it.
                Form shown = Ui.Answer(() => Ui.Click(Ui.Field<SoftButton>(form, "_aboutButton")),
                    dialog => Ui.Call(dialog, "ProcessDialogKey", Keys.Escape));
                Assert.IsType<AboutDialog>(shown);
                Assert.Equal("About AFC NXT - Audio Files Converter", shown.Text);
                // One button serves as both accept and cancel, so Enter and Escape both close the
                // dialog.
                Assert.Same(shown.CancelButton, shown.AcceptButton);
                Assert.True(shown.IsDisposed);
            }
        }
    }
}
