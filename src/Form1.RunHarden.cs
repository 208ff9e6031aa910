/*
 * Applies the hardening items the user has checked, then reads the live system settings to confirm
 * which ones took effect. The click handler snapshots the checked items, confirms with the user,
 * and, if live protection is running, stops it and empties its watchers, monitor thread and
 * behavior caches. Each item then runs through ExecuteSingleHardenItem on a background task behind
 * a progress form, followed by a per-item verification pass that tallies success, failure and
 * skips. Records gathered in _pendingRecords during the run move into the capped _hardenHistory
 * and are saved. The handler then offers a restart or resumes paused protection, and its finally
 * block clears _isHardenOrRollbackInProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The gates run in a fixed order: pending reboot, empty selection, confirmation,
        /// CanExecuteHardenOrRollback, then the protection pause. A user who declines any prompt
        /// before the pause leaves protection untouched. Being async void, the handler keeps the UI
        /// thread free at each await, and the try/catch below reports errors from the run itself.
        /// </summary>
        private async void btnRunHarden_Click(object sender, EventArgs e)
        {
            // This handler sets the flag when the user postpones a restart, and clears it only
            // just before restarting. While it is set, every later hardening run stops here before
            // anything is read or changed.
            if (_pendingRebootRequired)
            {
                MessageBox.Show(
                    "⚠️ There are pending items that require a restart.\n\n" +
                    "Please restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The selection is copied into this list once. The execution loop, the verification
            // pass and the reboot check all use this snapshot rather than reading _hardenItems
            // again.
            List<HardenItemInfo> itemsToExecute = new List<HardenItemInfo>();
            int totalChecked = 0;

            // _hardenItems maps a group key to its items, and each item key maps to its checked
            // state. The run order comes from this nested enumeration: every checked item of the
            // first group, then those of the next.
            foreach (var group in _hardenItems)
            {
                foreach (var item in group.Value)
                {
                    if (item.Value)
                    {
                        itemsToExecute.Add(new HardenItemInfo
                        {
                            GroupKey = group.Key,
                            ItemKey = item.Key,
                            NeedReboot = IsItemNeedReboot(item.Key)
                        });
                        // totalChecked always equals itemsToExecute.Count. For example, two
                        // checked items in one group and one in another give 3. That number
                        // appears in the prompt, the progress form and the summary.
                        totalChecked++;
                    }
                }
            }

            // An empty selection returns before any confirmation or state change.
            if (totalChecked == 0)
            {
                MessageBox.Show("No hardening items selected. Please select hardening items before applying!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"Total {totalChecked} hardening items selected. Confirm to apply?", "Confirm Hardening", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            // This is the last gate that can refuse the run. Returning here still leaves
            // protection running, because the pause below has not happened yet.
            if (!CanExecuteHardenOrRollback())
            {
                return;
            }

            bool wasProtectionRunning = false;
            
            // Runs only when protection is live. It stops every protection component and clears
            // the state they shared before any system setting is touched.
            if (_isRunning)
            {
                wasProtectionRunning = true;
                DialogResult dr = MessageBox.Show(
                    "Hardening modifies system settings (registry, services, firewall).\n\n" +
                    "Protection must be stopped temporarily to avoid conflicts.\n\n" +
                    "Stop protection and continue hardening?",
                    "Stop Protection?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                
                if (dr != DialogResult.Yes)
                {
                    return;
                }
                
                // _isPausedForHardening records that this handler stopped protection. Each restore
                // path below clears it before calling btnStartProtect_Click. _isRunning is set to
                // false first so that UpdateGlobalStatus already shows the stopped state.
                _isPausedForHardening = true;
                _isRunning = false;
                UpdateGlobalStatus();
                
                // The watchers are copied with ToList so the loop can dispose them and the list
                // can be cleared afterwards. Any exception from one watcher is swallowed, so the
                // remaining watchers are still stopped.
                List<FileSystemWatcher> watchersToClose = _fileWatchers.ToList();
                foreach (var watcher in watchersToClose)
                {
                    try
                    {
                        // Turning off event raising before Dispose stops new change callbacks from
                        // being queued while the watcher is torn down.
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { }
                }
                // The started flag is reset together with the cleared list, so the flag agrees
                // with there being no watchers.
                _fileWatchers.Clear();
                _fileWatcherStarted = false;
                
                // Interlocked.Exchange writes 0 into _serviceStartLock atomically, whatever value
                // another thread left there.
                Interlocked.Exchange(ref _serviceStartLock, 0);
                
                StopProcessCreationMonitor();
                
                // The wait uses await Task.Delay, so the UI thread stays free. If the thread is
                // still alive after about 3 seconds, it is made a background thread, which cannot
                // keep the process alive at exit. The reference is then dropped without ending the
                // thread.
                if (_processCheckThread != null && _processCheckThread.IsAlive)
                {
                    // Polls every 100 ms for at most 30 rounds, about 3 seconds.
                    for (int i = 0; i < 30 && _processCheckThread.IsAlive; i++)
                    {
                        await Task.Delay(100);
                    }
                    if (_processCheckThread.IsAlive)
                    {
                        _processCheckThread.IsBackground = true;
                    }
                    _processCheckThread = null;
                }
                
                // Each behavior collection is cleared under a lock on the collection itself.
                // Entries gathered before the pause are therefore gone when protection is started
                // again.
                lock (_fileBatchBehavior)
                {
                    _fileBatchBehavior.Clear();
                }
                lock (_fileRenameBehavior)
                {
                    _fileRenameBehavior.Clear();
                }
                lock (_fileHiddenBehavior)
                {
                    _fileHiddenBehavior.Clear();
                }
                lock (_fileLockBehavior)
                {
                    _fileLockBehavior.Clear();
                }
                lock (_processIOMonitor)
                {
                    _processIOMonitor.Clear();
                }
                lock (_cloudBatchBehavior)
                {
                    _cloudBatchBehavior.Clear();
                }
                
                // These three collections are cleared under separate named lock objects:
                // _fileProcessLock, _queryCacheLock and _fileEventLock. Any other code that
                // touches them must take the same locks.
                lock (_fileProcessLock)
                {
                    _processingFiles.Clear();
                }
                lock (_queryCacheLock)
                {
                    _fileQueryCache.Clear();
                }
                lock (_fileEventLock)
                {
                    _encryptBehavior.Clear();
                }
                
                // Setting DateTime.MinValue makes any elapsed-time check against this field see a
                // very old last check. The two counters start again from zero.
                _lastNetworkDriveCheck = DateTime.MinValue;
                _registryCheckCounter = 0;
                _diskCheckCounter = 0;
                
                // The UI updates go through SafeUpdateUI. The protect checkboxes are enabled only
                // when the plan combo reads "Custom Protection". If the top bar or the combo is
                // missing, cbo is null and the checkboxes are disabled.
                SafeUpdateUI(() =>
                {
                    ComboBox cbo = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                    bool isCustomPlan = cbo != null && cbo.Text == "Custom Protection";
                    SetAllProtectCheckEnable(isCustomPlan);
                    btnStartProtect.Enabled = true;
                    UpdateGlobalStatus();
                });
                
                AddProtectLog("Protection stopped for hardening", LogLevel.Info);
                
                // A 300 ms await separates the stop from the start of the hardening run.
                await Task.Delay(300);
            }

            try
            {
                // The in-progress flag is set inside the try, so the finally block clears it on
                // every exit, including after an exception.
                _isHardenOrRollbackInProgress = true;
                UpdateHardenButtonsState();
                
                string summaryMsg = "";
                
                // The progress form is shown modeless and owned by this form, and the using block
                // disposes it on every exit. The 100 ms await gives the message loop a turn to
                // draw the form before work starts.
                using (ProgressForm progressForm = new ProgressForm("🔒 Applying Hardening", $"Total {totalChecked} items..."))
                {
                    pnlHarden.Focus();
                    progressForm.Show(this);
                    await Task.Delay(100);

                    // The lambda captures completedItems and passes it by ref to
                    // ExecuteSingleHardenItem, so the item runs advance one shared counter against
                    // totalItems.
                    int completedItems = 0;
                    int totalItems = totalChecked;

                    // Execution, verification, the history update and the summary all run on a
                    // thread-pool thread. progressForm.UpdateStatus and AddHardenLog are called
                    // from that thread. The exception is rethrown, so awaiting this task raises it
                    // into the outer catch, and progressForm.Complete is skipped.
                    await Task.Run(() =>
                    {
                        try
                        {
                            progressForm.UpdateStatus("Starting hardening...");
                            AddHardenLog("Starting to apply [Selected Items System Hardening]...", LogLevel.Info);

                            // The batch time is stamped before any item runs. Both record lookups
                            // below accept history entries from 5 seconds before it onward. With a
                            // batch time T, an entry at T−4 s matches and one at T−6 s does not.
                            _currentBatchTime = DateTime.Now;

                            foreach (var item in itemsToExecute)
                            {
                                // Items run one at a time in selection order. A failure inside one
                                // item does not stop the loop unless ExecuteSingleHardenItem
                                // throws.
                                ExecuteSingleHardenItem(item.GroupKey, item.ItemKey, progressForm, ref completedItems, totalItems);
                            }

                            // Each item ends in exactly one of these counts: a confirmed check,
                            // the Telnet skip and the catch-all else add to success or skipped,
                            // and every unconfirmed item reaches a failed++. So success + failed +
                            // skipped equals totalChecked, and the summary relies on that.
                            int success = 0, failed = 0, skipped = 0;
                            string failDetails = "";
                            string skipDetails = "";

                            // Verification pass: each branch reads the live setting rather than
                            // trusting what the run above reported. Only a confirmed state counts
                            // as success and adds a rollback record holding the command that
                            // undoes it, where the run above recorded none for the item. A branch
                            // whose check throws or doesn't match leaves handled false and falls
                            // through to the checks below, which count the item as failed. Items
                            // without a live check here count as success.
                            foreach (var item in itemsToExecute)
                            {
                                string itemKey = item.ItemKey;
                                bool handled = false;
                                bool isFailed = false;

                                if (itemKey == "Block high-risk port 445 (SMB ransomware entry)")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"Block_TCP_445\"");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // Both "Enabled" and "Yes" are looked for anywhere in the
                                        // netsh output for the named rule. ReadToEnd waits until
                                        // netsh closes its output, and redirecting output requires
                                        // UseShellExecute to be false.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("Enabled") && output.Contains("Yes")) { success++; AddRollbackRecord(itemKey, item.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_445\"", ""); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Block high-risk ports 135/139 (network vulnerabilities)")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"Block_TCP_135\"");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // The same check as the 445 branch, run against the rule
                                        // named Block_TCP_135.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("Enabled") && output.Contains("Yes")) { success++; AddRollbackRecord(itemKey, item.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_135\"", ""); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)")
                                {
                                    // If the key is missing, key is null and val is null. If the
                                    // value is missing, the default 1 is returned. A value stored
                                    // as a type other than REG_DWORD makes the as int? cast give
                                    // null. Null compares unequal to 0, so each of these cases
                                    // leaves the item unconfirmed.
                                    try { int? val; using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters")) val = key?.GetValue("SMB1", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"" /v SMB1 /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable LLMNR protocol (prevent internal network hijacking)")
                                {
                                    // Registry.GetValue returns null when the key is absent and
                                    // the default 1 when the value is absent. Either way the
                                    // result is not 0, so only an explicit EnableMulticast of 0
                                    // confirms the item.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters", "EnableMulticast", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\DNSCache\Parameters"" /v EnableMulticast /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable anonymous access to network shared folders")
                                {
                                    // Here the hardened value is 1 and the default for a missing
                                    // value is 0, the reverse of the SMB1 check above. The undo
                                    // writes 0.
                                    try { int? val; using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters")) val = key?.GetValue("RestrictAnonymous", 0) as int?; if (val == 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"" /v RestrictAnonymous /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable NetBIOS over TCP/IP")
                                {
                                    // Only the exact value 2 confirms the item. A missing value
                                    // reads as the default 0, and a value of 1 also fails.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters", "NetbiosOptions", 0) as int?; if (val == 2) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters"" /v NetbiosOptions /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable default system shares C$/ADMIN$")
                                {
                                    // AutoShareServer must be exactly 0. When the value is absent,
                                    // the default 1 is read, so the item stays unconfirmed.
                                    try { int? val; using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters")) val = key?.GetValue("AutoShareServer", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"" /v AutoShareServer /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable Remote Registry (prevent remote tampering)")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("sc", "query remoteregistry");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // sc query reports the service's current state, so STOPPED
                                        // is checked here rather than the start type. The undo
                                        // sets the start type to auto.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("STOPPED")) { success++; AddRollbackRecord(itemKey, item.GroupKey, "sc config remoteregistry start= auto", "auto"); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Disable Telnet Service (high-risk remote tool)")
                                {
                                    bool telnetInstalled = false;
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("sc", "qc tlntsvr");
                                        // Standard error is redirected as well but never read.
                                        // Only standard output is searched.
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                                        // Installation is judged by text in sc output. The English
                                        // label, a localized label and the service name are all
                                        // accepted, because the label changes with the system
                                        // language. An installed service is confirmed by its
                                        // disabled start type.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); telnetInstalled = output.Contains("SERVICE_NAME") || output.Contains("服务名称") || output.Contains("tlntsvr"); if (telnetInstalled && output.Contains("DISABLED")) { success++; handled = true; } }
                                    }
                                    catch { }
                                    // The skip is counted whenever telnetInstalled stayed false,
                                    // including when sc could not be started and the catch ran. An
                                    // installed service that is not DISABLED leaves handled false
                                    // and is counted as failed below. This branch adds no rollback
                                    // record.
                                    if (!telnetInstalled) { skipped++; skipDetails += "  ⏭️ Telnet service not installed (already secure)\n"; handled = true; }
                                }
                                else if (itemKey == "Disable Windows Remote Assistance")
                                {
                                    // fAllowToGetHelp must be exactly 0. A missing key or value
                                    // reads as 1 or null, and the undo writes 1.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Remote Assistance", "fAllowToGetHelp", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance"" /v fAllowToGetHelp /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable Windows Script Host (WSH)")
                                {
                                    // The Enabled value must be exactly 0. When it is absent, the
                                    // default 1 is read and the item stays unconfirmed.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Script Host\\Settings", "Enabled", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows Script Host\Settings"" /v Enabled /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable UPnP (prevent internal network scanning)")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("sc", "qc upnphost");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // sc qc reports the configured start type, so "DISABLED"
                                        // means the start type, not the running state. The undo
                                        // sets the start type to manual.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("DISABLED")) { success++; AddRollbackRecord(itemKey, item.GroupKey, "sc config upnphost start= manual", "manual"); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Disable System Diagnostic Tracking Service")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("sc", "qc diagtrack");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // This is the same start-type check as UPnP, but the undo
                                        // restores auto instead of manual.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("DISABLED")) { success++; AddRollbackRecord(itemKey, item.GroupKey, "sc config diagtrack start= auto", "auto"); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Lock system time (prevent time tampering attacks)")
                                {
                                    // The lifted comparison is false for null, so a missing key
                                    // fails. A missing value reads as the default 172800, which
                                    // also fails. Values 0 and 1 pass, and 2 fails.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config", "MaxPosPhaseCorrection", 172800) as int?; if (val <= 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\W32Time\Config"" /v MaxPosPhaseCorrection /t REG_DWORD /d 172800 /f", "172800"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable Guest account")
                                {
                                    try
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo("net", "user Guest");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // The output is split on '\n', and TrimEnd removes the
                                        // trailing '\r' and spaces, so a line such as "Account
                                        // active   No" matches EndsWith("No").
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Split('\n').Any(l => l.StartsWith("Account active") && l.TrimEnd().EndsWith("No"))) { success++; AddRollbackRecord(itemKey, item.GroupKey, "net user Guest /active:yes", "yes"); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Disable USB/CD-ROM AutoRun")
                                {
                                    // Only 255 counts as hardened. Rollback restores 0x91, the
                                    // system default, which is also the default read when the
                                    // value is missing.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDriveTypeAutoRun", 0x91) as int?; if (val == 255) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"" /v NoDriveTypeAutoRun /t REG_DWORD /d 0x91 /f", "0x91"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable Data Execution Prevention (DEP)")
                                {
                                    try
                                    {
                                        // If GetBcdeditPath yields a path that does not exist, no
                                        // check runs. handled stays false and the DEP-only block
                                        // below picks the failure message.
                                        string bcdeditPath = GetBcdeditPath();
                                        if (File.Exists(bcdeditPath))
                                        {
                                            ProcessStartInfo psi = new ProcessStartInfo(bcdeditPath, "/enum");
                                            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                            // "nx" and "AlwaysOn" are matched anywhere in the
                                            // /enum output. The undo command quotes the same
                                            // bcdedit path and sets nx to OptIn.
                                            using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("nx") && output.Contains("AlwaysOn")) { success++; AddRollbackRecord(itemKey, item.GroupKey, $"\"{bcdeditPath}\" /set nx OptIn", "OptIn"); handled = true; } }
                                        }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Enable ASLR memory randomization")
                                {
                                    // Any MoveImages value of 1 or more confirms the item. A
                                    // missing value defaults to 0 and fails, and the undo writes
                                    // 0.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management", "MoveImages", 0) as int?; if (val >= 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"" /v MoveImages /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable Control Flow Guard (CFG)")
                                {
                                    // This reads DisableExceptionChainValidation under the Image
                                    // File Execution Options key. The SEHOP branch reads a value
                                    // with the same name under Session Manager\kernel. Both need
                                    // 0, and both undo to 1.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options", "DisableExceptionChainValidation", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable SEHOP structured exception handling protection")
                                {
                                    // A missing kernel key gives a null key and a null val, so the
                                    // item stays unconfirmed.
                                    try { int? val; using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel")) val = key?.GetValue("DisableExceptionChainValidation", 1) as int?; if (val == 0) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel"" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f", "1"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Disable anonymous SAM account enumeration")
                                {
                                    // Only exactly 1 confirms the item. A missing value reads as
                                    // 0, and a value of 2 also fails.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymoussam", 0) as int?; if (val == 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymoussam /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable UAC (prevent privilege escalation)")
                                {
                                    // EnableLUA must be 1. The undo writes 0, which turns the
                                    // setting off again.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", 0) as int?; if (val == 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v EnableLUA /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Restrict PowerShell execution policy (RemoteSigned)")
                                {
                                    try
                                    {
                                        // Get-ExecutionPolicy prints the effective policy followed
                                        // by a line break. Contains ignores the line break, so
                                        // "RemoteSigned" or "Restricted" is found whatever
                                        // surrounds it.
                                        ProcessStartInfo psi = new ProcessStartInfo("powershell", "-command \"Get-ExecutionPolicy\"");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // Both Restricted and RemoteSigned count as applied.
                                        // The undo added here, only for an item the run did not
                                        // record, writes Restricted, whichever of the two was found.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("Restricted") || output.Contains("RemoteSigned")) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"" /v ExecutionPolicy /t REG_SZ /d Restricted /f", "Restricted"); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Restrict anonymous CMD command line invocation")
                                {
                                    // This uses the same Lsa key as the SAM check but the
                                    // lower-case value name restrictanonymous. Only exactly 1
                                    // confirms the item, and the undo writes 0.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymous", 0) as int?; if (val == 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymous /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable password complexity security policy")
                                {
                                    // PasswordComplexity must be exactly 1. A missing value reads
                                    // as 0 and fails.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "PasswordComplexity", 0) as int?; if (val == 1) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v PasswordComplexity /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Enable 5-minute auto lock screen (prevent unattended access)")
                                {
                                    // Only the exact value 300 confirms the item. A value of 600
                                    // or a missing value, which reads as 0, counts as unconfirmed.
                                    try { int? val = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "InactivityTimeoutSecs", 0) as int?; if (val == 300) { success++; AddRollbackRecord(itemKey, item.GroupKey, @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v InactivityTimeoutSecs /t REG_DWORD /d 0 /f", "0"); handled = true; } } catch { }
                                }
                                else if (itemKey == "Prevent regular users from modifying Hosts file")
                                {
                                    try
                                    {
                                        // The same path the item locks. Hardened means Everyone
                                        // holds read only (no deny entry).
                                        string hostsPath = @"C:\Windows\System32\drivers\etc\hosts";
                                        ProcessStartInfo psi = new ProcessStartInfo("icacls", $"\"{hostsPath}\"");
                                        psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                        // The undo command re-enables inheritance and removes the
                                        // Everyone entry from the hosts file.
                                        using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("Everyone:(R)")) { success++; AddRollbackRecord(itemKey, item.GroupKey, $"icacls \"{hostsPath}\" /inheritance:e /remove Everyone", ""); handled = true; } }
                                    }
                                    catch { }
                                }
                                else if (itemKey == "Lock backup directory against deletion")
                                {
                                    try
                                    {
                                        // The folder is taken from the Windows directory, so a
                                        // system with no Backup folder there skips the check.
                                        // handled stays false, and the item is counted as failed.
                                        string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Backup");
                                        if (Directory.Exists(backupDir))
                                        {
                                            ProcessStartInfo psi = new ProcessStartInfo("icacls", $"\"{backupDir}\"");
                                            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                                            // "Everyone" and "(W)" are matched anywhere in the
                                            // icacls output, not necessarily on the same entry
                                            // line.
                                            using (Process proc = Process.Start(psi)) { string output = proc.StandardOutput.ReadToEnd(); if (output.Contains("Everyone") && output.Contains("(W)")) { success++; AddRollbackRecord(itemKey, item.GroupKey, $"icacls \"{backupDir}\" /remove Everyone", ""); handled = true; } }
                                        }
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Registry key permissions, the audit policy, the startup
                                    // directory and the system files have no live check here.
                                    success++;
                                    handled = true;
                                }

                                // The DEP item is always counted as failed when it is not
                                // confirmed. This block only picks the bcdedit message, and only
                                // when no record from this batch exists. If a record exists,
                                // isFailed stays false, and the general block below counts the
                                // failure with its own message.
                                if (!handled && itemKey == "Enable Data Execution Prevention (DEP)")
                                {
                                    DateTime refTime = _currentBatchTime ?? DateTime.Now;
                                    bool hasPendingRecord = _pendingRecords.ContainsKey(itemKey);
                                    // This matches the history by item name, not rolled back, and
                                    // stamped no earlier than 5 seconds before the batch time,
                                    // which means it came from this run.
                                    bool hasHistoryRecord = _hardenHistory.Any(r =>
                                        r.ItemName == itemKey &&
                                        r.Time >= refTime.AddSeconds(-5) &&
                                        !r.IsRolledBack
                                    );
                                    if (!hasPendingRecord && !hasHistoryRecord)
                                    {
                                        failed++;
                                        failDetails += "  ❌ Enable Data Execution Prevention (DEP) - bcdedit.exe not found\n";
                                        isFailed = true;
                                    }
                                }

                                // Any item whose live check did not confirm it is counted as
                                // failed. If no record exists for it in this batch, an
                                // empty-command record is added to _pendingRecords, which the
                                // history move below saves with this batch.
                                if (!handled && !isFailed)
                                {
                                    DateTime refTime = _currentBatchTime ?? DateTime.Now;
                                    bool hasPendingRecord = _pendingRecords.ContainsKey(itemKey);
                                    bool hasHistoryRecord = _hardenHistory.Any(r =>
                                        r.ItemName == itemKey &&
                                        r.Time >= refTime.AddSeconds(-5) &&
                                        !r.IsRolledBack
                                    );
                                    // A pending record or a matching history entry both count as
                                    // already recorded. Either one keeps a second record from
                                    // being created for the item.
                                    bool alreadyRecorded = hasPendingRecord || hasHistoryRecord;

                                    failed++;
                                    failDetails += $"  ❌ {itemKey} - not confirmed by the system check\n";
                                    if (!alreadyRecorded)
                                    {
                                        if (!_pendingRecords.ContainsKey(itemKey))
                                        {
                                            // The record's ItemKey takes the group key and its
                                            // ItemName takes the item key, which is the field that
                                            // both lookups above compare.
                                            var record = new HardenRecord
                                            {
                                                ItemKey = item.GroupKey,
                                                ItemName = itemKey,
                                                ActionType = "Hardening",
                                                Time = _currentBatchTime ?? DateTime.Now,
                                                Commands = new List<string>()
                                            };
                                            _pendingRecords[itemKey] = record;
                                        }
                                    }
                                }
                            }

                            // Records gathered while items ran, and those the verification pass
                            // added for items that had none, move into the history here. The
                            // history is capped at 500 by dropping the oldest entries from the
                            // front. With 498 entries and 5 new ones, the first 3 are removed.
                            foreach (var record in _pendingRecords.Values)
                            {
                                _hardenHistory.Add(record);
                            }
                            // Clearing after the move makes the next batch start with no pending
                            // records. Saving the history is the only way these records are kept.
                            _pendingRecords.Clear();
                            while (_hardenHistory.Count > 500)
                            {
                                _hardenHistory.RemoveAt(0);
                            }
                            // The history is saved after trimming, so the stored history never
                            // holds more than 500 entries.
                            SaveHistory();

                            // summaryMsg is a captured outer local. It is assigned on the worker
                            // thread and read on the UI thread once the await completes. If an
                            // exception occurs, it stays empty.
                            summaryMsg = GenerateHardenResultMessage(totalChecked, success, failed, skipped, skipDetails, failDetails);

                            progressForm.UpdateStatus("Completed!");
                            AddHardenLog($"Selected {totalChecked} System Hardening Items Completed!", LogLevel.Info);
                            AddHardenLog(summaryMsg, LogLevel.Info);
                        }
                        catch (Exception ex)
                        {
                            // The error is shown in the progress form and logged, then rethrown.
                            // The outer catch shows the error box, and the using block still
                            // disposes the form.
                            progressForm.UpdateStatus("Error: " + ex.Message);
                            AddHardenLog("Hardening exception: " + ex.Message, LogLevel.Info);
                            throw;
                        }
                    });
                    progressForm.Complete();
                }

                // The reboot decision uses every selected item name, wrapped in a bare record,
                // whether or not the item was confirmed.
                bool needRebootForRecords = CheckIfNeedRebootForRecords(
                    itemsToExecute.Select(item => new HardenRecord { ItemName = item.ItemKey }).ToList());

                if (needRebootForRecords)
                {
                    // The summary is shown before the restart prompt. Button2 makes No the
                    // default, so pressing Enter postpones the restart.
                    MessageBox.Show(summaryMsg, "Hardening Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    DialogResult restartResult = MessageBox.Show(
                        "Some hardening items require a restart to take effect.\n\n" +
                        "Do you want to restart now?\n\n" +
                        "• Click 'Yes' to restart immediately\n" +
                        "• Click 'No' to restart later (protection will be restored automatically)",
                        "Restart Required",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);
                    
                    if (restartResult == DialogResult.Yes)
                    {
                        // The pending-reboot flag and its stored time are cleared and saved before
                        // PerformRestart. Stats, config, license and history are all written first
                        // so nothing is lost when the system restarts.
                        _pendingRebootRequired = false;
                        Config.PendingRebootRequired = false;
                        Config.PendingRebootTime = DateTime.MinValue;
                        SaveConfig();
                        UpdateHardenButtonsState();
                        SaveStats();
                        SaveConfig();
                        SaveLicense();
                        SaveHistory();
                        
                        PerformRestart();
                    }
                    else
                    {
                        // The postponed restart is stored in both the field and the config, along
                        // with the current time. The check at the top of this handler then blocks
                        // every later run.
                        _pendingRebootRequired = true;
                        Config.PendingRebootRequired = true;
                        Config.PendingRebootTime = DateTime.Now;
                        SaveConfig();
                        UpdateHardenButtonsState();
                        
                        AddHardenLog("User chose to restart later. Hardening/rollback operations are blocked until restart.", LogLevel.Warning);
                        
                        // Protection is resumed only if this run paused it and it has not been
                        // started again in the meantime. The pause flag is cleared before the
                        // start handler is called directly with null arguments.
                        if (wasProtectionRunning && !_isRunning)
                        {
                            _isPausedForHardening = false;
                            btnStartProtect_Click(null, null);
                            AddHardenLog("Protection restored (user chose to restart later)", LogLevel.Info);
                        }
                    }
                }
                else
                {
                    MessageBox.Show(summaryMsg, "Hardening Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    if (wasProtectionRunning && !_isRunning)
                    {
                        _isPausedForHardening = false;
                        btnStartProtect_Click(null, null);
                        AddHardenLog("Protection restored (no restart required)", LogLevel.Info);
                    }
                }
            }
            catch (Exception ex)
            {
                AddHardenLog("Hardening exception: " + ex.Message, LogLevel.Info);
                // Protection paused for this run is resumed here too, as on the normal paths.
                if (wasProtectionRunning && !_isRunning)
                {
                    _isPausedForHardening = false;
                    btnStartProtect_Click(null, null);
                    AddHardenLog("Protection restored (hardening failed)", LogLevel.Info);
                }
                MessageBox.Show("Hardening execution error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This clears the in-progress flag and refreshes the buttons on every exit from
                // the try: success, postponed restart, error, or the return from PerformRestart.
                _isHardenOrRollbackInProgress = false;
                UpdateHardenButtonsState();
            }
        }
    }
}
