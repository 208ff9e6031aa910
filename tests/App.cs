using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WinRansomProtect;

namespace WinRansomProtect.Tests
{
    // Test helper: starts Form1 as Program.Main does, reaches its private members and answers its message boxes
    public static class App
    {
        public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinRansomProtect");
        public static string StubState => Environment.GetEnvironmentVariable("WRP_STUB_STATE");
        public static readonly List<string> Dialogs = new List<string>();
        public static DialogResult Answer = DialogResult.Yes;
        // Answers for particular message box captions, before Answer
        public static readonly Dictionary<string, DialogResult> Answers = new Dictionary<string, DialogResult>();
        private static System.Windows.Forms.Timer _answerer;

        public static Form1 Start(bool fresh = true)
        {
            // Background threads of the last form may still be writing there: try again for a while
            for (int i = 0; fresh && Directory.Exists(DataDir); i++)
                try { Directory.Delete(DataDir, true); } catch (IOException) when (i < 20) { Thread.Sleep(100); }
            Dialogs.Clear();
            // Windows an earlier test left open, such as alert popups still sliding, belong to that run
            foreach (var left in Application.OpenForms.Cast<Form>().ToList()) left.Dispose();
            Answer = DialogResult.Yes;
            Answers.Clear();
            if (_answerer == null)
            {
                _answerer = new System.Windows.Forms.Timer { Interval = 50 };
                _answerer.Tick += (s, e) => AnswerDialogs();
                _answerer.Start();
            }
            // Each start stands for a new run of the program: write out and drop Mono's per-process
            // registry key cache, which a new process would not have (Windows has none)
            if (typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")?
                .GetField("dir_to_handler", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) is System.Collections.Hashtable cache)
                lock (cache)
                {
                    foreach (var handler in cache.Values.Cast<object>().ToList())
                        handler.GetType().GetMethod("Flush", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(handler, null);
                    cache.Clear();
                }
            var form = new Form1();
            form.Show();
            Pump(300);
            return form;
        }

        public static void Close(Form1 form)
        {
            if (Get<bool>(form, "_isRunning")) Call(form, "btnStopProtect_Click", null, null);
            Answer = DialogResult.Yes;
            form.Close();
            form.Dispose();
            Pump(100);
        }

        // Message boxes are modal; their loop pumps this timer, which records and answers them
        private static void AnswerDialogs()
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;
                Dialogs.Add(box.Text + ": " + text);
                var buttons = Controls(box).OfType<Button>().ToList();
                var answer = Answers.TryGetValue(box.Text, out var a) ? a : Answer;
                // Mono's message box buttons carry no DialogResult of their own: match their text too
                (buttons.FirstOrDefault(b => b.DialogResult == answer || b.Text.Replace("&", "") == answer.ToString()) ?? buttons.First()).PerformClick();
            }
        }

        // Whether the log holds the text, written or still waiting in the aggregation cache
        public static bool Logged(Form1 form, string text)
        {
            lock (Get<object>(form, "_logLock"))
                return Get<System.Collections.IDictionary>(form, "_logAggregationCache").Keys.Cast<string>().Any(k => k.Contains(text))
                    || Get<List<LogEntry>>(form, "_logEntries").Any(e => e.Message.Contains(text));
        }

        // The alert popups ShowAlertPopup has open
        public static IEnumerable<Form> Popups =>
            Application.OpenForms.Cast<Form>().Where(f => f.TopMost && f.Size == new System.Drawing.Size(420, 130)).ToList();

        public static IEnumerable<Control> Controls(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        // Sets or clears a file attribute such as +i (immutable, which Linux refuses to change even for root); false where the file system refuses
        public static bool Chattr(string flag, string path)
        {
            using (var p = System.Diagnostics.Process.Start("chattr", $"{flag} \"{path}\"")) { p.WaitForExit(); return p.ExitCode == 0; }
        }

        public static void Pump(int ms = 100)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) { if (DateTime.Now > end) return false; Pump(50); }
            return true;
        }

        private static MemberInfo Member(object o, string name) =>
            o.GetType().GetMember(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).First();

        public static T Get<T>(object o, string name)
        {
            var m = Member(o, name);
            return (T)(m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o));
        }

        public static void Set(object o, string name, object value)
        {
            var m = Member(o, name);
            if (m is FieldInfo f) f.SetValue(o, value); else ((PropertyInfo)m).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == name && m.GetParameters().Length == (args?.Length ?? 0)).Invoke(o, args);
    }
}
