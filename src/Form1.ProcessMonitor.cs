/*
 * Watches Windows process-start events through WMI and reacts to each new process by its
 * executable name. Some tools are killed at once, some have their command line read and handed to
 * separate detectors, and system-directory copies of certain tools are let through.
 * StartProcessCreationMonitor and StopProcessCreationMonitor create and tear down the one shared
 * watcher under _processCreationLock, and the event handler checks _isRunning and
 * Config.LightweightMode on every event before doing any work. Command lines come from
 * GetProcessCommandLine, which tries a WMI query, then wmic, then PowerShell. The hardening
 * dispatcher advances a shared progress count and routes items by group, and the network items
 * change firewall rules and registry values while recording an undo command for each change
 * through RunCmdWithHistory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        // WMI Process Creation Monitor - High-Priority Process Detection

        /// <summary>
        /// Start WMI process creation monitor - Instant detection of high-risk processes
        /// Captured the 3-5s window that polling monitoring would miss
        /// </summary>
        private void StartProcessCreationMonitor()
        {
            // Every failure while building or starting the watcher is caught at the end of this
            // method and logged as a fall back to polling, so callers never receive an exception
            // from here.
            try
            {
                // The lock together with the null test makes a repeated start a no-op. Without it,
                // two callers could each create and start a watcher, and one of them would keep
                // delivering events with no field left pointing at it.
                lock (_processCreationLock)
                {
                    // If monitor is already started, return directly to avoid duplicate startup
                    if (_processCreationWatcher != null)
                        return;

                    // Names are lower-case and carry no extension because they are compared with
                    // processBase, which is the lower-cased name with ".exe" removed. The array is
                    // captured by the handler but consulted only at its final step, after every
                    // earlier branch has had its chance to return.
                    string[] highRiskProcesses = new[]
                    {
                        "vssadmin", "bcdedit", "format", "diskpart", "wevtutil",
                        "rundll32", "regsvr32", "regasm", "regsvcs", "mshta", "cscript", "wscript"
                    };

                    // Win32_ProcessStartTrace is an extrinsic WMI event raised once per process
                    // start. Each event carries the executable file name and process ID that the
                    // handler reads below.
                    string processCreationQuery = "SELECT * FROM Win32_ProcessStartTrace";

                    // The watcher is kept in a field so the stop method can find and dispose it.
                    // Its being non-null is also what the guard above tests on a later start.
                    _processCreationWatcher = new ManagementEventWatcher(new WqlEventQuery(processCreationQuery));

                    // WMI raises this handler on its own thread, not the UI thread, and the
                    // handler runs outside _processCreationLock. Branches are tried in a fixed
                    // order and most end with return, so the order decides which rule applies to a
                    // name that several rules could match.
                    _processCreationWatcher.EventArrived += (sender, e) =>
                    {

                    // Any exception raised while handling one event is caught by the outer catch
                    // and dropped without logging, so a single bad event does not end the handler
                    // for later ones.
                    try
                    {
                        // Fast exit conditions
                        if (!_isRunning) return;

                        // Lightweight mode: WMI process monitoring is CPU intensive
                        // Since polling mechanism already provides protection, WMI events can be skipped in lightweight mode
                        if (Config.LightweightMode)
                            return;

                        // ProcessName is the executable file name with its extension, for example
                        // "WMIC.exe". A missing value becomes an empty string, which ends handling
                        // at the test below.
                        string processName = e.NewEvent.Properties["ProcessName"].Value?.ToString() ?? "";
                        // Convert.ToInt32 turns the WMI process ID into the int that
                        // Process.GetProcessById and the command-line lookups take.
                        int processId = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);

                        // With no name there is nothing to match against any list, so the event is
                        // ignored.
                        if (string.IsNullOrEmpty(processName))
                            return;

                        // Fast normalization (avoid repeated string operations)
                        string processBase = processName.ToLower().Replace(".exe", "");

                        // Special handling: wmic process creation events are used to detect command line, as LOLBin homograph skips all wmic
                        if (processBase == "wmic")
                        {
                            // Every wmic start is written to the debug log before any path or
                            // command-line check.
                            WriteDebugLog($"[WMI-33] 检测到 wmic 进程创建 | PID: {processId}");

                            // Check if it's a system WMIC executable
                            try
                            {
                                // GetProcessById throws ArgumentException when the process has
                                // already exited, and reading MainModule can throw when access is
                                // denied. Both land in the catch below, which lets the
                                // command-line check run instead of allowing the process.
                                var proc = System.Diagnostics.Process.GetProcessById(processId);
                                if (proc != null && !proc.HasExited)
                                {
                                    // The path is lower-cased so the substring tests that follow
                                    // compare without regard to letter case.
                                    string processPath = proc.MainModule?.FileName?.ToLower() ?? "";
                                    // Check if it's a system WMIC (by path verification, not process name)
                                    if (processPath.Contains("\\system32\\wmic.exe") || processPath.Contains("\\syswow64\\wmic.exe"))
                                    {
                                        WriteDebugLog($"[WMI-33] 系统 WMIC，放行 (PID: {processId})");
                                        return; // Allow normal system WMIC
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // If unable to get path (permission/process already exited), continue to command line detection
                                WriteDebugLog($"[WMI-33] 获取进程路径失败: {ex.Message}");
                            }

                            // Detection: fetch command line immediately to find lateral movement behavior
                            // Retry up to 5 times, each 10ms (total time <55ms)
                            string processCmdLine = "";
                            // Up to five lookups, with a 10 ms sleep after each empty result,
                            // because a process that has only just started may not yet expose its
                            // command line. Each lookup can take far longer than 10 ms when it
                            // falls back to starting wmic or PowerShell.
                            for (int retry = 0; retry < 5; retry++)
                            {
                                processCmdLine = GetProcessCommandLine(processId);
                                if (!string.IsNullOrEmpty(processCmdLine))
                                    break;
                                System.Threading.Thread.Sleep(10);
                            }
                            // The command line is logged even when it is empty, so the debug log
                            // shows every attempt.
                            WriteDebugLog($"[WMI-33] wmic 命令行: {processCmdLine}");
                            if (!string.IsNullOrEmpty(processCmdLine))
                            {
                                // A wmic that was not recognised as the system copy and whose
                                // command line could be read is passed to
                                // DetectWMICLateralMovement, which makes the block decision.
                                // Either way the handler returns after this, so wmic never reaches
                                // the later checks.
                                DetectWMICLateralMovement(processCmdLine);
                            }
                            else
                            {
                                WriteDebugLog($"[WMI-33] 无法获取命令行，放行 (PID: {processId})");
                            }
                            return;
                        }

                        // DLL Injection Detection
                        // Check if target process is a DLL injection carrier (rundll32, regsvr32, mshta, etc.)
                        if ((processBase == "rundll32" || processBase == "regsvr32" ||
                             processBase == "regasm" || processBase == "regsvcs" ||
                             processBase == "mshta" || processBase == "cscript" || processBase == "wscript") &&
                             IsDllInjectionProtectEnabled())
                        {
                            // This branch runs only when IsDllInjectionProtectEnabled returns
                            // true, and it does not return. After DetectDLLInjection the same
                            // process continues through the checks below, and for these names that
                            // ends at the high-risk array at the bottom.
                            string processCmdLine = "";
                            for (int retry = 0; retry < 5; retry++)
                            {
                                processCmdLine = GetProcessCommandLine(processId);
                                if (!string.IsNullOrEmpty(processCmdLine))
                                    break;
                                System.Threading.Thread.Sleep(10);
                            }
                            // If five tries yield no command line, nothing is reported for this
                            // process in this branch.
                            if (!string.IsNullOrEmpty(processCmdLine))
                            {
                                WriteDebugLog($"[WMI] DLL injection detected: {processBase} (PID={processId})");
                                DetectDLLInjection(processCmdLine, processId);
                            }
                        }

                        // Instant interception of disk formatting/unmounting tools (prevent ransomware wiper)
                        string[] diskTools = { "format", "diskpart", "fsutil", "chkdsk" };
                        // Unlike processBase, this name also drops ".com". For example
                        // "FORMAT.COM" becomes "format.com" after the first Replace and "format"
                        // after the second, which matches the list, while processBase for the same
                        // event stays "format.com".
                        string diskProcBase = processName.ToLower().Replace(".exe", "").Replace(".com", "");

                        // Disk tools are blocked whatever their path or command line; this branch
                        // has no system-directory allowance.
                        if (diskTools.Contains(diskProcBase))
                        {
                            WriteDebugLog($"[WMI-46] 检测到磁盘工具进程: {processName} (PID={processId})");

                            try
                            {
                                // When the process has already exited, GetProcessById throws and
                                // the kill is skipped, but the block is still logged and counted
                                // under the reported PID.
                                Process diskProc = null;
                                try { diskProc = Process.GetProcessById(processId); }
                                catch (ArgumentException) { WriteDebugLog("[WMI-46] 进程已退出，使用 PID 记录拦截"); }

                                if (diskProc != null && !diskProc.HasExited)
                                {
                                    SafeKillProcess(diskProc, true);
                                }

                                // Record blocking log
                                AddProtectLog($"Blocked disk formatting/unmounting | Process: {processName} (PID:{processId})", LogLevel.Critical);

                                // Update today block count and total count
                                _todayBlockCount++;
                                // Each blocking branch follows the same pattern: kill, log at
                                // Critical level, increment both shared counters, call
                                // UpdateGlobalStatus, then alert only if Config.ShowAlert is set.
                                _totalBlockCount++;
                                UpdateGlobalStatus();

                                if (Config.ShowAlert)
                                {
                                    ShowAlertPopup($"Disk formatting/unmounting blocked: {processName}", false);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteDebugLog($"[WMI-46] 拦截处理异常: {ex.Message}");
                            }
                            // The return sits outside the try, so a disk tool never reaches later
                            // checks, even when the kill handling threw.
                            return; // Disk tool has been blocked
                        }

                        // Instant interception of system service management tools (prevent ransomware disabling security services)
                        if (processBase == "sc" || processBase == "net")
                        {
                            // Only the exact names "sc" and "net" match, because processBase has
                            // only ".exe" removed. Every such process is killed and counted,
                            // whatever its path or arguments.
                            WriteDebugLog($"[WMI-47] 检测到服务管理进程: {processBase} (PID={processId})");

                            try
                            {
                                Process svcProc = null;
                                try { svcProc = Process.GetProcessById(processId); }
                                catch (ArgumentException) { WriteDebugLog("[WMI-47] 进程已退出，使用 PID 记录拦截"); }

                                if (svcProc != null && !svcProc.HasExited)
                                {
                                    SafeKillProcess(svcProc, true);
                                }

                                AddProtectLog($"Blocked system service disabling | Process: {processBase} (PID:{processId})", LogLevel.Critical);
                                _todayBlockCount++;
                                _totalBlockCount++;
                                UpdateGlobalStatus();

                                if (Config.ShowAlert)
                                {
                                    ShowAlertPopup($"System service disabling blocked: {processBase}", false);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteDebugLog($"[WMI-47] 拦截处理异常: {ex.Message}");
                            }
                            return; // Service management tool has been blocked
                        }
                        // Scheduled Task Malicious Detection (Real-time)
                        if (processBase == "schtasks")
                        {
                            // As with bcdedit and wevtutil, a schtasks.exe whose path cannot be
                            // read, for example because of access denial or an early exit, is
                            // treated as outside the system folder and blocked.
                            bool isSchtasksInSystemDir = false;
                            // This lookup only decides whether the path is inside the system
                            // directory. The kill below uses its own GetProcessById, because the
                            // process object here is local to this try.
                            try
                            {
                                var proc = Process.GetProcessById(processId);
                                if (proc != null && !proc.HasExited)
                                {
                                    string processPath = proc.MainModule?.FileName?.ToLower() ?? "";
                                    string systemDir = Environment.SystemDirectory.ToLower();
                                    if (processPath.StartsWith(systemDir)) isSchtasksInSystemDir = true;
                                }
                            }
                            catch { }

                            // Example: a path "c:\windows\system32\schtasks.exe" starts with the
                            // lower-cased system directory "c:\windows\system32", so it goes to
                            // the command-line check. A copy in any other folder, or one whose
                            // path could not be read, is killed here.
                            if (!isSchtasksInSystemDir)
                            {
                                // schtasks.exe outside of system directory = suspicious tool
                                try
                                {
                                    Process schtasksProc = null;
                                    try { schtasksProc = Process.GetProcessById(processId); }
                                    catch (ArgumentException) { /* Process already exited, record block log directly */ }
                                    if (schtasksProc != null && !schtasksProc.HasExited)
                                    {
                                        SafeKillProcess(schtasksProc, true);
                                    }
                                }
                                catch { }
                                // The block is logged and counted even if the process had exited
                                // before the kill was attempted.
                                AddProtectLog($"Blocked malicious scheduled task | Process: schtasks.exe (PID:{processId})", LogLevel.Critical);
                                _todayBlockCount++;
                                _totalBlockCount++;
                                UpdateGlobalStatus();
                                if (Config.ShowAlert) ShowAlertPopup("Malicious scheduled task blocked: schtasks.exe", false);
                                return; // Already blocked, return directly
                            }
                            else
                            {
                                // schtasks.exe in system directory, retrieve command line for detection
                                string processCmdLine = "";
                                // Same retry pattern as for wmic: five lookups, 10 ms apart,
                                // stopping at the first non-empty result.
                                for (int retry = 0; retry < 5; retry++)
                                {
                                    processCmdLine = GetProcessCommandLine(processId);
                                    if (!string.IsNullOrEmpty(processCmdLine))
                                        break;
                                    System.Threading.Thread.Sleep(10);
                                }
                                // The handler returns only when DetectMaliciousScheduledTasks
                                // reports a block. Otherwise, or when no command line was found,
                                // the system schtasks continues to the later checks, where its
                                // name matches neither tool list nor the high-risk array.
                                if (!string.IsNullOrEmpty(processCmdLine) && DetectMaliciousScheduledTasks(processCmdLine, processBase))
                                {
                                    return; // Already blocked, return directly
                                }
                            }
                        }

                        // System tool allow list (avoid blocking legitimate tools)
                        // bcdedit.exe, wevtutil.exe and other legitimate tools in system directory should not be blocked
                        if (processBase == "bcdedit" || processBase == "wevtutil")
                        {
                            // bcdedit and wevtutil get here only after the earlier branches have
                            // passed on them. A copy whose full path starts with the system
                            // directory is allowed; anything else, including a path that could not
                            // be read, is killed.
                            bool isSystemToolInSystemDir = false;
                            try
                            {
                                var proc = Process.GetProcessById(processId);
                                if (proc != null && !proc.HasExited)
                                {
                                    string processPath = proc.MainModule?.FileName?.ToLower() ?? "";
                                    string systemDir = Environment.SystemDirectory.ToLower();

                                    if (!string.IsNullOrEmpty(processPath) && processPath.StartsWith(systemDir))
                                    {
                                        isSystemToolInSystemDir = true;
                                    }
                                }
                            }
                            catch { /* Process may have ended, cannot get path */ }

                            if (isSystemToolInSystemDir)
                            {
                                WriteDebugLog($"[WMI] System {processBase}.exe, allowed (PID: {processId})");
                                return; // Allow legitimate system tools to execute
                            }

                            // System tool outside of system directory, kill and record log
                            try
                            {
                                // A fresh lookup is made for the kill. If the process has exited,
                                // the catch ignores the error and the block is still logged and
                                // counted.
                                var proc = Process.GetProcessById(processId);
                                if (proc != null && !proc.HasExited)
                                {
                                    SafeKillProcess(proc, true);
                                }
                            }
                            catch (Exception) { }
                            // The log names the tool as processBase plus ".exe", whatever
                            // extension the reported name had.
                            AddProtectLog($"Blocked malicious system tool | Process: {processBase}.exe (PID:{processId}) | Reason: System tool invocation detected (WMI)", LogLevel.Critical);
                            _todayBlockCount++;
                            _totalBlockCount++;
                            UpdateGlobalStatus();
                            if (Config.ShowAlert) ShowAlertPopup($"Malicious system tool blocked: {processBase}", false);
                            return;
                        }

                        // PowerShell Scheduled Task Detection
                        if (processBase == "powershell" || processBase == "pwsh")
                        {
                            // PowerShell commands require retrieving command line for detection
                            string processCmdLine = "";
                            // Both powershell and pwsh take this path. When no command line can be
                            // read after five tries, the process is not blocked and continues to
                            // the final check, where its name is not in the high-risk array.
                            for (int retry = 0; retry < 5; retry++)
                            {
                                processCmdLine = GetProcessCommandLine(processId);
                                if (!string.IsNullOrEmpty(processCmdLine))
                                    break;
                                System.Threading.Thread.Sleep(10);
                            }

                            // The matches are substring tests that ignore letter case; listing or
                            // querying tasks (Get-ScheduledTask, Get-ScheduledTaskInfo) is not creation.
                            if (!string.IsNullOrEmpty(processCmdLine))
                            {
                                // Lower-casing and then removing "get-scheduledtask" keeps
                                // read-only queries from matching. For example,
                                // "Get-ScheduledTaskInfo -TaskName X" becomes "info -taskname x",
                                // which contains none of the patterns. The "-scheduledtask" test
                                // also matches any other cmdlet ending in that noun, such as
                                // "Set-ScheduledTask".
                                var taskCmdLine = processCmdLine.ToLower().Replace("get-scheduledtask", "");
                                // Check if PowerShell is creating scheduled tasks
                                if (taskCmdLine.Contains("register-scheduledtask") ||
                                    taskCmdLine.Contains("new-scheduledtask") ||
                                    taskCmdLine.Contains("-scheduledtask") ||
                                    taskCmdLine.Contains("win32_scheduledjob"))
                                {
                                    // Allow legitimate Windows Update (safeguard)
                                    if (processCmdLine.Contains("Microsoft\\Windows\\UpdateOrchestrator") ||
                                        processCmdLine.Contains("Microsoft\\Windows\\WindowsUpdate"))
                                    {
                                        // Legitimate Windows Update, allowed
                                    }
                                    else
                                    {
                                        // Malicious scheduled task created, kill directly and record log
                                        try
                                        {
                                            // Reached only when a creation pattern matched and
                                            // neither Windows Update folder path appears in the
                                            // original command line. That exception uses an
                                            // ordinal Contains on the unlowered text, so the
                                            // folder names must match this exact casing to be
                                            // allowed.
                                            var proc = Process.GetProcessById(processId);
                                            if (proc != null && !proc.HasExited)
                                            {
                                                SafeKillProcess(proc, true);
                                            }
                                        }
                                        catch { }
                                        // The log text says powershell.exe for both powershell and
                                        // pwsh processes.
                                        AddProtectLog($"Blocked PowerShell scheduled task creation | Process: powershell.exe (PID:{processId})", LogLevel.Critical);
                                        _todayBlockCount++;
                                        _totalBlockCount++;
                                        UpdateGlobalStatus();
                                        if (Config.ShowAlert) ShowAlertPopup("Malicious scheduled task creation blocked: PowerShell", false);
                                        return;
                                    }
                                }
                            }
                        }

                        // Check if it's a high-risk process (only handle discovered high-risk processes)
                        if (!highRiskProcesses.Contains(processBase))
                            return; // Not high-risk process, return directly, don't process

                        // High-risk process discovered, check if it's in system directory
                        bool isInSystemDirectory = false;

                        // Only names in highRiskProcesses reach this step. A copy whose path
                        // starts with the system directory returns after an optional warning, and
                        // a readable path outside it passes through to the end of the handler.
                        try
                        {
                            var proc = Process.GetProcessById(processId);
                            if (proc != null && !proc.HasExited)
                            {
                                // Check process path
                                string processPath = proc.MainModule?.FileName?.ToLower() ?? "";
                                string systemDir = Environment.SystemDirectory.ToLower();

                                if (!string.IsNullOrEmpty(processPath) && processPath.StartsWith(systemDir))
                                {
                                    isInSystemDirectory = true;

                                    // High-risk process in system directory, only monitor, don't suspend
                                    if (processBase == "vssadmin" || processBase == "bcdedit" ||
                                        processBase == "format" || processBase == "diskpart" ||
                                        processBase == "wevtutil")
                                    {
                                        // Only these five names produce the warning; the other
                                        // high-risk names in the system directory return silently.
                                        AddProtectLog($" {processBase}.exe is in system directory, monitoring only", LogLevel.Warning);
                                    }

                                    return; // System directory tool, return directly
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catches exited processes and access errors on MainModule, and
                            // logs a warning carrying the exception message.
                            AddProtectLog($" Cannot get process info for {processBase}.exe: {ex.Message}", LogLevel.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Silent handling, don't affect main monitoring logic
                    }
                    };

                    // Start begins event delivery. A ManagementException raised here, for example
                    // when the WMI service is unavailable, is handled by the first catch below.
                    _processCreationWatcher.Start();
                    AddProtectLog("Process monitor active (instant detection)", LogLevel.Info);
                }
            }
            catch (ManagementException ex)
            {
                // Both catches only log a warning and rethrow nothing, so the caller cannot tell
                // whether instant detection is active.
                AddProtectLog($" WMI service unavailable: {ex.Message} (fallback to polling)", LogLevel.Warning);
            }
            catch (Exception ex)
            {
                AddProtectLog($" [Failed to start: {ex.Message} (fallback to polling)", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Stop WMI process creation monitor
        /// </summary>
        private void StopProcessCreationMonitor()
        {
            try
            {
                // This is the same lock the start method uses, so a stop cannot interleave with a
                // start that is still creating the watcher.
                lock (_processCreationLock)
                {
                    if (_processCreationWatcher != null)
                    {
                        // First immediately stop monitoring to avoid processing new events during stop
                        try
                        {
                            // Stop ends event delivery before Dispose releases the watcher. The
                            // success line is logged only when both calls complete.
                            _processCreationWatcher.Stop();
                            _processCreationWatcher.Dispose();
                            AddProtectLog("✅ [WMI] Process creation monitor stopped", LogLevel.Info);
                        }
                        catch (Exception)
                        {
                            // Error stopping monitor, continue cleanup
                        }
                        finally
                        {
                            // Clearing the field in finally means that even when Stop or Dispose
                            // throws, a later start builds a new watcher instead of returning
                            // early on the null test.
                            _processCreationWatcher = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get command line arguments of a process (multiple fallback solutions)
        /// </summary>
        private string GetProcessCommandLine(int pid)
        {
            // Solution 1: WMI Query
            try
            {
                // The PID is an int formatted into the WQL text, so the filter contains only
                // digits. No matching row, or a null or empty CommandLine, falls through to the
                // next method.
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId={pid}"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        string cmdLine = obj["CommandLine"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(cmdLine))
                            return cmdLine;
                    }
                }
            }
            catch (Exception ex)
            {
                // WMI failed, continue to WMIC
            }

            // Solution 2: WMIC command
            try
            {
                // wmic runs with no window and with its output redirected. The wmic and powershell
                // processes started here are themselves process starts that the creation watcher
                // sees while it is running.
                var wmicInfo = new System.Diagnostics.ProcessStartInfo("wmic")
                {
                    Arguments = $"process where processid={pid} get commandline /format:list",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using (var proc = System.Diagnostics.Process.Start(wmicInfo))
                {
                    // ReadToEnd returns only after wmic closes its output. The 3000 ms WaitForExit
                    // that follows bounds how long to wait for the process to finish exiting.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(3000);

                    // Example: output "\r\r\nCommandLine=wmic process list\r\r\n" splits into the
                    // single entry "CommandLine=wmic process list", and the method returns "wmic
                    // process list". An empty value after the prefix is returned as an empty
                    // string at once, without trying PowerShell.
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (line.StartsWith("CommandLine=", StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring("CommandLine=".Length).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // WMIC failed, continue to PowerShell
            }

            // Solution 3: PowerShell Get-CimInstance
            try
            {
                // PowerShell prints only the CommandLine property, so, unlike with wmic, the whole
                // trimmed output is taken as the result with no prefix to look for. Standard error
                // is redirected but not read.
                var psInfo = new System.Diagnostics.ProcessStartInfo("powershell")
                {
                    Arguments = $"-NoProfile -Command \"Get-CimInstance -ClassName Win32_Process -Filter 'ProcessId={pid}' | Select-Object -ExpandProperty CommandLine\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };

                using (var proc = System.Diagnostics.Process.Start(psInfo))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(3000);

                    string cmdLine = output.Trim();
                    if (!string.IsNullOrEmpty(cmdLine))
                        return cmdLine;
                }
            }
            catch
            {
                // PowerShell also failed
            }

            // All three solutions failed (return empty string)
            return "";
        }

        /// <summary>
        /// Invoke a single hardening item of the given group
        /// </summary>
        private void ExecuteSingleHardenItem(string groupKey, string itemKey, ProgressForm progressForm,
            ref int completedItems, int totalItems)
        {
            // completedItems is passed by ref and incremented before dispatch, so the count
            // includes the item now being processed. For example, the third call with totalItems
            // 10 sets progress to 3 of 10 and passes 3 by value to the handler for its status
            // text.
            completedItems++;
            progressForm.SetExactProgress(completedItems, totalItems);

            // Group keys must equal these display strings exactly. An unknown group still counts
            // toward progress and only logs a warning.
            switch (groupKey)
            {
                case "Network Security":
                    ExecuteNetworkSecurityItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Service Hardening":
                    ExecuteServiceHardeningItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "System Hardening":
                    ExecuteSystemHardeningItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Account Policy":
                    ExecuteAccountPolicyItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                case "Permission Management":
                    ExecutePermissionManagementItem(itemKey, progressForm, completedItems, totalItems);
                    break;
                default:
                    AddHardenLog($"Unknown group: {groupKey}", LogLevel.Warning);
                    break;
            }
        }

        /// <summary>
        /// Execute Network Security item
        /// </summary>
        private void ExecuteNetworkSecurityItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            // itemKey must equal one of these labels exactly. A key that matches none falls out of
            // the switch with no change and no log, although the caller has already counted it.
            switch (itemKey)
            {
                case "Block high-risk port 445 (SMB ransomware entry)":
                    // For each firewall rule, the sixth argument deletes the rule by name and the
                    // fifth is empty, because a rule that is being added has no earlier value to
                    // restore.
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Blocking port 445...");
                    // ===== Write to history record (rollback relies on this) =====
                    RunCmdWithHistory("netsh advfirewall firewall add rule name=\"Block_TCP_445\" dir=in action=block protocol=TCP localport=445 profile=any enable=yes",
                        "Block_TCP_445", "Block high-risk port 445 (SMB ransomware entry)", "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_445\"");
                    // Separate rules are added for TCP and UDP on port 445, each with its own
                    // history key so undo removes both.
                    RunCmdWithHistory("netsh advfirewall firewall add rule name=\"Block_UDP_445\" dir=in action=block protocol=UDP localport=445 profile=any enable=yes",
                        "Block_UDP_445", "Block high-risk port 445 (SMB ransomware entry)", "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_UDP_445\"");
                    AddHardenLog("Blocked high-risk port 445 (SMB ransomware entry)");
                    break;

                case "Block high-risk ports 135/139 (network vulnerabilities)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Blocking ports 135/139...");
                    // ===== Write to history record (rollback relies on this) =====
                    RunCmdWithHistory("netsh advfirewall firewall add rule name=\"Block_TCP_135\" dir=in action=block protocol=TCP localport=135 profile=any enable=yes",
                        "Block_TCP_135", "Block high-risk ports 135/139 (network vulnerabilities)", "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_135\"");
                    // Only TCP rules are added for ports 135 and 139 here.
                    RunCmdWithHistory("netsh advfirewall firewall add rule name=\"Block_TCP_139\" dir=in action=block protocol=TCP localport=139 profile=any enable=yes",
                        "Block_TCP_139", "Block high-risk ports 135/139 (network vulnerabilities)", "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_139\"");
                    AddHardenLog("Blocked high-risk ports 135/139");
                    break;

                case "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling SMBv1...");
                    // Undo preparation and record original status
                    int oldSmb1 = 1;
                    int oldSmb1MrxSmb10 = 3;  // MrxSmb10 Original default value is 3 (Manual)
                    // The current value is read first so that undo can restore it. When the key or
                    // value is missing, or the value is not a DWORD, the as int? cast yields null
                    // and 1 is used. For example, with no SMB1 value the undo command writes /d 1.
                    try { using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) oldSmb1 = key?.GetValue("SMB1", 1) as int? ?? 1; } catch { }
                    // Same capture for the MrxSmb10 Start value, which falls back to 3 when the
                    // key or value is missing or not a DWORD.
                    try { using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MrxSmb10")) oldSmb1MrxSmb10 = key?.GetValue("Start", 3) as int? ?? 3; } catch { }
                    // Write to history. The workstation (SMB client) service stays enabled and
                    // only drops its dependency on MrxSmb10, as Microsoft documents for
                    // disabling the SMBv1 client; undo restores the default dependency list.
                    RunCmdWithHistory("sc config lanmanworkstation depend= bowser/mrxsmb20/nsi",
                        "SMBv1_Service", "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", "ServiceConfig", "bowser/mrxsmb10/mrxsmb20/nsi",
                        "sc config lanmanworkstation depend= bowser/mrxsmb10/mrxsmb20/nsi");
                    // The value is written directly and also recorded through reg add. The direct
                    // write takes effect even if the history command fails. Closing the key writes
                    // it out at once, so it cannot later overwrite what reg add wrote.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) key.SetValue("SMB1", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    // The fifth argument records the captured value, and the sixth builds the undo
                    // command from it. For example, a captured 1 gives an undo command ending "/d
                    // 1 /f".
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v SMB1 /t REG_DWORD /d 0 /f",
                        "SMB1_Registry", "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", "RegistryValue", oldSmb1.ToString(),
                        $"reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v SMB1 /t REG_DWORD /d {oldSmb1} /f");

                    // Disable MrxSmb10 driver (underlying implementation of SMBv1, must be disabled simultaneously)
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\MrxSmb10")) key.SetValue("Start", 4, Microsoft.Win32.RegistryValueKind.DWord);
                    // A service Start value of 4 means disabled. The undo command writes back the
                    // captured value, for example 3.
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\MrxSmb10\" /v Start /t REG_DWORD /d 4 /f",
                        "SMB1_Client", "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", "RegistryValue", oldSmb1MrxSmb10.ToString(),
                        $"reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\MrxSmb10\" /v Start /t REG_DWORD /d {oldSmb1MrxSmb10} /f");

                    // This item writes three things: the workstation dependency list, the SMB1
                    // server value, and the MrxSmb10 start type, each under its own history key.
                    AddHardenLog("SMBv1 protocol disabled via registry (restart required to take full effect)");
                    break;

                case "Disable LLMNR protocol (prevent internal network hijacking)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling LLMNR...");
                    // Undo preparation
                    int oldLLMNR = 0;
                    // Registry.GetValue with a full hive path returns the default 1 when the value
                    // is absent and null when the key is missing, and both cases end as 1 here.
                    // The initial 0 remains only if the read throws.
                    try { oldLLMNR = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\DNSCache\Parameters", "EnableMulticast", 1) as int? ?? 1; } catch { }
                    // The direct write sets EnableMulticast to 0 whether or not the history
                    // command that follows succeeds.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\DNSCache\Parameters")) key.SetValue("EnableMulticast", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters\" /v EnableMulticast /t REG_DWORD /d 0 /f",
                        "LLMNR", "Disable LLMNR protocol (prevent internal network hijacking)", "RegistryValue", oldLLMNR.ToString(),
                        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters\" /v EnableMulticast /t REG_DWORD /d 1 /f");
                    // The policy value is written only when IsWindows11 returns true, and its
                    // prior value is recorded as a fixed "1" rather than read first.
                    if (IsWindows11())
                        RunCmdWithHistory("reg add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v EnableMulticast /t REG_DWORD /d 0 /f",
                            "LLMNR_Policy", "Disable LLMNR protocol (prevent internal network hijacking)", "RegistryValue", "1",
                            "reg add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v EnableMulticast /t REG_DWORD /d 1 /f");
                    AddHardenLog("Disabled LLMNR protocol");
                    break;

                case "Disable anonymous access to network shared folders":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling anonymous access...");
                    // Undo preparation
                    int oldRestrictAnon = 0;
                    // RestrictAnonymous reads as 0 when the key or value is absent, and that is
                    // the value recorded as the prior one.
                    try { using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) oldRestrictAnon = key?.GetValue("RestrictAnonymous", 0) as int? ?? 0; } catch { }
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) key.SetValue("RestrictAnonymous", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v RestrictAnonymous /t REG_DWORD /d 1 /f",
                        "RestrictAnonymous", "Disable anonymous access to network shared folders", "RegistryValue", oldRestrictAnon.ToString(),
                        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v RestrictAnonymous /t REG_DWORD /d 0 /f");
                    AddHardenLog("Disabled anonymous network share access");
                    break;

                case "Disable NetBIOS over TCP/IP":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling NetBIOS...");
                    // Undo preparation
                    int oldNetbios = 2;
                    // An absent value returns the default 0 and a missing key returns null, which
                    // also becomes 0, so the initial 2 remains only if the read throws.
                    try { oldNetbios = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NetBT\Parameters", "NetbiosOptions", 0) as int? ?? 0; } catch { }
                    // The value 2 is written directly and then recorded through RunCmdWithHistory,
                    // the same order as the other registry items.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\NetBT\Parameters")) key.SetValue("NetbiosOptions", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\" /v NetbiosOptions /t REG_DWORD /d 2 /f",
                        "DisableNetBIOS", "Disable NetBIOS over TCP/IP", "RegistryValue", oldNetbios.ToString(),
                        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\" /v NetbiosOptions /t REG_DWORD /d 0 /f");
                    AddHardenLog("Disabled NetBIOS over TCP/IP (restart required to take effect)");
                    break;

                case "Disable default system shares C$/ADMIN$":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling default system shares...");
                    // These two values are written only through RunCmdWithHistory, with no direct
                    // registry write, so they take effect only if that command succeeds. Their
                    // prior value is recorded as a fixed "1". AutoShareServer governs server
                    // editions and AutoShareWks workstation editions, so both are set.
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareServer /t REG_DWORD /d 0 /f",
                        "DisableAdminShares", "Disable default system shares C$/ADMIN$", "RegistryValue", "1",
                        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareServer /t REG_DWORD /d 1 /f");
                    RunCmdWithHistory("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareWks /t REG_DWORD /d 0 /f",
                        "DisableAdminSharesWks", "Disable default system shares C$/ADMIN$", "RegistryValue", "1",
                        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareWks /t REG_DWORD /d 1 /f");
                    AddHardenLog("Disabled default system shares C$/ADMIN$");
                    break;
            }
        }
    }
}
