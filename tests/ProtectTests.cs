/*
 * Runs Form1's real-time file protection against files and folders in the user's home. Open cleans
 * Desktop, Downloads and the quarantine and points the quarantine path into home. StartProtected
 * then picks a plan and rules and starts protection, waiting for "File monitoring active". Each
 * test writes, renames or creates files or processes, then checks results through quarantine
 * contents, log lines, counters, dialogs and private fields read with App.Get. Some tests call
 * ArchiveFileEvent directly so a rule runs without depending on watcher timing. Every test closes
 * its form in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WinRansomProtect.Tests
{
    // Real-time file protection: start/stop, plans, file rules, quarantine, trusted zone, settings
    public class ProtectTests
    {
        /// <summary>
        /// These rule texts must match the checkbox text exactly, because Rule finds boxes by their
        /// Text. Each is used under Custom with only that rule checked.
        /// </summary>
        private const string Cloud = "Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)";
        private const string DiskWrites = "Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)";
        private const string Locking = "Block programs locking a large number of files (may cause false positives, enable cautiously)";
        private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static string Desktop => Path.Combine(Home, "Desktop");
        private static string Quarantine => Path.Combine(Home, "Quarantine");
        // An unsigned PE header that IsSuspiciousPE passes (PE at 0x40, four sections), for files of 50 KB
        private const string Pe = "MZ                                                          @\0\0\0PE\0\0\0\0\u0004\0";

        /// <summary>
        /// Returns Home joined with the parts, emptied and then created again, so each test starts
        /// with an empty folder.
        /// </summary>
        private static string Folder(params string[] parts)
        {
            string dir = Path.Combine(new[] { Home }.Concat(parts).ToArray());
            Clean(dir);
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A file still being quarantined by the last test may vanish or appear meanwhile
        private static void Clean(string dir)
        {
            // Gives up after 5 tries, pumping 500 ms between them. If the folder still exists
            // afterwards, the caller's CreateDirectory simply keeps it.
            for (int i = 0; i < 5 && Directory.Exists(dir); i++)
                try { Directory.Delete(dir, true); } catch (IOException) { App.Pump(500); }
        }

        private static Form1 Open()
        {
            // The rules run on the thread pool and block in /proc scans: no waiting for it to grow
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            // Desktop and Downloads are emptied before the form starts, so its watchers see only
            // this test's files.
            Folder("Desktop"); Folder("Downloads");
            Clean(Quarantine);
            var form = App.Start();
            // Set after start, so the quarantine lands in the folder that Open just cleaned and
            // that InQuarantine reads.
            App.Get<AppConfig>(form, "Config").QuarantinePath = Quarantine;
            return form;
        }

        // Selects the plan (Custom: only the given rules on), then starts protection from the Protection page button
        private static Form1 StartProtected(string plan = "Standard Protection", params string[] customRules)
        {
            var form = Open();
            // The plan is selected before checking rules because choosing Custom clears every
            // rule, as PlanBoxAndRuleBoxesSetProtectItems shows with its count of 0.
            Plan(form).SelectedItem = plan;
            foreach (var rule in customRules) Rule(form, rule).Checked = true;
            Start(form);
            return form;
        }

        private static void Start(Form1 form)
        {
            App.Get<Button>(form, "btnStartProtect").PerformClick();
            // Waits for the log and also for _isStartingProtect to drop, so no test writes a file
            // while the start work is still in progress.
            Assert.True(App.WaitFor(() => App.Logged(form, "File monitoring active") && !App.Get<bool>(form, "_isStartingProtect")));
        }

        private static ComboBox Plan(Form1 form) => (ComboBox)App.Get<Panel>(form, "pnlProtectTopBar").Controls["cboProtectPlan"];
        private static CheckBox Rule(Form1 form, string text) => App.Get<List<CheckBox>>(form, "_protectChecks").First(c => c.Text == text);
        private static Control Setting(Form1 form, string text) => App.Controls(App.Get<Panel>(form, "pnlSetting")).First(c => c.Text == text);
        /// <summary>
        /// The form's live list of watchers, which stop empties and start fills.
        /// </summary>
        private static List<FileSystemWatcher> Watchers(Form1 form) => App.Get<List<FileSystemWatcher>>(form, "_fileWatchers");

        /// <summary>
        /// Quarantined files carry a prefix and "_" before the original name, so the pattern "*_" +
        /// name finds them. The name itself may hold wildcards, as in "*.txt.bak".
        /// </summary>
        private static bool InQuarantine(string name) =>
            Directory.Exists(Quarantine) && Directory.GetFiles(Quarantine, "*_" + name).Any();

        // Writes content padded with spaces to size; "...RANDOM" writes random bytes after the text before it
        private static string Write(string dir, string name, string content, int size = 2048)
        {
            string path = Path.Combine(dir, name);
            if (content.EndsWith("RANDOM"))
            {
                var bytes = new byte[size];
                new Random(1).NextBytes(bytes);
                System.Text.Encoding.ASCII.GetBytes(content.Substring(0, content.Length - 6)).CopyTo(bytes, 0);
                File.WriteAllBytes(path, bytes);
            }
            else File.WriteAllText(path, content.PadRight(size, ' '));
            return path;
        }

        private static void Mv(string from, string to)
        {
            // The rename is done by a separate mv process, so the watcher sees it come from
            // outside the test process.
            using (var p = Process.Start("mv", $"\"{from}\" \"{to}\"")) p.WaitForExit();
        }

        /// <summary>
        /// Copies /bin/sleep under the given name in its own fresh folder, so the process runs
        /// under that name and ends by itself after the given seconds.
        /// </summary>
        private static Process StartNamed(string name, string seconds)
        {
            string exe = Path.Combine(Folder("bin-" + name), name);
            File.Copy("/bin/sleep", exe);
            return Process.Start(exe, seconds);
        }

        /// <summary>
        /// The tray item is found by a text ending in " Protection" because its wording changes
        /// between start and stop, while the click action stays the same for both.
        /// </summary>
        [Theory]
        [InlineData("btnStartProtect")]
        [InlineData("btnTopStart")]
        [InlineData("tray")]
        public void StartAndStopFromEachControl(string control)
        {
            var form = Open();
            try
            {
                Action click = () =>
                {
                    if (control == "tray") App.Get<ContextMenuStrip>(form, "_trayMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text.EndsWith(" Protection")).PerformClick();
                    else App.Get<Button>(form, control).PerformClick();
                };
                click();
                // Startup is complete once a watcher covers Desktop and _isStartingProtect is
                // false. The 200 ms pump lets the label and button updates land before they are
                // read.
                Assert.True(App.WaitFor(() => Watchers(form).Any(w => w.Path == Desktop) && !App.Get<bool>(form, "_isStartingProtect")));
                App.Pump(200);
                Assert.StartsWith("Protection Status: Active", App.Get<Label>(form, "lblStatusGlobal").Text);
                Assert.Equal("⛔ Stop Protection", App.Get<Button>(form, "btnTopStart").Text);
                Assert.Equal("⛔ Stop Protection", App.Get<Button>(form, "btnStartProtect").Text);
                // The plan box is locked while protection runs and unlocked again after the stop.
                Assert.False(Plan(form).Enabled);
                click();
                Assert.True(App.WaitFor(() => App.Logged(form, "Protection stopped")));
                Assert.False(App.Get<bool>(form, "_isRunning"));
                Assert.Empty(Watchers(form));
                Assert.Equal("Protection Status: Inactive", App.Get<Label>(form, "lblStatusGlobal").Text);
                Assert.True(Plan(form).Enabled);
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void PlanBoxAndRuleBoxesSetProtectItems()
        {
            var form = Open();
            try
            {
                var items = form.ProtectItems;
                // Counts every enabled rule across all groups of ProtectItems.
                Func<int> enabled = () => items.Values.Sum(g => g.Values.Count(v => v));
                Plan(form).SelectedItem = "Enhanced Protection";
                // The expected totals are 32 rules for Enhanced, 27 for Standard and 0 for Custom,
                // and under Standard the cloud rule is among those left off.
                Assert.Equal(32, enabled());
                Plan(form).SelectedItem = "Standard Protection";
                Assert.Equal(27, enabled());
                Assert.False(items["File Encryption Behavior Protection"][Cloud]);
                // The rule boxes can only be edited under Custom.
                Assert.All(App.Get<List<CheckBox>>(form, "_protectChecks"), c => Assert.False(c.Enabled));
                Plan(form).SelectedItem = "Custom Protection";
                Assert.Equal(0, enabled());
                Assert.All(App.Get<List<CheckBox>>(form, "_protectChecks"), c => Assert.True(c.Enabled));
                App.Get<Button>(form, "btnStartProtect").PerformClick();
                // Starting with no rule enabled is refused with a dialog and leaves protection
                // stopped.
                Assert.True(App.WaitFor(() => App.Dialogs.Any(d => d.Contains("No protection items selected"))));
                Assert.False(App.Get<bool>(form, "_isRunning"));

                Rule(form, Cloud).Checked = true;
                Assert.True(items["File Encryption Behavior Protection"][Cloud]);
                Assert.Equal(1, enabled());
                // While running, a toggle is put back once and refused
                App.Set(form, "_isRunning", true);
                Rule(form, Cloud).Checked = false;
                App.Set(form, "_isRunning", false);
                Assert.True(Rule(form, Cloud).Checked);
                Assert.True(items["File Encryption Behavior Protection"][Cloud]);
                // Exactly one "Operation Blocked" dialog shows that putting the box back does not
                // itself trigger a second refusal.
                Assert.Single(App.Dialogs, d => d.Contains("Operation Blocked"));
                var group = App.Controls(App.Get<Panel>(form, "pnlProtect")).OfType<CheckBox>().First(c => (c.Tag as string) == "System Runtime Control");
                // The group header checkbox, found by its Tag, gets a left-button OnMouseDown
                // directly. This switches on every rule in that group.
                App.Call(group, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(group.IsDisposed); // the rebuild releases the old cards
                Assert.All(items["System Runtime Control"].Values, Assert.True);
                // 11 is the cloud rule plus every System Runtime Control rule, so that group holds
                // 10 rules.
                Assert.Equal(11, enabled());
            }
            finally { App.Close(form); }
        }

        // A detected file is moved into the quarantine under its timestamped name, logged, counted and alerted
        [Fact]
        public void DetectedFileIsQuarantinedLoggedCountedAndAlerted()
        {
            var form = StartProtected();
            try
            {
                // The ".locky" extension alone is enough for the extension rule.
                string file = Write(Desktop, "report.locky", "x");
                Assert.True(App.WaitFor(() => InQuarantine("report.locky") && !File.Exists(file)));
                // The single quarantined file is named with 17 digits, "_", then the original
                // name.
                Assert.Matches(@"^\d{17}_report\.locky$", Path.GetFileName(Directory.GetFiles(Quarantine).Single()));
                Assert.True(App.WaitFor(() => App.Logged(form, "Ransomware - Blocked: report.locky (quarantined)")));
                Assert.True(App.Logged(form, "Blocked ransomware encryption extension"));
                Assert.Equal(1, App.Get<int>(form, "_todayBlockCount"));
                Assert.Equal(1, App.Get<int>(form, "_totalBlockCount"));
                Assert.True(App.WaitFor(() => App.Get<Label>(form, "lblTodayBlock").Text == "Today's Blocks: 1"));
                // The second line of stats.dat must read 1, which shows the count was saved to
                // disk as well as kept in memory.
                Assert.Equal("1", File.ReadAllLines(Path.Combine(App.DataDir, "stats.dat"))[1]);
                // The alert is found among all open forms by its text.
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => App.Controls(f).Any(c => c.Text.Contains("Ransomware - Blocked: report.locky")));
            }
            finally { App.Close(form); }
        }

        // Rules reached from a created file (CheckFileBruteforce runs both chains), once for a second event on the same
        // path; a log other than "Blocked ..." names a harmless file that stays
        [Theory]
        [InlineData("Desktop", "README_RESTORE.txt", "Your files have been encrypted. Pay the ransom to restore your data.", 300, "Blocked ransomware ransom note")]
        [InlineData("Desktop", "notes.dat", "all files encrypted; send bitcoin to decrypt", 2048, "Blocked ransomware malicious signature strings")]
        [InlineData("Downloads", "cleanup.ps1", "vssadmin delete shadows /all /quiet", 2048, "Blocked malicious script")]
        [InlineData("Downloads", "svchost.exe", "MZ", 2048, "Blocked malware disguised as system program")]
        [InlineData("Downloads", "wannacry_setup.exe", "MZ", 2048, "Blocked high-confidence malicious EXE")]
        [InlineData("Downloads", "invoice.zip", "PK\u0003\u0004 payload.exe MZ", 2048, "Blocked malicious archive")]
        [InlineData("Desktop", "photos.dat", "RANDOM", 8192, "Blocked high-entropy encrypted file")]
        [InlineData("Downloads", "archive_logs.ps1", "Write-Output done", 2048, "Skipped benign script: archive_logs.ps1")]
        [InlineData("Downloads", "continue_setup.exe", Pe, 51200, "Skipped executable in user directory: continue_setup.exe")]
        [InlineData("Downloads", "setup_20240115_x64.exe", Pe, 51200, "Skipped executable in user directory: setup_20240115_x64.exe")]
        [InlineData("Downloads", "photos_backup.zip", "PK\u0003\u0004 method.txt", 2048, "Archive passed (safe) | File: photos_backup.zip")]
        [InlineData("Desktop", "clip.m4v", "\0\0\0\u0018ftypRANDOM", 8192, "Skipped entropy check for known file format: clip.m4v")]
        public void CreatedFileRuleQuarantines(string folder, string name, string content, int size, string log)
        {
            var form = StartProtected();
            try
            {
                // Rows whose log starts with "Blocked" expect quarantine and one counted block;
                // every other row expects the file to stay and no block.
                bool blocked = log.StartsWith("Blocked");
                string file = Write(Path.Combine(Home, folder), name, content, size);
                // The direct call adds a second Created event for a path the watcher has already
                // reported.
                App.Call(form, "ArchiveFileEvent", form, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(file), name));
                // Blocked rows get 10 seconds to be quarantined. Harmless rows wait only 2
                // seconds, and there WaitFor must return false, with the file still in place.
                Assert.Equal(blocked, App.WaitFor(() => InQuarantine(name) && !File.Exists(file), blocked ? 10000 : 2000));
                Assert.True(App.WaitFor(() => App.Logged(form, log)));
                Assert.Equal(blocked ? 1 : 0, App.Get<int>(form, "_todayBlockCount"));
            }
            finally { App.Close(form); }
        }

        // Rules reached from a shell rename (HandleRenameEventSync)
        [Theory]
        [InlineData("draft.txt", "draft.locky", "x", "Blocked dangerous file rename")]
        [InlineData("tool.bin", "svchost.exe", "MZ", "Blocked malware disguised as system program")]
        [InlineData("notes.txt", "run.ps1", "vssadmin delete shadows /all /quiet", "Blocked malicious script")]
        public void RenamedFileRuleQuarantines(string from, string to, string content, string log)
        {
            var form = Open();
            try
            {
                string file = Write(Desktop, from, content);
                Start(form);
                Mv(file, Path.Combine(Desktop, to));
                Assert.True(App.WaitFor(() => InQuarantine(to) && !File.Exists(Path.Combine(Desktop, to))));
                Assert.True(App.Logged(form, log));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void BatchRenameIsBlocked()
        {
            var form = Open();
            try
            {
                // Sixteen 100-byte text files are created before protection starts, so only their
                // renames count toward the batch rule.
                var files = Enumerable.Range(0, 16).Select(i => Write(Desktop, $"doc{i}.txt", "text", 100)).ToList();
                Start(form);
                foreach (var f in files) Mv(f, f + ".bak");
                Assert.True(App.WaitFor(() => App.Logged(form, "Blocked batch rename operation"), 30000));
                // The same burst must also trigger the document rename/delete rule.
                Assert.True(App.Logged(form, "Blocked batch document rename/delete"));
                // The pattern "*.txt.bak" makes InQuarantine search for "*_*.txt.bak", which
                // matches any renamed document.
                Assert.True(App.WaitFor(() => InQuarantine("*.txt.bak")));
            }
            finally { App.Close(form); }
        }

        // Behaviour rules counting many files in one folder; the cautious ones run under Custom with only that rule on
        [Theory]
        [InlineData("Standard Protection", null, "Desktop", ".cache{0}", 100, "Blocked batch hidden file generation")]
        [InlineData("Standard Protection", null, "Desktop", "doc{0}.txt", 100, "Abnormal batch write to protected directory")]
        [InlineData("Custom Protection", Cloud, "OneDrive", "f{0}.locky", 2048, "Blocked abnormal batch modification in cloud directory")]
        [InlineData("Custom Protection", DiskWrites, "Desktop", "big{0}.bak", 1 << 20, "Blocked high-frequency disk writes")]
        [InlineData("Custom Protection", Locking, "Desktop", "f{0}.txt", 100, "Blocked program locking many files")]
        [InlineData("Custom Protection", Locking, "Desktop", "f{0}.txt", 100, "Blocked program locking many files", 11000)]
        public void BatchRuleIsBlocked(string plan, string rule, string folder, string pattern, int size, string log, int pauseAfterOne = 0)
        {
            string dir = Folder(folder);
            // With no rule given, the plan's own rules apply; otherwise Custom runs with only that
            // rule checked.
            var form = rule == null ? StartProtected(plan) : StartProtected(plan, rule);
            try
            {
                // One file, then a pause past the rule's window: the burst after it must start a new window
                if (pauseAfterOne > 0) { Write(dir, "first.txt", "data", size); App.Pump(pauseAfterOne); }
                // Writes stop as soon as the log appears, with at most 26 files, which keeps slow
                // rules from piling up extra work.
                for (int i = 0; i < 26 && !App.Logged(form, log); i++) Write(dir, string.Format(pattern, i), "data", size);
                Assert.True(App.WaitFor(() => App.Logged(form, log), 30000));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void SharedFolderEncryptionIsBlocked()
        {
            string shared = Folder("Shared");
            // Each line lists a share as its name, a tab and its path. Writing it before start
            // makes the app find the share "Docs" at the shared folder; finally removes the file
            // so later tests see no share.
            File.WriteAllText(Path.Combine(App.StubState, "shares.txt"), $"Docs\t{shared}\n");
            var form = StartProtected();
            try
            {
                Write(shared, "budget.locky", "x");
                Assert.True(App.WaitFor(() => App.Logged(form, "Ransomware extension on shared path")));
                Assert.True(App.Logged(form, "(Local share: Docs)"));
                Assert.True(App.WaitFor(() => InQuarantine("budget.locky")));
            }
            finally { App.Close(form); File.Delete(Path.Combine(App.StubState, "shares.txt")); }
        }

        // IsProcessTrusted: a program on the trusted list (name without ".exe", any case) is not blocked
        [Theory]
        [InlineData(null, true)]
        [InlineData("WPS.EXE", false)]
        public void TrustedProcessIsNotBlocked(string trusted, bool blocked)
        {
            var form = Open();
            var writer = StartNamed("wps", "30");
            try
            {
                if (trusted != null) App.Get<AppConfig>(form, "Config").TrustedProcesses.Add(trusted);
                Plan(form).SelectedItem = "Custom Protection";
                Rule(form, Locking).Checked = true;
                Start(form);
                for (int i = 0; i < 26; i++) Write(Desktop, $"wps_{i}.txt", "data", 100);
                Assert.Equal(blocked, App.WaitFor(() => App.Logged(form, "Blocked program locking many files | Process: wps"), blocked ? 30000 : 5000));
            }
            finally { writer.Kill(); App.Close(form); }
        }

        // IsPathTrusted: TrustedFiles exact, TrustedDirs for their files, subfolders only with DirSubInheritTrust
        [Theory]
        [InlineData("file", false, false)]
        [InlineData("dir", false, false)]
        [InlineData("rename", false, false)]
        [InlineData("sub", true, false)]
        [InlineData("sub", false, true)]
        public void TrustedPathIsNotQuarantined(string kind, bool inherit, bool quarantined)
        {
            var form = Open();
            try
            {
                var config = App.Get<AppConfig>(form, "Config");
                string trustedDir = Folder("Desktop", "trusted");
                string file = Path.Combine(kind == "sub" ? Folder("Desktop", "trusted", "sub") : trustedDir, "a.locky");
                if (kind == "file") config.TrustedFiles.Add(file); else config.TrustedDirs.Add(trustedDir);
                config.DirSubInheritTrust = inherit;
                // a.txt is written before Start, so only its later rename is seen in the rename
                // case.
                string renamed = Write(trustedDir, "a.txt", "x");
                Start(form);
                if (kind == "rename") Mv(renamed, file); else Write(Path.GetDirectoryName(file), "a.locky", "x");
                // b.locky, outside every trusted path, must be quarantined first. That proves the
                // monitor is working before the short 1-second check on a.locky.
                Write(Desktop, "b.locky", "x");
                Assert.True(App.WaitFor(() => InQuarantine("b.locky")));
                Assert.Equal(quarantined, App.WaitFor(() => InQuarantine("a.locky"), 1000));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void DisableFileMonitoringStopsAndRestoresWatching()
        {
            var form = StartProtected();
            try
            {
                var box = (CheckBox)Setting(form, "Disable file monitoring (restart to restore)");
                box.Checked = true;
                // Turning file monitoring off leaves protection running, with no watchers and no
                // stop in progress. The 20-second wait covers the restart of the monitoring.
                Assert.True(App.WaitFor(() => App.Logged(form, "directory monitoring not started") && App.Get<bool>(form, "_isRunning") && !App.Get<bool>(form, "_isStopping"), 20000));
                Assert.Empty(Watchers(form));
                Assert.False(App.Get<AppConfig>(form, "Config").FileMonitorEnabled);
                // Written while nothing watches, so it must survive even after watching resumes.
                string file = Write(Desktop, "a.locky", "x");
                box.Checked = false;
                Assert.True(App.WaitFor(() => Watchers(form).Any(w => w.Path == Desktop), 20000));
                Write(Desktop, "b.locky", "x");
                Assert.True(App.WaitFor(() => InQuarantine("b.locky")));
                Assert.True(File.Exists(file));
            }
            finally { App.Close(form); }
        }

        // Lightweight mode skips the instant process-start checks (a disk tool is not blocked)
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LightweightModeSkipsProcessStartChecks(bool lightweight)
        {
            var form = Open();
            Process tool = null;
            try
            {
                ((CheckBox)Setting(form, "Lightweight mode (lower CPU/memory)")).Checked = lightweight;
                Assert.Equal(lightweight, App.Get<AppConfig>(form, "Config").LightweightMode);
                Start(form);
                tool = StartNamed("chkdsk", "20");
                Assert.Equal(!lightweight, App.WaitFor(() => App.Logged(form, "Blocked disk formatting/unmounting | Process: chkdsk"), lightweight ? 4000 : 15000));
            }
            finally { if (tool != null && !tool.HasExited) tool.Kill(); App.Close(form); }
        }

        [Fact]
        public void QuarantineSettingsChangeRestoreViewAndEmpty()
        {
            var form = Open();
            string chosen = Path.Combine(Home, "MyQuarantine");
            string defaultPath = Path.Combine(Application.StartupPath, "Quarantine");
            bool defaultExisted = Directory.Exists(defaultPath);
            // This Timer is the Windows Forms one, since this file does not import
            // System.Threading. Its ticks therefore run on the UI thread while the modal folder
            // dialog pumps messages.
            var chooser = new Timer { Interval = 100 };
            chooser.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
                if (dialog == null) return;
                // The chooser is answered through private fields: selectedPath on the dialog's
                // owner is set to the chosen folder, then the dialog closes with OK.
                var owner = dialog.GetType().GetField("owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog);
                owner.GetType().GetField("selectedPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(owner, chosen);
                dialog.DialogResult = DialogResult.OK;
            };
            try
            {
                var config = App.Get<AppConfig>(form, "Config");
                App.Get<Button>(form, "btnSetting").PerformClick();
                chooser.Start();
                ((Button)Setting(form, "Change Location")).PerformClick();
                chooser.Stop();
                Assert.Equal(chosen, config.QuarantinePath);
                Assert.Equal(chosen, App.Get<TextBox>(form, "txtQuarantinePath").Text);
                Assert.True(Directory.Exists(chosen));
                // The new path must reach config.xml as well as memory and the text box.
                Assert.Contains(chosen, File.ReadAllText(Path.Combine(App.DataDir, "config.xml")));

                File.WriteAllText(Path.Combine(chosen, "1_a.locky"), "x");
                ((Button)Setting(form, "View Quarantine Files")).PerformClick();
                // Viewing the quarantine opens explorer, which logs its arguments to explorer.log;
                // the log must name the chosen folder.
                Assert.True(App.WaitFor(() => File.Exists(Path.Combine(App.StubState, "explorer.log")) && File.ReadAllText(Path.Combine(App.StubState, "explorer.log")).Contains(chosen)));
                // An immutable file stands for one in use: Linux refuses its delete even to root
                string locked = Path.Combine(chosen, "2_b.locky");
                File.WriteAllText(locked, "x");
                // If the immutable flag cannot be set, this check is skipped. The "-i" in finally
                // is needed, or the next Empty could not delete the file.
                if (App.Chattr("+i", locked))
                    try
                    {
                        ((Button)Setting(form, "Empty Quarantine")).PerformClick();
                        // Only the locked file may remain, and the dialog reports 1 failure.
                        Assert.Equal(new[] { locked }, Directory.GetFiles(chosen));
                        Assert.Contains(App.Dialogs, d => d.Contains("1 file(s) could not be deleted"));
                    }
                    finally { App.Chattr("-i", locked); }
                ((Button)Setting(form, "Empty Quarantine")).PerformClick();
                Assert.Empty(Directory.GetFiles(chosen));
                Assert.Contains(App.Dialogs, d => d.Contains("Quarantine emptied"));

                ((Button)Setting(form, "Restore Default")).PerformClick();
                // Restore Default points back to Quarantine under StartupPath and creates that
                // folder.
                Assert.Equal(defaultPath, config.QuarantinePath);
                Assert.Equal(defaultPath, App.Get<TextBox>(form, "txtQuarantinePath").Text);
                Assert.True(Directory.Exists(defaultPath));
            }
            finally
            {
                chooser.Dispose();
                App.Close(form);
                // The default folder is deleted only if this test created it, so a folder that
                // existed before is left alone.
                if (!defaultExisted && Directory.Exists(defaultPath)) Directory.Delete(defaultPath, true);
            }
        }
    }
}
