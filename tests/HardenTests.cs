/*
 * Drives Form1's hardening page as a user would, reaching its private fields and handlers by
 * reflection through App, and checks what each run leaves in the stub tools' state files, in
 * Mono's on-disk registry and in the saved harden_history.xml. Each test calls Open first, which
 * wipes the tool state and starts a fresh form on the Hardening page, and App.Close in finally
 * stops protection and disposes the form. Apply ticks items under the Custom plan, and Run clicks
 * a button, then polls until the progress window has shown, App's timer has answered the result
 * box and the in-progress flag is cleared. Rollback adds a second timer to answer the modal
 * RollbackDialog, and answers for particular captions must be put in App.Answers before the click
 * that raises them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace WinRansomProtect.Tests
{
    // Hardening page: plans and cards, Apply Hardening and Rollback through the Windows tools stand-in
    public class HardenTests
    {
        /// <summary>
        /// Item labels must match the checkbox text exactly, since Apply picks checkboxes by their
        /// Text.
        /// </summary>
        private const string Smb1 = "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)";
        private const string SystemTime = "Lock system time (prevent time tampering attacks)";
        /// <summary>
        /// Keys are relative to HKLM, in the form Reg turns into a path under Mono's registry
        /// folder.
        /// </summary>
        private const string LanmanServer = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
        private const string MrxSmb10 = @"SYSTEM\CurrentControlSet\Services\MrxSmb10";

        [Theory]
        [InlineData("Standard Hardening", 24, false)]
        [InlineData("Deep Hardening", 32, false)]
        [InlineData("Custom Hardening", 0, true)]
        public void PlanSetsItemsAndLocksOrUnlocksChecks(string plan, int checkedCount, bool editable)
        {
            var form = Open();
            try
            {
                SelectPlan(form, plan);
                var items = Items(form).Values.SelectMany(g => g).ToList();
                // A plan changes which items are ticked, never how many there are: 32 in every
                // case, with Standard ticking 24, Deep all 32 and Custom none.
                Assert.Equal(32, items.Count);
                Assert.Equal(checkedCount, items.Count(i => i.Value));
                // Telnet is ticked by both Standard and Deep, while NetBIOS is ticked only by
                // Deep, so this pair tells the three plans apart.
                Assert.Equal(plan != "Custom Hardening", Items(form)["Service Hardening"]["Disable Telnet Service (high-risk remote tool)"]);
                Assert.Equal(plan == "Deep Hardening", Items(form)["Network Security"]["Disable NetBIOS over TCP/IP"]);
                // _hardenChecks holds only the checkboxes of expanded cards, so this checks every
                // item box that is built, and the next line checks each group's own box.
                Assert.All(App.Get<List<CheckBox>>(form, "_hardenChecks"), cb => Assert.Equal(editable, cb.Enabled));
                Assert.All(Items(form).Keys, g => Assert.Equal(editable, GroupCheck(form, g).Enabled));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void GroupCardsExpandCollapseAndItemAndGroupTicks()
        {
            var form = Open();
            try
            {
                SelectPlan(form, "Custom Hardening");
                var scroll = App.Get<Panel>(form, "pnlHarden").VerticalScroll;
                // Maximum - LargeChange + 1 is the furthest a WinForms scroll bar goes by user
                // scrolling, so the header clicks below act on a panel scrolled to its end.
                scroll.Value = scroll.Maximum - scroll.LargeChange + 1;
                // Each header click toggles its card, and the expected count is the number of item
                // checkboxes built afterwards: 32 minus 7 when Network Security collapses gives
                // 25, minus 6 more for Service Hardening gives 19, and expanding them again gives
                // 25 and then 32.
                foreach (var (group, shown) in new[] { ("Network Security", 25), ("Service Hardening", 19), ("Service Hardening", 25), ("Network Security", 32) })
                {
                    // Label has no PerformClick, so its protected OnClick is invoked through
                    // App.Call.
                    App.Call(App.Controls(App.Get<Panel>(form, "pnlHarden")).OfType<Label>().First(l => l.Text == group), "OnClick", EventArgs.Empty);
                    Assert.Equal(shown, App.Get<List<CheckBox>>(form, "_hardenChecks").Count);
                }
                Assert.True(App.Get<Dictionary<string, bool>>(form, "_menuExpandState")["Service Hardening"]);

                App.Get<List<CheckBox>>(form, "_hardenChecks").First(cb => cb.Text == "Disable Guest account").Checked = true;
                Assert.True(Items(form)["System Hardening"]["Disable Guest account"]);
                // With one item of System Hardening ticked and others not, the group box shows the
                // mixed state.
                Assert.Equal(CheckState.Indeterminate, GroupCheck(form, "System Hardening").CheckState);

                foreach (bool on in new[] { true, false })
                {
                    // The box is looked up again on each pass because the previous click rebuilt
                    // the cards and disposed the old one.
                    var groupBox = GroupCheck(form, "Network Security");
                    // The group box toggles on mouse down, so a left press inside it is sent: the
                    // first pass ticks every item of the group and the second clears them all.
                    App.Call(groupBox, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 4, 4, 0));
                    Assert.True(groupBox.IsDisposed); // the rebuild releases the old cards
                    Assert.All(Items(form)["Network Security"].Values, v => Assert.Equal(on, v));
                    Assert.Equal(on ? CheckState.Checked : CheckState.Unchecked, GroupCheck(form, "Network Security").CheckState);
                }
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void ApplyDeepHardeningRunsEveryItemVerifiesAndRestartsNow()
        {
            var form = Open();
            try
            {
                SelectPlan(form, "Deep Hardening");
                // The progress window must have appeared during the run and be closed once the
                // result box was answered.
                Assert.True(Run(form, "btnRunHarden", "Hardening Complete"), "progress window shown");
                Assert.Empty(Application.OpenForms.OfType<Form1.ProgressForm>());
                // Every live check confirmed its item, the seven that once read "HKLM\" among them: an unconfirmed item counts as failed
                Assert.Contains(App.Dialogs, d => d.Contains("32 hardening item(s) processed") && d.Contains("Success: 31")
                    && d.Contains("Skipped: 1") && d.Contains("Telnet service not installed") && !d.Contains("Failed"));

                // The Deep plan adds four firewall rules, each one line of key=value words in
                // firewall.txt.
                Assert.Equal(4, Lines("firewall.txt").Length);
                // sc config changes only the start type, so upnphost, DiagTrack and
                // dmwappushservice stay RUNNING; RemoteRegistry is STOPPED as well, and
                // LanmanWorkstation keeps its dependencies as a fourth field, without mrxsmb10.
                Assert.Subset(new HashSet<string>(Lines("services.txt")), new HashSet<string> { "RemoteRegistry\tdisabled\tSTOPPED",
                    "LanmanWorkstation\tauto\tRUNNING\tbowser/mrxsmb20/nsi", "upnphost\tdisabled\tRUNNING", "DiagTrack\tdisabled\tRUNNING", "dmwappushservice\tdisabled\tRUNNING" });
                Assert.Equal("No", Lines("guest.txt")[0]);
                // auditpol.txt starts empty, so the first row is the subcategory the plan set,
                // with success and failure both enabled.
                Assert.EndsWith("\tenable\tenable", Lines("auditpol.txt")[0]);
                Assert.Contains("nx\tAlwaysOn", Lines("bcd.txt"));
                // Deny entries only on the startup and backup folders: none overrides the SYSTEM and Administrators grants on the
                // registry hive folder, the hosts file or the system files, and Everyone keeps reading the hosts file
                Assert.Equal(2, Lines("acl.txt").Count(l => l.Contains("Everyone:(DENY)")));
                // An acl.txt row is the path, a tab and its entries; the path is kept as passed,
                // wildcard included.
                string[] Acl(string path) => Lines("acl.txt").Single(l => l.StartsWith(path + "\t")).Split('\t').Skip(1).ToArray();
                // Rows are saved with deny entries first, explicit grants next and inherited ones
                // last, so the expected arrays are in that order; the inherited defaults are gone
                // here and only explicit full-control grants remain.
                Assert.Equal(new[] { @"NT AUTHORITY\SYSTEM:(F)", @"BUILTIN\Administrators:(F)" }, Acl(@"C:\Windows\System32\config"));
                Assert.Equal(new[] { @"NT AUTHORITY\SYSTEM:(F)", @"BUILTIN\Administrators:(F)", "Everyone:(R)" }, Acl(@"C:\Windows\System32\drivers\etc\hosts"));
                Assert.DoesNotContain(Acl(@"C:\Windows\System32\*.exe"), e => e.Contains("(DENY)"));
                // Reg returns the text stored on disk, so DWORD values are compared as decimal
                // strings.
                Assert.Equal(new[] { "0", "0", "0", "1" }, new[] { "SMB1", "AutoShareServer", "AutoShareWks", "RestrictAnonymous" }.Select(v => Reg(LanmanServer, v)));
                Assert.Equal("300", Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "InactivityTimeoutSecs"));
                // The QWORD value is compared in its decimal text form as well.
                Assert.Equal("8589934592", Reg(@"SYSTEM\CurrentControlSet\Control\Session Manager\Kernel", "MitigationOptions"));

                // Saved history: one record per item run, each under its item label
                var labels = Items(form).Values.SelectMany(g => g.Keys).ToList();
                // 31 records for 32 items: the skipped Telnet item leaves none, and each item that
                // ran leaves one.
                Assert.Equal(31, History().Count);
                Assert.All(History(), r => Assert.Contains(r.ItemName, labels));

                // "Restart now" goes through the shutdown stand-in
                string shutdownLog = Path.Combine(App.StubState, "shutdown.log");
                // App answers Yes by default, which picks the immediate restart; WaitFor is needed
                // because the shutdown tool is started after the result box closes, and it logs
                // its arguments.
                Assert.True(App.WaitFor(() => File.Exists(shutdownLog) && File.ReadAllText(shutdownLog).Contains("shutdown /r /t 5")));
                // Restarting at once leaves no restart pending.
                Assert.False(App.Get<bool>(form, "_pendingRebootRequired"));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void RollbackUndoesChosenBatchesNewestFirstAndRestoresState()
        {
            var form = Open();
            try
            {
                // SMB1 is set to 1 beforehand so rollback has an earlier value to restore;
                // MrxSmb10's Start is expected back as "3" when it had no value before.
                using (var key = Registry.LocalMachine.CreateSubKey(LanmanServer)) key.SetValue("SMB1", 1);
                string mrxBefore = Reg(MrxSmb10, "Start") ?? "3";
                // Two Apply calls make two time points: seven items first, then the system time
                // lock alone.
                Apply(form, Smb1, "Block high-risk port 445 (SMB ransomware entry)", "Disable Remote Registry (prevent remote tampering)",
                    "Disable Guest account", "Enable security audit policy", "Enable Data Execution Prevention (DEP)", "Prevent regular users from modifying Hosts file");
                Apply(form, SystemTime);

                // The newest time point alone: only that item, and the restart it needs is asked for
                var listed = Rollback(form, 1);
                Assert.Equal(3, listed.Count);
                Assert.Equal("172800", Reg(@"SYSTEM\CurrentControlSet\Services\W32Time\Config", "MaxPosPhaseCorrection"));
                Assert.Contains(App.Dialogs, d => d.StartsWith("Restart Required: Some rolled back items require a restart"));
                // Only the first batch's two rules are left in firewall.txt.
                Assert.Equal(2, Lines("firewall.txt").Length);

                Apply(form, "Disable UPnP (prevent internal network scanning)");
                Rollback(form, 0);
                // The newest log entry that starts with the text gives its time, and
                // DateTime.MaxValue stands for no such entry, so a comparison with a missing entry
                // fails.
                DateTime Logged(string start)
                {
                    lock (App.Get<object>(form, "_logLock"))
                        return App.Get<List<LogEntry>>(form, "_logEntries").LastOrDefault(l => l.Message.StartsWith(start))?.Timestamp ?? DateTime.MaxValue;
                }
                // The log entries of the rollback may still be on their way when Run returns, so
                // this waits up to 8 seconds for the oldest item's entry.
                Assert.True(App.WaitFor(() => Logged("Rollback successful: Disable Guest") < DateTime.MaxValue, 8000));
                // UPnP came from the newest batch and Guest from the oldest, so an earlier
                // timestamp for UPnP shows newest-first order.
                Assert.True(Logged("Rollback successful: Disable UPnP") < Logged("Rollback successful: Disable Guest"), "newest first");

                Assert.Empty(Lines("firewall.txt"));
                // Rollback puts mrxsmb10 back in LanmanWorkstation's dependency field and returns
                // upnphost to demand start.
                Assert.Subset(new HashSet<string>(Lines("services.txt")), new HashSet<string> { "RemoteRegistry\tauto\tRUNNING", "LanmanWorkstation\tauto\tRUNNING\tbowser/mrxsmb10/mrxsmb20/nsi", "upnphost\tdemand\tRUNNING" });
                Assert.Equal("Yes", Lines("guest.txt")[0]);
                Assert.EndsWith("\tdisable\tdisable", Lines("auditpol.txt")[0]);
                Assert.Contains("nx\tOptIn", Lines("bcd.txt"));
                // No Everyone entry of any kind, allow or deny, is left on any path.
                Assert.DoesNotContain("Everyone", File.ReadAllText(Path.Combine(App.StubState, "acl.txt")));
                Assert.Equal("1", Reg(LanmanServer, "SMB1"));
                Assert.Equal(mrxBefore, Reg(MrxSmb10, "Start"));
                Assert.All(History(), r => Assert.True(r.IsRolledBack, r.ItemName));

                // A second round in the same session reads the SMB1 value afresh
                Apply(form, Smb1);
                Rollback(form, 0);
                // This holds only if the second apply reads SMB1 as 1 again and records that value
                // for its rollback.
                Assert.True(Reg(LanmanServer, "SMB1") == "1", "SMB1 after the second round");

                // A reverse command that fails (this rule was deleted by hand) is reported, and its record stays for a later rollback
                Apply(form, "Block high-risk port 445 (SMB ransomware entry)");
                // Deleting the rule through the netsh tool directly makes the rollback's own
                // delete find no match and exit with 1.
                Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"Block_TCP_445\"") { UseShellExecute = false }).WaitForExit();
                Rollback(form, 0);
                Assert.Contains(App.Dialogs, d => d.StartsWith("Rollback Result:") && d.Contains("Failed: 1"));
                // The failed item's record is the newest one and must still be marked as not
                // rolled back.
                Assert.False(History().Last().IsRolledBack);
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void HistorySurvivesRestartAndPausedProtectionResumes()
        {
            var form = Open();
            try
            {
                // Protection is started first so that hardening must ask to stop it and start it
                // again afterwards.
                App.Call(form, "btnStartProtect_Click", null, null);
                Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning")));
                Apply(form, "Disable Guest account");
                Assert.Contains(App.Dialogs, d => d.StartsWith("Stop Protection?"));
                Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning")), "protection resumed");
                App.Close(form);

                // fresh: false keeps the data folder, so the history written by the first form is
                // loaded from disk by the second.
                form = App.Start(fresh: false);
                var record = Assert.Single(App.Get<List<HardenRecord>>(form, "_hardenHistory"));
                Assert.Equal("Disable Guest account", record.ItemName);
                // The record holds the reverse command that rollback will run, here reactivating
                // the Guest account.
                Assert.Equal("net user Guest /active:yes", Assert.Single(record.Commands));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void RestartLaterBlocksHardeningAndRollbackUntilALaterBoot()
        {
            var form = Open();
            try
            {
                // Only the restart question is answered No, which means restart later; all other
                // boxes still get Yes.
                App.Answers["Restart Required"] = DialogResult.No;
                Apply(form, "Disable USB/CD-ROM AutoRun");
                Assert.True(App.Get<bool>(form, "_pendingRebootRequired"));
                App.Dialogs.Clear();
                App.Get<Button>(form, "btnRunHarden").PerformClick();
                App.Get<Button>(form, "btnRollbackHarden").PerformClick();
                App.Pump(300);
                // Both buttons are refused with the pending-restart warning, one box each, and
                // neither adds a history record.
                Assert.Equal(2, App.Dialogs.Count(d => d.StartsWith("Restart Required: ⚠️ There are pending items")));
                Assert.Single(History());
                App.Close(form);

                form = App.Start(fresh: false);
                // The pending flag survives a restart of the program itself, and a reminder is
                // shown on start.
                Assert.True(App.Get<bool>(form, "_pendingRebootRequired"));
                Assert.Contains(App.Dialogs, d => d.Contains("A restart is still required"));
                App.Close(form);

                // shutdown /r /t 0 writes a new boot time into boot.txt, which the next start
                // reads as a reboot since the item was applied, clearing the flag in memory and in
                // Config.
                Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false }).WaitForExit();
                form = App.Start(fresh: false);
                Assert.False(App.Get<bool>(form, "_pendingRebootRequired"));
                Assert.False(App.Get<AppConfig>(form, "Config").PendingRebootRequired);
            }
            finally { App.Close(form); }
        }

        // A fresh program on its Hardening page, with the stand-in's state back to its defaults
        private static Form1 Open()
        {
            // Removing the state folder makes every tool fall back to its defaults, such as the
            // default service list and ACL.
            if (Directory.Exists(App.StubState)) Directory.Delete(App.StubState, true);
            var form = App.Start();
            App.Get<Button>(form, "btnHarden").PerformClick();
            return form;
        }

        /// <summary>
        /// The form's model: group, then item label, then whether it is ticked; it covers all 32
        /// items whatever cards are expanded.
        /// </summary>
        private static Dictionary<string, Dictionary<string, bool>> Items(Form1 form) =>
            App.Get<Dictionary<string, Dictionary<string, bool>>>(form, "_hardenItems");

        /// <summary>
        /// Group boxes carry their group name in Tag, which sets them apart from the item boxes;
        /// Single fails if a rebuild left two.
        /// </summary>
        private static CheckBox GroupCheck(Form1 form, string group) =>
            App.Controls(App.Get<Panel>(form, "pnlHarden")).OfType<CheckBox>().Single(cb => Equals(cb.Tag, group));

        // Picks the plan in its combo box, passing through another plan so the change always fires
        private static void SelectPlan(Form1 form, string plan)
        {
            var cbo = App.Get<Panel>(form, "pnlHardenTopBar").Controls.OfType<ComboBox>().Single();
            // Moving first to the next index, wrapping with the modulo, makes the final selection
            // always a change: with three plans and the wanted one at index 2, index 0 is selected
            // first.
            cbo.SelectedIndex = (cbo.Items.IndexOf(plan) + 1) % cbo.Items.Count;
            cbo.SelectedItem = plan;
        }

        private static void Apply(Form1 form, params string[] items)
        {
            SelectPlan(form, "Custom Hardening");
            // Only the item boxes currently built can be ticked here.
            foreach (var cb in App.Get<List<CheckBox>>(form, "_hardenChecks").Where(c => items.Contains(c.Text)))
                cb.Checked = true;
            Run(form, "btnRunHarden", "Hardening Complete");
        }

        // Answers the RollbackDialog with its entry at index (0 = all) and returns the entries it listed
        private static List<string> Rollback(Form1 form, int index)
        {
            var listed = new List<string>();
            // A Windows Forms timer ticks inside the modal dialog's own message loop, so it can
            // answer the dialog while PerformClick waits; it stops at its first find so the dialog
            // is answered once.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<RollbackDialog>().FirstOrDefault();
                    if (dialog == null) return;
                    timer.Stop();
                    var list = App.Controls(dialog).OfType<ListBox>().Single();
                    listed.AddRange(list.Items.Cast<string>());
                    // Index 0 selects all time points.
                    list.SelectedIndex = index;
                    App.Controls(dialog).OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                };
                timer.Start();
                Run(form, "btnRollbackHarden", "Rollback Result");
            }
            return listed;
        }

        // Clicks the button, waits until its result box was answered and the run ended; true when a ProgressForm showed
        private static bool Run(Form1 form, string button, string resultCaption)
        {
            bool progressShown = false;
            App.Dialogs.Clear();
            App.Get<Button>(form, button).PerformClick();
            // progressShown keeps the first sighting of the progress window, which closes before
            // the run ends; the wait needs that sighting, a recorded result box with the given
            // caption and the in-progress flag cleared, for at most two minutes.
            Assert.True(App.WaitFor(() => (progressShown |= Application.OpenForms.OfType<Form1.ProgressForm>().Any())
                & App.Dialogs.Any(d => d.StartsWith(resultCaption + ":")) && !App.Get<bool>(form, "_isHardenOrRollbackInProgress"), 120000), button);
            return progressShown;
        }

        private static string[] Lines(string stateFile)
        {
            string path = Path.Combine(App.StubState, stateFile);
            // A missing file reads as no rows and blank lines are dropped, as the tools themselves
            // read their state.
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToArray() : new string[0];
        }

        private static List<HardenRecord> History()
        {
            // This reads the history file on disk rather than the form's in-memory list, so it
            // shows what a later start would load.
            using (var fs = File.OpenRead(Path.Combine(App.DataDir, "harden_history.xml")))
                return (List<HardenRecord>)new System.Xml.Serialization.XmlSerializer(typeof(List<HardenRecord>)).Deserialize(fs);
        }

        // A value as the registry store holds it on disk (Mono keeps HKLM under $MONO_REGISTRY_PATH)
        private static string Reg(string key, string name)
        {
            // The key is lowercased and its backslashes made slashes: LanmanServer gives
            // LocalMachine/system/currentcontrolset/services/lanmanserver/parameters/values.xml; a
            // missing file or value gives null.
            string file = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
        }
    }
}
