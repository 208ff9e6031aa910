/*
 * Runs Form1's process protection against real processes that carry Windows tool names, then
 * checks whether the monitor kills them, logs, counts and alerts. Tool builds each process by
 * hard-linking one compiled C program, which pauses forever, into a fresh folder under the wanted
 * name. It records the process in Started so EndStarted can kill leftovers in every finally block.
 * StartProtection must run before any launch, because it waits until both the polling thread and
 * the process-creation watcher exist. Other tests check registry repairs, local-time tampering and
 * self-protection through files that the App helpers write under App.StubState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WinRansomProtect.Tests
{
    public class ProcessProtectionTests
    {
        // A native program that waits until it is killed: copied under a Windows tool's name, it shows under that
        // name to Process.ProcessName, /proc/<pid>/comm (the WMI stand-in) and in its command line.
        private static readonly Lazy<string> Sleeper = new Lazy<string>(() =>
        {
            string bin = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "sleeper");
            var gcc = Process.Start(new ProcessStartInfo("gcc", $"-x c -o \"{bin}\" -") { UseShellExecute = false, RedirectStandardInput = true });
            gcc.StandardInput.Write("#include <unistd.h>\nint main(void) { for (;;) pause(); }\n");
            gcc.StandardInput.Close();
            // Waiting for gcc to exit makes sure the binary is complete before any ln links to it.
            // gcc's exit code is not checked, so a failed build only shows up later, when Tool
            // fails to start a process.
            gcc.WaitForExit();
            return bin;
        });

        /// <summary>
        /// Shared by every test in the class. EndStarted empties it after each test, so one test's
        /// cleanup never kills another test's processes again.
        /// </summary>
        private static readonly List<Process> Started = new List<Process>();

        /// <summary>
        /// Returns the started process, already running under the given name with args as its
        /// command line.
        /// </summary>
        private static Process Tool(string name, string args)
        {
            // Each call gets a fresh folder named from the first 8 characters of a new GUID. Two
            // processes with the same name, such as two "powershell" tools in one test, therefore
            // never collide on one link path.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "procs", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            // A hard link runs the same binary but under a new file name, and that file name is
            // what the monitor reads as the process name.
            Process.Start("ln", $"\"{Sleeper.Value}\" \"{path}\"").WaitForExit();
            var p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
            Started.Add(p);
            return p;
        }

        /// <summary>
        /// Kill errors are swallowed because a process can exit between the HasExited check and
        /// Kill.
        /// </summary>
        private static void EndStarted()
        {
            foreach (var p in Started)
                try { if (!p.HasExited) p.Kill(); } catch { }
            Started.Clear();
        }

        /// <summary>
        /// Matches by prefix against the text of every control in every popup that App tracks, so
        /// callers pass only the leading words of an alert.
        /// </summary>
        private static bool Alerted(string text) => App.Popups.Any(f => App.Controls(f).Any(c => c.Text.StartsWith(text)));

        /// <summary>
        /// Returns a form whose monitors are already running; with enhanced set, the Enhanced plan
        /// is chosen first.
        /// </summary>
        private static Form1 StartProtection(bool enhanced = false)
        {
            var form = App.Start();
            // The plan must be chosen before the start click, because rows such as regsvr32 and
            // loader are only blocked under the Enhanced plan.
            if (enhanced) ((ComboBox)App.Get<Panel>(form, "pnlProtectTopBar").Controls["cboProtectPlan"]).SelectedItem = "Enhanced Protection";
            App.Get<Button>(form, "btnTopStart").PerformClick();
            Assert.True(App.WaitFor(() => App.Get<Thread>(form, "_processCheckThread")?.IsAlive == true && App.Get<object>(form, "_processCreationWatcher") != null));
            // Another 500 ms of message pumping after both monitors exist, so queued UI work from
            // the start runs before the test launches a tool.
            App.Pump(500);
            return form;
        }

        // Closes the form and waits for its polling loop, whose pass can outlast the stop's own wait
        private static void Close(Form1 form)
        {
            // The thread is read before closing, and Join caps the wait at 20 seconds so a stuck
            // pass cannot hang the test run.
            var loop = App.Get<Thread>(form, "_processCheckThread");
            App.Close(form);
            loop?.Join(20000);
        }

        /// <summary>
        /// A second click on btnTopStart is the stop. After it the thread must end and the watcher
        /// field must go back to null.
        /// </summary>
        [Fact]
        public void StartRunsTheMonitorsAndStopEndsThem()
        {
            var form = StartProtection();
            try
            {
                var thread = App.Get<Thread>(form, "_processCheckThread");
                Assert.Equal("ProcessMonitor", thread.Name);

                // Listing tasks and a word holding "format" are left alone; the polling pass that ends a
                // later formatting command has looked at them first
                var listing = Tool("powershell", "Get-ScheduledTask -TaskName Updater");
                var report = Tool("report", "--output information.txt");
                var offender = Tool("job", "format D: /q /y");
                // 30 seconds covers at least one full polling pass. The two checks right after it
                // need no wait of their own, because the pass that killed offender had already
                // judged listing and report.
                Assert.True(App.WaitFor(() => offender.HasExited, 30000));
                Assert.False(listing.HasExited);
                Assert.False(report.HasExited);

                // The same button that started protection now stops it.
                App.Get<Button>(form, "btnTopStart").PerformClick();
                Assert.True(App.WaitFor(() => !thread.IsAlive));
                Assert.Null(App.Get<object>(form, "_processCreationWatcher"));

                // Nothing acts any more: neither the polling loop, the vssadmin quick check nor the WMI monitor
                var vssadmin = Tool("vssadmin", "delete shadows /all /quiet");
                // 1.5 seconds of pumping gives a stopped monitor the chance to act if it were
                // still running, so the process surviving shows that nothing is watching.
                App.Pump(1500);
                Assert.False(vssadmin.HasExited);
            }
            finally { EndStarted(); Close(form); }
        }

        /// <summary>
        /// Each row gives a tool name, a command line, whether the Enhanced plan is needed, the
        /// expected log text and the expected alert prefix. The two vssadmin rows and the two
        /// Register-ScheduledTask rows differ only in letter case, so matching has to ignore case.
        /// In the bcdedit and wmic rows, the tool name is appended to the alert.
        /// </summary>
        [Theory]
        [InlineData("vssadmin", "delete shadows /all /quiet", false, "Blocked vssadmin", "Malicious vssadmin blocked")]
        [InlineData("vssadmin", "Delete Shadows /All /Quiet", false, "Blocked vssadmin", "Malicious vssadmin blocked")]
        [InlineData("wbadmin", "delete catalog -quiet", false, "Blocked system backup deletion", "Malicious backup deletion blocked")]
        [InlineData("powershell", "-nop -w hidden -ep bypass -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQA", false, "Blocked PowerShell/CMD malicious parameters", "PowerShell/CMD malicious command blocked")]
        [InlineData("powershell", "Register-ScheduledTask -TaskName Updater -Action $a", false, "Blocked PowerShell scheduled task creation", "Malicious scheduled task creation blocked")]
        [InlineData("powershell", "register-scheduledtask -TaskName Updater -Action $a", false, "Blocked PowerShell scheduled task creation", "Malicious scheduled task creation blocked")]
        [InlineData("schtasks", "/create /tn Updater /tr \"powershell -w hidden -c iex\" /sc onlogon", false, "Blocked malicious scheduled task", "Malicious scheduled task blocked")]
        [InlineData("wmic", "/node:10.0.0.5 process call create \"cmd.exe /c whoami\"", false, "Blocked WMIC lateral movement", "WMIC remote execution blocked")]
        [InlineData("regsvr32", "/s /n /u /i:http://evil.example/x.sct scrobj.dll", true, "Blocked DLL injection", "🛡️ Suspicious DLL injection blocked")]
        [InlineData("bcdedit", "/set {default} recoveryenabled No", false, "Blocked malicious system tool", "Malicious system tool blocked: bcdedit")]
        [InlineData("powershell", "-c wmic shadowcopy delete /nointeractive", false, "Blocked malicious invocation of system tool", "System tool malicious command blocked: wmic")]
        [InlineData("format", "D: /q /y", false, "Blocked disk formatting/unmounting", "Disk formatting/unmounting blocked")]
        [InlineData("sc", "stop WinDefend", false, "Blocked system service disabling", "System service disabling blocked")]
        [InlineData("loader", "-p 1234 CreateRemoteThread WriteProcessMemory VirtualAllocEx", true, "Blocked remote injection attempt", "Remote injection attempt blocked")]
        public void ProcessRuleKillsLogsCountsAndAlerts(string tool, string args, bool enhanced, string log, string alert)
        {
            var form = StartProtection(enhanced);
            try
            {
                var offender = Tool(tool, args);
                // The assertion messages tell a kill that never happened apart from a missing log
                // or alert.
                Assert.True(App.WaitFor(() => offender.HasExited, 30000), "still running");
                Assert.True(App.WaitFor(() => App.Logged(form, log) && Alerted(alert), 5000), "no log or alert");
                // Checks for at least 1 rather than exactly 1, which leaves room for more than one
                // block being counted for the same process.
                Assert.True(App.Get<int>(form, "_todayBlockCount") >= 1);
                Assert.True(App.Get<int>(form, "_totalBlockCount") >= 1);
            }
            finally { EndStarted(); Close(form); }
        }
    
        /// <summary>
        /// swprv's Start is set to 4 before protection starts, so the start-time repair has
        /// something to undo; the expected repaired value is 3. Afterwards VSS is tampered with
        /// while running, to test the periodic registry check.
        /// </summary>
        [Fact]
        public void RuntimeProtectionsRunAtStartAndTamperedRegistryIsPutBack()
        {
            const string services = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
            Registry.SetValue(services + "swprv", "Start", 4, RegistryValueKind.DWord);
            var form = StartProtection();
            try
            {
                // The DiskQuota value is the signal that the start-time protections have run; the
                // values after it are then read without waiting. 1.Equals tolerates a missing
                // value, because GetValue returns null in that case instead of throwing.
                Assert.True(App.WaitFor(() => 1.Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\DiskQuota", "Enable", null))));
                Assert.Equal(3, Registry.GetValue(services + "swprv", "Start", null));
                Assert.True(App.Logged(form, "swprv service re-enabled (was disabled)"));
                Assert.Equal(2, Registry.GetValue(services + "VSS", "Start", null));
                Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\BackupRestore", "DisableDelete", null));
                Assert.Equal(0, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", null));
                Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\Group Policy", "DisableGroupPolicy", null));
                Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "DisableConfig", null));

                Registry.SetValue(services + "VSS", "Start", 4, RegistryValueKind.DWord);
                // Moving the counter to one below the interval makes the very next polling pass a
                // registry check, so the test need not wait out a whole interval of passes.
                App.Set(form, "_registryCheckCounter", App.Get<int>(form, "REGISTRY_CHECK_INTERVAL") - 1); // the next pass is a registry check
                Assert.True(App.WaitFor(() => 2.Equals(Registry.GetValue(services + "VSS", "Start", null)), 30000));
                Assert.True(App.WaitFor(() => App.Logged(form, "VSS configuration restored (was 4)")));
            }
            finally { Close(form); }
        }

        /// <summary>
        /// TZ sets what the runtime treats as local time, and ClearCachedData makes
        /// TimeZoneInfo.Local be read again. DateTime.Now therefore shifts without touching the
        /// machine clock. null removes the variable and goes back to the default zone.
        /// </summary>
        private static void SetTimeZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        [Fact]
        public void LocalTimeJumpIsReportedAndSetBack()
        {
            // Each time the app sets the local time, a line is appended to this log. It is deleted
            // first, so that the last line read later comes from this test.
            string setTimes = Path.Combine(App.StubState, "localtime.log");
            File.Delete(setTimes);
            SetTimeZone("Asia/Kolkata");
            var form = StartProtection();
            try
            {
                // The local clock jumps 15 minutes forward; the machine's clock is not touched
                SetTimeZone("Asia/Kathmandu");
                Assert.True(App.WaitFor(() => App.Logged(form, "Time restored to: ") && Alerted("Time tampering detected! Time has been restored."), 30000));
                // Only the start of the jump figure is matched; whatever follows it in the log
                // text is left free.
                Assert.True(App.Logged(form, "Time tampering detected! Jumped 9"));
                // The last time written is the one the app set when it restored the clock.
                var restored = DateTime.Parse(File.ReadAllLines(setTimes).Last());
                // The restored time should trail the shifted DateTime.Now by the 15-minute jump.
                // The 14 to 16 range absorbs the delay before the monitor noticed the jump.
                Assert.InRange((DateTime.Now - restored).TotalMinutes, 14, 16);

                // A change made while the rule is off is no tampering once it is back on
                var rule = App.Get<Dictionary<string, Dictionary<string, bool>>>(form, "ProtectItems")["System Runtime Control"];
                rule["Prevent malicious system time modification"] = false;
                SetTimeZone("Asia/Kolkata");
                // Each round waits for _diskCheckCounter to change, meaning one monitor pass
                // finished. Rounds 0 and 1 set the rule false after their pass, so at least two
                // passes run with the rule off after the switch back. Rounds 2 and 3 observe
                // passes with it on. No "(backward)" log means the monitor took the changed time
                // as its new baseline and did not report it as tampering.
                for (int pass = 0; pass < 4; pass++)
                {
                    int counter = App.Get<int>(form, "_diskCheckCounter");
                    Assert.True(App.WaitFor(() => App.Get<int>(form, "_diskCheckCounter") != counter, 30000));
                    rule["Prevent malicious system time modification"] = pass >= 1;
                }
                Assert.False(App.Logged(form, "(backward)"));
            }
            finally { SetTimeZone(null); Close(form); }
        }

        [Fact]
        public void SelfProtectionMarksTheProcessCriticalFromSettingsAndAtStart()
        {
            // The file carries this process's id, so the check reads what was set for this very
            // process.
            string critical = Path.Combine(App.StubState, $"critical-{Process.GetCurrentProcess().Id}");
            var form = App.Start();
            try
            {
                App.Get<Button>(form, "btnSetting").PerformClick();
                var box = App.Get<CheckBox>(form, "chkSelfProtect");
                // The checkbox handler must have written the file by the time the next line reads
                // it, since the read does not wait.
                box.Checked = true;
                Assert.Equal("1", File.ReadAllText(critical).Trim());
                Assert.Contains(App.Dialogs, d => d.EndsWith("Self-protection enabled"));
                box.Checked = false;
                Assert.Equal("0", File.ReadAllText(critical).Trim());

                box.Checked = true;
                // Deleting the file while the box stays checked proves that the start of
                // protection writes the flag again on its own.
                File.Delete(critical);
                App.Get<Button>(form, "btnTopStart").PerformClick();
                Assert.True(App.WaitFor(() => File.Exists(critical)));
                Assert.Equal("1", File.ReadAllText(critical).Trim());
            }
            finally { Close(form); }
        }
    }
}
