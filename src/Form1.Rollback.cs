/*
 * Undoes hardening steps by re-running the reverse commands stored on each history record, newest
 * first. The rollback click handler takes the records not yet rolled back and asks the user for a
 * cut-off time. It can stop live protection, then runs each record's commands through RunCmd on a
 * background task, saves the history and offers a restart. RunCmdWithHistory is the forward
 * counterpart: it runs a hardening command and collects its reverse command in _pendingRecords
 * keyed by item name, but while _isRollingBack is set it runs only the reverse command.
 * SaveHistory and LoadHistory keep at most the newest 500 records in an XML file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        #region ==================== 加固标签 ====================

        /// <summary>
        /// Runs on the UI thread as an async void handler. Dialogs and the protection shutdown
        /// happen here, the command loop runs on the thread pool, and the result and restart
        /// prompts follow once the loop ends.
        /// </summary>
        private async void btnRollbackHarden_Click(object sender, EventArgs e)
        {
            // A pending restart blocks rollback before any state is touched; the same check is
            // repeated inside CanExecuteHardenOrRollback, which also rejects a second concurrent
            // operation.
            if (_pendingRebootRequired)
            {
                MessageBox.Show("⚠️ There are pending items that require a restart.\n\n" +
                    "Please restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!CanExecuteHardenOrRollback())
            {
                return;
            }

            // Clears reverse entries left over from any earlier forward run, so they are not mixed
            // into state built during this rollback.
            _pendingRecords.Clear();

            // Records already rolled back stay in the history but are no longer candidates, so
            // repeated rollbacks walk further back in time.
            var records = _hardenHistory.Where(r => !r.IsRolledBack).ToList();
            if (records.Count == 0)
            {
                MessageBox.Show("No hardening time points available to rollback, or already rolled back to earliest point!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<HardenRecord> toRollback = null;
            string rollbackDesc = "";
            bool needRebootForRollback = false;
            using (var dialog = new RollbackDialog(records))
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;

                // A null SelectedTime means the whole candidate list. Otherwise every record at or
                // after the chosen time is taken; with records at 10:00, 10:05 and 10:10 and a
                // cut-off of 10:05, the 10:10 and 10:05 records are chosen, newest first.
                var targetTime = dialog.SelectedTime;
                if (targetTime == null)
                {
                    toRollback = new List<HardenRecord>(records);
                    rollbackDesc = $"All {records.Count} hardening operations";
                }
                else
                {
                    toRollback = records.Where(r => r.Time >= targetTime.Value)
                        .OrderByDescending(r => r.Time).ToList();
                    rollbackDesc = $"{targetTime.Value:yyyy-MM-dd HH:mm:ss} and later - {toRollback.Count} hardening operations";
                }

                // Only the dated branch can yield an empty list, because the "all" branch copies a
                // list already known to be non-empty. That is why targetTime.Value can be read in
                // the message.
                if (toRollback == null || toRollback.Count == 0)
                {
                    MessageBox.Show($"No hardening records after {targetTime.Value:yyyy-MM-dd HH:mm:ss}.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The restart need is decided from item names before any command runs, so it
                // covers the whole chosen set, not just the records that later succeed.
                needRebootForRollback = CheckIfNeedRebootForRecords_Rollback(toRollback);

                var confirm = MessageBox.Show($"Confirm rollback of the following hardening?\n\n{rollbackDesc}\n\nThis will restore modified system configurations and may require a computer restart.", "Confirm Rollback", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;
            }

            // Remembered so protection can be started again after the rollback, whether or not a
            // restart is postponed.
            bool wasProtectionRunning = _isRunning;
            if (wasProtectionRunning)
            {
                var result = MessageBox.Show("Rollback modifies system settings (registry, services, firewall).\n\n" +
                    "Protection must be stopped temporarily to avoid conflicts.\n\n" +
                    "Stop protection and continue rollback?",
                    "Stop Protection?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // The paused flag is set before _isRunning is cleared, so other code can tell
                    // a rollback pause apart from a user stop.
                    _isPausedForHardening = true;
                    _isRunning = false;
                    UpdateGlobalStatus();

                    // The watcher list is copied first because it is cleared after the loop. Each
                    // watcher's failure is swallowed so one bad watcher does not stop the rest
                    // from being disabled.
                    foreach (var watcher in _fileWatchers.ToList())
                    {
                        try
                        {
                            watcher.EnableRaisingEvents = false;
                            watcher.Dispose();
                        }
                        catch { }
                    }
                    _fileWatchers.Clear();
                    _fileWatcherStarted = false;

                    Interlocked.Exchange(ref _serviceStartLock, 0);

                    StopProcessCreationMonitor();

                    // Waits up to 30 × 100 ms = 3 s for the check thread to end, using awaited
                    // delays that keep the UI responsive. A thread still alive after that is made
                    // a background thread so it cannot keep the process alive, and its reference
                    // is dropped.
                    if (_processCheckThread != null && _processCheckThread.IsAlive)
                    {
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

                    // Each behaviour table is emptied under its own lock, so no detection state
                    // from before the pause survives into the restarted protection.
                    lock (_fileBatchBehavior) { _fileBatchBehavior.Clear(); }
                    lock (_fileRenameBehavior) { _fileRenameBehavior.Clear(); }
                    lock (_fileHiddenBehavior) { _fileHiddenBehavior.Clear(); }
                    lock (_fileLockBehavior) { _fileLockBehavior.Clear(); }
                    lock (_processIOMonitor) { _processIOMonitor.Clear(); }
                    lock (_cloudBatchBehavior) { _cloudBatchBehavior.Clear(); }
                    lock (_fileProcessLock) { _processingFiles.Clear(); }
                    lock (_queryCacheLock) { _fileQueryCache.Clear(); }
                    lock (_fileEventLock) { _encryptBehavior.Clear(); }

                    // Timers and counters are reset together with the tables, so periodic checks
                    // start from zero when protection resumes.
                    _lastNetworkDriveCheck = DateTime.MinValue;
                    _registryCheckCounter = 0;
                    _diskCheckCounter = 0;

                    // The per-check boxes are editable only when the plan combo shows "Custom
                    // Protection"; the start button is enabled so protection can be restarted by
                    // hand.
                    SafeUpdateUI(() =>
                    {
                        var cboPlan = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                        bool isCustom = cboPlan?.Text == "Custom Protection";
                        SetAllProtectCheckEnable(isCustom);
                        btnStartProtect.Enabled = true;
                        UpdateGlobalStatus();
                    });

                    AddProtectLog("Protection stopped for rollback", LogLevel.Info);
                    await Task.Delay(300);
                }
                else
                {
                    // Declining to stop protection cancels the rollback with nothing changed,
                    // since records are still untouched at this point.
                    return;
                }
            }

            // The in-progress flag is raised only after every prompt has passed, and both harden
            // buttons are disabled until it is cleared at the end.
            _isHardenOrRollbackInProgress = true;
            UpdateHardenButtonsState();

            int successCount = 0;
            int failCount = 0;

            // The short delay after Show lets the progress window paint before the background loop
            // starts sending updates.
            using (var progressForm = new ProgressForm("↩️ Rollback Hardening", $"Total {toRollback.Count} items...", null))
            {
                pnlHarden.Focus();
                progressForm.Show(this);
                await Task.Delay(100);
                await Task.Run(() =>
                {
                    try
                    {
                        // While this flag is set, RunCmdWithHistory runs only reverse commands and
                        // records nothing.
                        _isRollingBack = true;
                        AddHardenLog($"Starting to execute [Rollback Hardening] - {rollbackDesc}", LogLevel.Info);

                        int total = toRollback.Count;
                        int current = 0;

                        // Sorting again here also orders the "all" case, whose copy keeps the
                        // history order, so later changes are always undone before earlier ones.
                        foreach (var record in toRollback.OrderByDescending(r => r.Time))
                        {
                            current++;
                            progressForm.SetExactProgress(current, total);
                            progressForm.UpdateStatus($"Processing {current}/{total}: {record.ItemName}");

                            try
                            {
                                // A record without reverse commands counts as failed and stays not
                                // rolled back, so it is offered again by every later rollback.
                                if (record.Commands != null && record.Commands.Count > 0)
                                {
                                    bool allSucceeded = true;
                                    foreach (var cmd in record.Commands)
                                    {
                                        // Empty command strings are skipped and do not affect the
                                        // outcome of the record.
                                        if (!string.IsNullOrEmpty(cmd))
                                        {
                                            allSucceeded &= RunCmd(cmd, timeoutSeconds: 60, logToHarden: true);
                                        }
                                    }
                                    // Every reverse command runs; if any of them failed, timed out or
                                    // could not start, the record counts as failed below and stays
                                    // available for a later rollback.
                                    if (!allSucceeded)
                                        throw new InvalidOperationException("a reverse command failed, timed out or could not start");
                                    AddHardenLog($"Rollback successful: {record.ItemName} (Time: {record.Time:HH:mm:ss})", LogLevel.Info);
                                    successCount++;
                                    // A record is marked rolled back only when it had reverse
                                    // commands and every one of them succeeded.
                                    record.IsRolledBack = true;
                                }
                                else
                                {
                                    AddHardenLog($"Cannot rollback: {record.ItemName} (no reverse command)", LogLevel.Info);
                                    failCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one record is logged and counted, and the loop
                                // moves on to the next record.
                                AddHardenLog($"Rollback failed: {record.ItemName} | {ex.Message}", LogLevel.Info);
                                failCount++;
                            }
                        }

                        _isRollingBack = false;
                        // Saving after the loop persists the IsRolledBack flags, so rolled-back
                        // records stay hidden from the next rollback even after the program
                        // restarts.
                        SaveHistory();

                        progressForm.UpdateStatus($"Completed! Success: {successCount}, Failed: {failCount}");
                        AddHardenLog($"[Rollback Hardening] Completed! Success: {successCount}, Failed: {failCount}", LogLevel.Info);
                    }
                    catch (Exception ex)
                    {
                        // The outer catch reports the error in the progress window and then
                        // rethrows, so the awaiting handler sees the exception.
                        progressForm.UpdateStatus($"Error: {ex.Message}");
                        AddHardenLog($"Rollback exception: {ex.Message}", LogLevel.Info);
                        throw;
                    }
                });
                progressForm.Complete();
            }

            // The summary is rebuilt from each record's IsRolledBack flag. For three records where
            // one has no reverse command, it reads Success 2, Failed 1, followed by that item's
            // name.
            int rollbackSuccess = 0, rollbackFail = 0;
            string failedItems = "";
            foreach (var record in toRollback)
            {
                if (record.IsRolledBack)
                    rollbackSuccess++;
                else
                {
                    rollbackFail++;
                    failedItems += $"  ❌ {record.ItemName}\n";
                }
            }

            var resultMsg = $"Rollback completed!\n\n{rollbackDesc}\n\n";
            resultMsg += $"✅ Success: {rollbackSuccess}";
            if (rollbackFail > 0)
                resultMsg += $"\n❌ Failed: {rollbackFail}\n" + failedItems.TrimEnd();

            MessageBox.Show(resultMsg, "Rollback Result", MessageBoxButtons.OK,
                rollbackFail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // A restart is offered only when the chosen set holds a restart-bound item and at
            // least one record succeeded; the button defaults to "No".
            if (needRebootForRollback && successCount > 0)
            {
                DialogResult rebootResult = MessageBox.Show(
                    "Some rolled back items require a restart to take effect.\n\n" +
                    "Do you want to restart now?\n\n" +
                    "• Click 'Yes' to restart immediately\n" +
                    "• Click 'No' to restart later (protection will be restored automatically)",
                    "Restart Required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (rebootResult == DialogResult.Yes)
                {
                    // Restarting now clears the pending flag so the next session is not blocked,
                    // and all state files are written before the shutdown command is issued.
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
                    // Postponing persists the flag with the current time. Later hardening or
                    // rollback is refused by the checks at the top of this handler until the flag
                    // is cleared.
                    _pendingRebootRequired = true;
                    Config.PendingRebootRequired = true;
                    Config.PendingRebootTime = DateTime.Now;
                    SaveConfig();
                    UpdateHardenButtonsState();
                    AddHardenLog("User chose to restart later. Hardening/rollback operations are blocked until restart.", LogLevel.Warning);

                    // Protection is resumed through the normal start handler, called with null
                    // sender and arguments.
                    if (wasProtectionRunning && !_isRunning)
                    {
                        _isPausedForHardening = false;
                        btnStartProtect_Click(null, null);
                        AddHardenLog("Protection restored (user chose to restart later)", LogLevel.Info);
                    }
                }
            }
            else if (wasProtectionRunning && !_isRunning)
            {
                _isPausedForHardening = false;
                btnStartProtect_Click(null, null);
                AddHardenLog("Protection restored after rollback", LogLevel.Info);
            }

            // Re-enables both harden buttons once the rollback and any follow-up prompts are done.
            _isHardenOrRollbackInProgress = false;
            UpdateHardenButtonsState();
        }

        /// <summary>
        /// Shows the reason for refusal itself, so callers only need to return when it gives false.
        /// </summary>
        private bool CanExecuteHardenOrRollback()
        {
            if (_pendingRebootRequired)
            {
                MessageBox.Show("There are pending items that require a restart.\n\n" +
                    "Please restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (_isHardenOrRollbackInProgress)
            {
                MessageBox.Show("Another hardening or rollback operation is in progress.\n\n" +
                    "Please wait for the current operation to complete.",
                    "Operation In Progress", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true on the first record whose item name exactly matches an entry of the list.
        /// The array's Contains uses default string equality, so the comparison is case-sensitive;
        /// an empty list gives false.
        /// </summary>
        private bool CheckIfNeedRebootForRecords(List<HardenRecord> records)
        {
            string[] rebootRequiredItems = {
                "Enable UAC (prevent privilege escalation)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                "Disable System Diagnostic Tracking Service",
                "Lock system time (prevent time tampering attacks)",
                "Disable USB/CD-ROM AutoRun",
                "Disable default system shares C$/ADMIN$",
                "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization",
                "Enable Control Flow Guard (CFG)",
                "Enable SEHOP structured exception handling protection"
            };

            foreach (var record in records)
            {
                if (rebootRequiredItems.Contains(record.ItemName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same name list and exact matching as CheckIfNeedRebootForRecords, applied to
        /// the records chosen for rollback.
        /// </summary>
        private bool CheckIfNeedRebootForRecords_Rollback(List<HardenRecord> records)
        {
            string[] rebootRequiredItems = {
                "Enable UAC (prevent privilege escalation)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                "Disable System Diagnostic Tracking Service",
                "Lock system time (prevent time tampering attacks)",
                "Disable USB/CD-ROM AutoRun",
                "Disable default system shares C$/ADMIN$",
                "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization",
                "Enable Control Flow Guard (CFG)",
                "Enable SEHOP structured exception handling protection"
            };

            foreach (var record in records)
            {
                if (rebootRequiredItems.Contains(record.ItemName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Guards each button against null and disposal, so it can be called while the form is
        /// being built or closed.
        /// </summary>
        private void UpdateHardenButtonsState()
        {
            bool enabled = !_isHardenOrRollbackInProgress;

            if (btnRunHarden != null && !btnRunHarden.IsDisposed)
            {
                btnRunHarden.Enabled = enabled;
            }
            if (btnRollbackHarden != null && !btnRollbackHarden.IsDisposed)
            {
                btnRollbackHarden.Enabled = enabled;
            }
        }

        /// <summary>
        /// shutdown.exe is started with a 5-second delay and a message; Process.Start returns once
        /// the tool is launched, so the log line is written before the restart happens.
        /// </summary>
        private void PerformRestart()
        {
            try
            {
                var psi = new ProcessStartInfo("shutdown", "/r /t 5 /c \"WinRansomProtect hardening completed, system will restart in 5 seconds...\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
                AddHardenLog("🔄 System restart initiated...", LogLevel.Info);
            }
            catch (Exception ex)
            {
                AddHardenLog($"❌ Failed to restart: {ex.Message}", LogLevel.Error);
                MessageBox.Show($"Failed to restart: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The WMI row's LastBootUpTime is a DMTF date string converted to DateTime. The first row
        /// found is returned, and DateTime.MinValue is returned on error or when there are no rows.
        /// </summary>
        private DateTime GetSystemBootTime()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        return ManagementDateTimeConverter.ToDateTime(obj["LastBootUpTime"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AddHardenLog($"Failed to get system boot time: {ex.Message}", LogLevel.Warning);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Runs one command through cmd.exe with a window-less, redirected process. Every failure
        /// is logged and swallowed, so callers never see an exception; the result is true only when
        /// the command ran and exited with code 0. logToHarden picks the harden log over the
        /// protect log.
        /// </summary>
        private bool RunCmd(string cmd, int timeoutSeconds = 60, bool logToHarden = true)
        {
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (var proc = Process.Start(psi))
                {
                    string output = "";
                    string error = "";

                    // Both streams are read in the background while the wait below runs, so a
                    // child that fills either pipe cannot block, and the timeout counts from the
                    // start.
                    var outputRead = proc.StandardOutput.ReadToEndAsync();
                    var errorRead = proc.StandardError.ReadToEndAsync();

                    // WaitForExit takes milliseconds, so the default of 60 s becomes 60000 ms.
                    if (!proc.WaitForExit(timeoutSeconds * 1000))
                    {
                        string warningMsg = $"⚠️ Command timed out after {timeoutSeconds}s: {cmd}";
                        if (logToHarden)
                            AddHardenLog(warningMsg, LogLevel.Warning);
                        else
                            AddProtectLog(warningMsg, LogLevel.Warning);

                        try
                        {
                            // After a timeout the child is killed and given 1 s to exit. Kill
                            // errors are ignored because the result is false either way.
                            proc.Kill();
                            proc.WaitForExit(1000);
                        }
                        catch { }
                        return false;
                    }
                    else
                    {
                        try
                        {
                            // The process has exited by now, so these Result reads wait only for
                            // the last buffered output.
                            output = outputRead.Result;
                            error = errorRead.Result;
                        }
                        catch { }

                        // For protect-side calls, a taskkill whose target was not found returns
                        // false without logging.
                        if (cmd.Contains("taskkill") && error.Contains("not found") && !logToHarden)
                            return false;

                        // A non-zero exit is logged only when stderr has text; a silent non-zero
                        // exit still returns false without a message.
                        if (proc.ExitCode != 0 && !string.IsNullOrEmpty(error))
                        {
                            string errorMsg = $"⚠️ Command error (code {proc.ExitCode}): {cmd} | {error.Trim()}";
                            if (logToHarden)
                                AddHardenLog(errorMsg, LogLevel.Warning);
                            else
                                AddProtectLog(errorMsg, LogLevel.Warning);
                        }

                        // Only output shorter than 200 characters is logged, at Debug level, to
                        // keep long command output out of the logs.
                        if (!string.IsNullOrEmpty(output) && output.Length < 200)
                        {
                            string debugMsg = $"ℹ️ Command output: {output.Trim()}";
                            if (logToHarden)
                                AddHardenLog(debugMsg, LogLevel.Debug);
                            else
                                AddProtectLog(debugMsg, LogLevel.Debug);
                        }
                        return proc.ExitCode == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                string errMsg = $"❌ Command execution failed: {cmd} | {ex.Message}";
                if (logToHarden)
                    AddHardenLog(errMsg, LogLevel.Error);
                else
                    AddProtectLog(errMsg, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Called for each forward hardening command. itemName is the key that groups all reverse
        /// commands of one hardening item into a single history record.
        /// </summary>
        private void RunCmdWithHistory(string cmd, string itemKey, string itemName,
            string actionType, string originalValue = "", string reverseCmd = "")
        {
            // During rollback the forward command and the record keeping are skipped; only the
            // given reverse command runs.
            if (_isRollingBack)
            {
                if (!string.IsNullOrEmpty(reverseCmd))
                {
                    // This check is case-sensitive, while the wait check below lowercases the
                    // command. "DISM" would get 60 s here but still the dism wait.
                    if (reverseCmd.Contains("dism") || reverseCmd.Contains("icacls") || reverseCmd.Contains("bcdedit"))
                    {
                        RunCmd(reverseCmd, timeoutSeconds: 120, logToHarden: true);
                    }
                    else
                    {
                        RunCmd(reverseCmd, timeoutSeconds: 60, logToHarden: true);
                    }
                }
                return;
            }

            // dism, icacls and bcdedit commands get 120 s instead of 60 s; this match is
            // case-sensitive.
            if (cmd.Contains("dism") || cmd.Contains("icacls") || cmd.Contains("bcdedit"))
            {
                RunCmd(cmd, timeoutSeconds: 120, logToHarden: true);
            }
            else
            {
                RunCmd(cmd, timeoutSeconds: 60, logToHarden: true);
            }

            string cmdLower = cmd.ToLower();
            // Adds a settle delay after commands that change services, permissions, the firewall
            // or the registry. The later checks override the earlier ones: "reg add" alone waits
            // 800 ms, dism waits 3000 ms, and a command holding both "icacls" and "net stop" ends
            // at 1200 ms.
            if (cmdLower.Contains("dism") ||
                cmdLower.Contains("sc config") ||
                cmdLower.Contains("net stop") ||
                cmdLower.Contains("net start") ||
                cmdLower.Contains("icacls") ||
                cmdLower.Contains("netsh advfirewall") ||
                cmdLower.Contains("reg add") ||
                cmdLower.Contains("auditpol") ||
                cmdLower.Contains("powershell"))
            {
                int waitMs = 800;
                if (cmdLower.Contains("dism")) waitMs = 3000;
                if (cmdLower.Contains("icacls")) waitMs = 1500;
                if (cmdLower.Contains("sc config")) waitMs = 1200;
                if (cmdLower.Contains("net stop")) waitMs = 1200;
                if (cmdLower.Contains("net start")) waitMs = 1200;
                Thread.Sleep(waitMs);
                AddHardenLog($"⏳ Additional wait for: {itemName} ({waitMs}ms)", LogLevel.Debug);
            }

            // The first call for an item creates its record; later calls for the same item only
            // append reverse commands. Three forward commands under one name therefore give one
            // record with three reverse commands.
            if (!_pendingRecords.ContainsKey(itemName))
            {
                var record = new HardenRecord
                {
                    ItemKey = itemKey,
                    ItemName = itemName,
                    ActionType = actionType,
                    OriginalValue = originalValue,
                    Time = _currentBatchTime ?? DateTime.Now
                };
                if (!string.IsNullOrEmpty(reverseCmd))
                {
                    record.Commands.Add(reverseCmd);
                }
                _pendingRecords[itemName] = record;
            }
            else
            {
                if (!string.IsNullOrEmpty(reverseCmd))
                {
                    _pendingRecords[itemName].Commands.Add(reverseCmd);
                }
            }
        }

        /// <summary>
        /// With the default 15 s and a 500 ms interval, maxWaits = 15000 / 500 = 30 CPU checks, so
        /// the CPU wait is capped near 15 s. The cmd and disk waits add a fixed 2 s each when
        /// triggered.
        /// </summary>
        private void WaitForSystemStable(int maxWaitSeconds = 15)
        {
            try
            {
                int waited = 0;
                int checkInterval = 500;
                int maxWaits = maxWaitSeconds * 1000 / checkInterval;

                try
                {
                    using (var cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                    {
                        // A rate counter needs two samples, which is why the first NextValue is
                        // discarded and the second is taken 100 ms later.
                        float cpuUsage = cpu.NextValue();
                        Thread.Sleep(100);
                        cpuUsage = cpu.NextValue();

                        while (cpuUsage > 80 && waited < maxWaits)
                        {
                            Thread.Sleep(checkInterval);
                            cpuUsage = cpu.NextValue();
                            waited++;

                            // Logs every fourth check, which is every 2 s of waiting.
                            if (waited % 4 == 0)
                            {
                                AddHardenLog($"⏳ Waiting for CPU to stabilize... Current: {cpuUsage:F0}%", LogLevel.Debug);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddHardenLog($"⚠️ CPU check failed: {ex.Message}", LogLevel.Warning);
                    Thread.Sleep(2000);
                }

                try
                {
                    // Counts every running cmd process on the machine, not only children of this
                    // program, and waits a fixed 2 s once rather than until they finish.
                    var cmdProcesses = Process.GetProcessesByName("cmd");
                    if (cmdProcesses.Any(p => !p.HasExited))
                    {
                        AddHardenLog($"⏳ Waiting for other cmd processes to finish...", LogLevel.Debug);
                        Thread.Sleep(2000);
                    }
                    foreach (var p in cmdProcesses) p.Dispose();
                }
                catch { }

                try
                {
                    using (var disk = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total"))
                    {
                        float diskUsage = disk.NextValue();
                        Thread.Sleep(100);
                        diskUsage = disk.NextValue();

                        // Disk load above 90% causes a single 2 s pause; the value is not checked
                        // again.
                        if (diskUsage > 90)
                        {
                            AddHardenLog($"⏳ High disk activity detected ({diskUsage:F0}%), waiting...", LogLevel.Debug);
                            Thread.Sleep(2000);
                        }
                    }
                }
                catch { }

                Thread.Sleep(500);

                // Reports only the time spent in the CPU loop, leaving out the fixed sleeps; 6
                // checks give 6 × 500 / 1000 = 3.0 s.
                AddHardenLog($"System stable after {(waited * checkInterval / 1000.0):F1}s", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                AddHardenLog($"WaitForSystemStable exception: {ex.Message}", LogLevel.Warning);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Writes at most the newest 500 records without trimming the list held in memory. With 520
        /// records the first 20 are skipped. FileMode.Create replaces the whole file on each save.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                var toSave = _hardenHistory;
                if (toSave.Count > 500)
                    toSave = toSave.Skip(toSave.Count - 500).ToList();

                XmlSerializer serializer = new XmlSerializer(typeof(List<HardenRecord>));
                using (var fs = new FileStream(_historyFile, FileMode.Create))
                {
                    serializer.Serialize(fs, toSave);
                }
            }
            catch (Exception ex)
            {
                AddHardenLog($"Failed to save hardening history: {ex.Message}", LogLevel.Info);
            }
        }

        /// <summary>
        /// The newest 500 records are kept here too, so memory and file follow the same limit after
        /// a load.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (File.Exists(_historyFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<HardenRecord>));
                    using (var fs = new FileStream(_historyFile, FileMode.Open))
                    {
                        _hardenHistory = (List<HardenRecord>)serializer.Deserialize(fs);
                    }

                    if (_hardenHistory.Count > 500)
                    {
                        _hardenHistory = _hardenHistory.Skip(_hardenHistory.Count - 500).ToList();
                    }

                    // Every record gets a non-null Commands list, so later code can enumerate or
                    // append reverse commands without null checks.
                    foreach (var record in _hardenHistory)
                    {
                        if (record.Commands == null)
                            record.Commands = new List<string>();
                    }
                }
                else
                {
                    _hardenHistory = new List<HardenRecord>();
                }
            }
            catch (Exception ex)
            {
                AddHardenLog($"Failed to load hardening history: {ex.Message}", LogLevel.Info);
                // Any read or parse error is logged, and the history starts empty.
                _hardenHistory = new List<HardenRecord>();
            }
        }

        #endregion
    }
}
