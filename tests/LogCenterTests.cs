/*
 * Exercises the log center of Form1 through the App test helpers. Each test starts the form and
 * drives it by clicking buttons or by calling its private methods by name. It then checks the tab
 * text boxes and the protect.log and harden.log files in App.DataDir. The helpers open the log
 * page, switch tabs, add a Warning entry under a chosen category and count matching lines in a
 * file. Every test closes its form in a finally block, so a failed assertion does not leave a
 * window open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WinRansomProtect.Tests
{
    public class LogCenterTests
    {
        /// <summary>
        /// Both paths are expression-bodied, so they are rebuilt from App.DataDir on each access.
        /// </summary>
        private static string ProtectLog => Path.Combine(App.DataDir, "protect.log");
        private static string HardenLog => Path.Combine(App.DataDir, "harden.log");

        private static Form1 OpenLogPage(bool fresh = true)
        {
            var form = App.Start(fresh);
            App.Get<Button>(form, "btnLog").PerformClick();
            return form;
        }

        private static void ShowTab(Form1 form, string tab) =>
            App.Get<TabControl>(form, "tabLogControl").SelectedTab = App.Get<TabPage>(form, tab);

        private static void Add(Form1 form, string category, string message) =>
            App.Call(form, "AddLogEntry", new LogEntry { Timestamp = DateTime.Now, Level = Form1.LogLevel.Warning, Category = category, Message = message });

        /// <summary>
        /// Returns 0 instead of throwing while the file does not exist yet, so it can be polled
        /// inside WaitFor before the first flush. It counts matching lines, not occurrences.
        /// </summary>
        private static int Count(string file, string text) => File.Exists(file) ? File.ReadAllLines(file).Count(l => l.Contains(text)) : 0;

        [Fact]
        public void EntriesShowInTheirTabsAggregatedAndReachTheirFiles()
        {
            var form = OpenLogPage();
            try
            {
                // Three identical protect messages must collapse into one line tagged x3, both in
                // the text box and in protect.log, where the later count of exactly 1 confirms it.
                for (int i = 0; i < 3; i++) App.Call(form, "AddProtectLog", "Blocked repeated.exe", Form1.LogLevel.Warning);
                App.Call(form, "AddHardenLog", "Hardened port 445", Form1.LogLevel.Info);
                var protectBox = App.Get<TextBox>(form, "txtProtectLog");
                Assert.True(App.WaitFor(() => protectBox.Text.Contains("[Warning x3] Blocked repeated.exe")), protectBox.Text);
                Assert.DoesNotContain("Hardened port 445", protectBox.Text);
                ShowTab(form, "tabHardenLog");
                Assert.Contains("[Info] Hardened port 445", App.Get<TextBox>(form, "txtHardenLog").Text);
                Assert.True(App.WaitFor(() => Count(ProtectLog, "[Warning x3] Blocked repeated.exe") == 1 && Count(HardenLog, "Hardened port 445") == 1));
                // The harden message must be routed to harden.log only.
                Assert.Equal(0, Count(ProtectLog, "Hardened port 445"));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void RestartShowsStoredEntriesWithoutWritingThemAgain()
        {
            App.Close(App.Start());
            // The stored lines use Critical and an aggregated "Info x2" level. The assertions
            // below expect both back as plain [Info] with their original timestamps, so the level
            // shown after a restart is not taken from the file.
            File.WriteAllLines(ProtectLog, new[] { "[2024-05-01 10:00:00] [Critical] Blocked stored.exe", "[2024-05-01 10:00:05] [Info x2] Stored twice" });
            var form = OpenLogPage(fresh: false);
            try
            {
                var text = App.Get<TextBox>(form, "txtProtectLog").Text;
                Assert.Contains("[2024-05-01 10:00:00] [Info] Blocked stored.exe", text);
                Assert.Contains("[2024-05-01 10:00:05] [Info] Stored twice", text);
                Add(form, "Protect", "Logged after restart");
                Assert.True(App.WaitFor(() => Count(ProtectLog, "Logged after restart") == 1));
                // A count of exactly 1 for each stored line shows that the new entry is appended
                // without re-saving the entries loaded at start.
                Assert.Equal(1, Count(ProtectLog, "Blocked stored.exe"));
                Assert.Equal(1, Count(ProtectLog, "Stored twice"));
            }
            finally { App.Close(form); }
        }

        // A repeat that comes after the aggregation window but before the first entry was flushed
        // still keeps that first entry.
        [Fact]
        public void RepeatAfterTheWindowKeepsTheFirstEntry()
        {
            var form = App.Start();
            try
            {
                // Each cache value holds a count, the first occurrence and a level. The seed is
                // written under the form's _logLock so it does not race the form's own logging.
                var cache = App.Get<Dictionary<string, (int Count, DateTime FirstOccurrence, Form1.LogLevel Level)>>(form, "_logAggregationCache");
                lock (App.Get<object>(form, "_logLock"))
                    cache["Protect|Late repeat|Info"] = (1, DateTime.Now.AddMilliseconds(-5050), Form1.LogLevel.Info);
                App.Call(form, "AddProtectLog", "Late repeat", Form1.LogLevel.Info);
                Assert.Single(App.Get<List<LogEntry>>(form, "_logEntries"), e => e.Message == "Late repeat" && !e.IsAggregated);
            }
            finally { App.Close(form); }
        }

        /// <summary>
        /// Text export must start with the formatted Warning line, and CSV export with a header
        /// row. The message holds a quote and a comma to exercise escaping.
        /// </summary>
        [Theory]
        [InlineData(false, "[Warning] Copied \"a,b\"")]
        [InlineData(true, "Timestamp,Level,Category,Message")]
        public void ExportWritesTheCurrentTab(bool csv, string firstLine)
        {
            var form = OpenLogPage();
            string file = Path.Combine(App.DataDir, csv ? "export.csv" : "export.txt");
            try
            {
                Add(form, "Protect", "Copied \"a,b\"");
                Add(form, "Harden", "Not exported");
                // Dialog.Answering fills the save dialog with the target path while ExportLog
                // runs. The Protect tab is current, so only the Protect entry may appear in the
                // file.
                Dialog.Answering(f => Dialog.File(f, file), () => App.Call(form, "ExportLog", csv));
                var lines = File.ReadAllLines(file);
                Assert.Contains(App.Dialogs, d => d.Contains("Export successful"));
                Assert.EndsWith(firstLine, lines[0]);
                // In CSV every field is quoted and inner quotes are doubled, so Copied "a,b"
                // becomes "Copied ""a,b""" and the comma stays inside one field.
                if (csv) Assert.EndsWith("\"Warning\",\"Protect\",\"Copied \"\"a,b\"\"\"", lines[1]);
                Assert.DoesNotContain(lines, l => l.Contains("Not exported"));

                // A file that cannot be written (immutable, which Linux refuses even to root) is reported
                if (App.Chattr("+i", file))
                    try
                    {
                        // The second export targets the same path, which is now immutable, so it
                        // must raise an error dialog. The chattr -i call in finally makes the file
                        // writable and removable again.
                        Dialog.Answering(f => Dialog.File(f, file), () => App.Call(form, "ExportLog", csv));
                        Assert.Contains(App.Dialogs, d => d.StartsWith("Error: Export failed"));
                    }
                    finally { App.Chattr("-i", file); }
            }
            finally { App.Close(form); }
        }

        /// <summary>
        /// Yes must empty the protect text box and delete protect.log, and No must leave both. With
        /// either answer the harden tab and harden.log stay untouched.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void ClearEmptiesTheCurrentTabAndItsFileOnly(DialogResult answer)
        {
            App.Close(App.Start());
            File.WriteAllLines(ProtectLog, new[] { "[2024-05-01 10:00:00] [Info] Protect entry to clear" });
            File.WriteAllLines(HardenLog, new[] { "[2024-05-01 10:00:00] [Info] Harden entry kept" });
            var form = OpenLogPage(fresh: false);
            try
            {
                // App.Answer is the reply the helpers give to the confirmation prompt raised by
                // btnClearLog.
                App.Answer = answer;
                App.Get<Button>(form, "btnClearLog").PerformClick();
                bool cleared = answer == DialogResult.Yes;
                Assert.Equal(cleared, App.Get<TextBox>(form, "txtProtectLog").Text.Length == 0);
                Assert.Equal(cleared, !File.Exists(ProtectLog));
                Assert.True(File.Exists(HardenLog));
                ShowTab(form, "tabHardenLog");
                Assert.Contains("Harden entry kept", App.Get<TextBox>(form, "txtHardenLog").Text);
            }
            finally { App.Close(form); }
        }
    }
}
