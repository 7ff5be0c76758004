using System;
using System.IO;
using System.Linq;
using System.Reflection;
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

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, Members).Invoke(target, args);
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
            using (Timer timer = new Timer { Interval = 150 })
            {
                timer.Tick += delegate
                {
                    Form modal = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                    if (modal == null) return;
                    timer.Stop();
                    seen = modal;
                    answer(modal);
                };
                timer.Start();
                open();
            }
            return seen;
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "afc-tests", Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
