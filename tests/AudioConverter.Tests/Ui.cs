using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test drives WinForms windows, which share one display and one message queue.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioConverter.Tests
{
    /// <summary>
    /// Reaches the form's private members the way its own event handlers do.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Members).GetValue(target);
        }

        /// <summary>
        /// Calls an instance member, or a static one when target is a Type.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, Members).Invoke(target is Type ? null : target, args);
        }

        public static string Status(MainForm form)
        {
            return Field<Label>(form, "_statusLabel").Text;
        }

        /// <summary>
        /// What a mouse click on the control does: LinkClicked for links, Click for the rest.
        /// </summary>
        public static void Click(Control control)
        {
            LinkLabel link = control as LinkLabel;
            if (link != null) Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
            else typeof(Control).GetMethod("OnClick", Members).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Runs open, which shows a modal window, and hands that window to answer once it is up.
        /// Returns the window that was answered.
        /// </summary>
        public static Form Answer(Action open, Action<Form> answer)
        {
            Form seen = null;
            Exception failure = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 })
            {
                timer.Tick += delegate
                {
                    Form modal = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                    if (modal == null) return;
                    timer.Stop();
                    seen = modal;
                    // A failure here would otherwise leave the window open and the test hanging.
                    try { answer(modal); }
                    catch (Exception ex) { failure = ex; modal.Close(); }
                };
                timer.Start();
                open();
            }
            if (failure != null) throw failure;
            return seen;
        }

        /// <summary>
        /// Opens the main window as Program does, on a thread that pumps its own messages, so the
        /// form's awaits and progress reports come back to it.
        /// </summary>
        public static MainForm Start(params string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MainForm form = new MainForm(args);
            form.Show();
            return form;
        }

        public static void PumpUntil(Func<bool> done)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(timer.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The convert button's click, pumped until the batch has ended.
        /// </summary>
        public static void Convert(MainForm form)
        {
            Click(Field<AccentButton>(form, "_convertButton"));
            PumpUntil(() => !Field<bool>(form, "_isConverting"));
        }

        /// <summary>
        /// A left click at the centre of the card's button in the given slot (0 remove, 1 open,
        /// 2 play), or on the card's left edge for slot -1.
        /// </summary>
        public static void ClickCard(FileCard card, int slot)
        {
            Rectangle r = slot < 0 ? new Rectangle(0, 0, 8, 8) : (Rectangle)Call(card, "ButtonRect", slot);
            Call(card, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
        }

        /// <summary>
        /// A 16-bit mono 8 kHz sine WAV of the given length.
        /// </summary>
        public static string Wav(string path, int seconds)
        {
            int samples = 8000 * seconds;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + samples * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                w.Write(16000);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples * 2);
                for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / 8000) * 8000));
            }
            return path;
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "afc-tests", Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
