using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QUARIRIX;
using TestEra;
using Xunit;

// The board stand-in and the program's state are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MDUpdate.Tests
{
    /// <summary>
    /// A board folder for the link library's stand-in, named by ERADLL_BOARD while it lives.
    /// </summary>
    sealed class Board : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "md-board-" + Guid.NewGuid().ToString("N"));

        public Board(string version)
        {
            Directory.CreateDirectory(Dir);
            Version = version;
            Answering = true;
            Environment.SetEnvironmentVariable("ERADLL_BOOT_S", "0.3");
        }

        public string Version { set { File.WriteAllText(Path.Combine(Dir, "version"), value + "\n"); } }

        public bool Answering { set { Environment.SetEnvironmentVariable("ERADLL_BOARD", value ? Dir : Dir + "-gone"); } }

        public void Write(int address, byte[] data) { File.WriteAllBytes(Path.Combine(Dir, address + ".bin"), data); }

        public byte[] Read(int address) { return File.ReadAllBytes(Path.Combine(Dir, address + ".bin")); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ERADLL_BOARD", null);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Builds Form1 as Program does and reaches its private parts.
    /// </summary>
    static class Rig
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static Form1 last;

        /// <summary>
        /// A new Form1 as at a fresh start: no link yet and no user block read. The one opened
        /// before is disposed, so its timer ticks no more.
        /// </summary>
        public static Form1 Open()
        {
            if (last != null)
                last.Dispose();
            eradll.fLink = false;
            eradll.user = default(eradll.userdata);
            return last = new Form1();
        }

        public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }

        public static void Set(object o, string name, object value) { o.GetType().GetField(name, Any).SetValue(o, value); }

        public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, Any).Invoke(o, args); }

        public static void Tick(Form1 form) { Call(form, "timer1_Tick", null, EventArgs.Empty); }

        /// <summary>
        /// Ticks, as the timer does, until the named sequence is idle again.
        /// </summary>
        public static void RunSequence(Form1 form, string phase)
        {
            for (int n = 0; n < 600 && Get<short>(form, phase) != -1; n++)
            {
                Tick(form);
                Thread.Sleep(20);
            }
            Assert.Equal(-1, Get<short>(form, phase));
        }

        public static byte[] Resource(string name)
        {
            Type resources = typeof(Form1).Assembly.GetType("MDUpdate.Properties.Resources");
            return (byte[])resources.GetProperty(name, Any).GetValue(null);
        }

        /// <summary>
        /// Runs action and answers each message box it opens with answer; returns their texts.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action action)
        {
            var texts = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    texts.Add(Get<string>(box, "msgbox_text"));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return texts;
        }
    }
}
