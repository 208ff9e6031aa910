/*
 * Detects ransomware-like activity in four ways: encryption on network or locally shared folders,
 * bursts of ransom-extension files in cloud-sync folders, command lines that delete shadow copies
 * or backup catalogs, and command lines naming process-injection APIs. Each Detect method first
 * checks its own toggle in ProtectItems and returns false when it is off, and returns true only
 * when it acted on the event. The shared and cloud detectors keep per-key counters in
 * _fileBatchBehavior and _cloudBatchBehavior under a lock, so a burst is recognised across
 * separate calls. Every blocking branch except the cloud one raises _todayBlockCount and
 * _totalBlockCount, calls UpdateGlobalStatus and shows a popup when Config.ShowAlert is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Management;
using System.Windows.Forms;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns true when a file event on a shared location was blocked. That happens when the
        /// file already carries a listed ransomware extension, or when one process touched at least
        /// 30 files in the same shared directory within 15 seconds. A path that none of the network
        /// checks recognises returns false after the early exits.
        /// </summary>
        private bool DetectSharedDirectoryEncryption(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Block cross-host batch file encryption in shared directories"])
            {
                return false;
            }

            if (IsPathTrusted(path))
            {
                return false;
            }

            // The owning process name is looked up once and reused for the trust check, the
            // sync-tool exclusion and the batch key. It may be empty, in which case only the
            // extension rule below can fire.
            string processName = GetFileProcessName(path);
            if (!string.IsNullOrEmpty(processName) && IsProcessTrusted(processName))
            {
                return false;
            }

            // The match is a substring test on the lowercased process name, so names such as
            // "OneDriveSetup" or "MyBackupTool" are skipped entirely, including by the extension
            // rule.
            string[] fileServerProcesses = new[] { "robocopy", "xcopy", "rsync", "onedrive", "dropbox", "googledrive", "backup", "veeam", "acronis", "carbonite", "idrive" };
            if (!string.IsNullOrEmpty(processName) && fileServerProcesses.Any(p => processName.ToLower().Contains(p)))
            {
                return false;
            }

            try
            {
                bool isNetworkDrive = false;
                string networkPathType = "";

                // Three checks run from cheapest to most expensive, each only if the earlier ones
                // found nothing: a UNC prefix, a network drive letter, then a WMI lookup for a
                // local share.
                if (path.StartsWith(@"\\"))
                {
                    isNetworkDrive = true;
                    networkPathType = "UNC path";
                }

                if (!isNetworkDrive)
                {
                    try
                    {
                        // Failures here are swallowed so that the share lookup still gets a
                        // chance.
                        string root = Path.GetPathRoot(path);
                        if (!string.IsNullOrEmpty(root))
                        {
                            var driveInfo = new DriveInfo(root);
                            if (driveInfo.DriveType == DriveType.Network)
                            {
                                isNetworkDrive = true;
                                networkPathType = "Network drive: " + root;
                            }
                        }
                    }
                    catch { }
                }

                if (!isNetworkDrive)
                {
                    try
                    {
                        // The WQL query doubles backslashes and escapes single quotes because WQL
                        // string literals use backslash as the escape. It matches only a share
                        // whose path equals the file's own directory, so a file in D:\Data\Sub
                        // under a share on D:\Data is not found this way.
                        string directory = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                        {
                            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                                $"SELECT * FROM Win32_Share WHERE Path='{directory.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                            foreach (ManagementObject share in searcher.Get())
                            {
                                // One matching share is enough; its name is kept only for the log
                                // text.
                                isNetworkDrive = true;
                                networkPathType = $"Local share: {share["Name"]}";
                                break;
                            }
                        }
                    }
                    catch { }
                }

                if (!isNetworkDrive)
                    return false;

                AddProtectLog($"Shared path detected: {path} ({networkPathType})", LogLevel.Info);

                // The lowercased extension keeps the leading dot that Path.GetExtension returns.
                string ext = Path.GetExtension(path)?.ToLower() ?? "";
                if (_ransomExts.Contains(ext))
                {
                    AddProtectLog($"Ransomware extension on shared path: {ext}", LogLevel.Critical);
                    // The file is quarantined, then siblings with any listed extension in the same
                    // directory are swept too. This branch needs no process name, so it fires even
                    // when the owner is unknown.
                    QuarantineFileAsync(path);
                    BatchQuarantineSharedDirectory(path);
                    _todayBlockCount++;
                    _totalBlockCount++;
                    UpdateGlobalStatus();

                    if (Config.ShowAlert)
                    {
                        ShowAlertPopup($"Shared directory encryption blocked: {Path.GetFileName(path)}", false);
                    }
                    return true;
                }

                // From here the rule is purely rate-based and needs a process to attribute the
                // burst to.
                if (string.IsNullOrEmpty(processName))
                    return false;

                if (IsProcessTrusted(processName))
                    return false;

                // The key combines the directory string's hash with the process name. Two
                // processes in one directory, or one process in two directories, therefore count
                // separately.
                string batchKey = $"shared_{Path.GetDirectoryName(path)?.GetHashCode()}_{processName}";
                lock (_fileBatchBehavior)
                {
                    if (!_fileBatchBehavior.ContainsKey(batchKey))
                    {
                        // The stored time marks the start of the window; later calls raise only
                        // the count and keep this time.
                        _fileBatchBehavior[batchKey] = (0, DateTime.Now);
                    }

                    var (count, lastTime) = _fileBatchBehavior[batchKey];
                    count++;
                    _fileBatchBehavior[batchKey] = (count, lastTime);

                    var timeDiff = DateTime.Now - lastTime;
                    // Trace: the first write at t0 stores (0, t0) and the count becomes 1. If the
                    // 30th write by the same process arrives at t0+12s, the count is 30 and 12s <
                    // 15s, so the process is killed. Writes arriving 15 to 30 seconds after t0
                    // keep counting but cannot trigger.
                    if (timeDiff < TimeSpan.FromSeconds(15) && count >= 30)
                    {
                        AddProtectLog($"Batch file operation on shared directory | " +
                            $"Process: {processName} | " +
                            $"Files: {count} in {timeDiff.TotalSeconds:F1}s",
                            LogLevel.Critical);

                        KillProcessByName(processName);
                        BatchQuarantineSharedDirectory(path);
                        _todayBlockCount++;
                        _totalBlockCount++;
                        UpdateGlobalStatus();

                        if (Config.ShowAlert)
                        {
                            ShowAlertPopup($"Shared directory batch encryption blocked: {processName}", false);
                        }
                        // Removing the entry lets the next event start a fresh window instead of
                        // re-triggering on the old count.
                        _fileBatchBehavior.Remove(batchKey);
                        return true;
                    }
                    else if (timeDiff > TimeSpan.FromSeconds(30))
                    {
                        // The current event is dropped with the entry, so the next event for this
                        // key starts again at count 1.
                        _fileBatchBehavior.Remove(batchKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the method returns false, so a failure is never counted as
                // a block.
                AddProtectLog($"Shared directory encryption error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Sweeps only the top level of the given file's directory for files ending in any listed
        /// ransomware extension and hands each one to QuarantineFileAsync. Both shared-directory
        /// blocking branches call it.
        /// </summary>
        private void BatchQuarantineSharedDirectory(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                    return;

                int quarantinedCount = 0;

                // Each listed extension gets its own directory query; a failure on one pattern
                // skips only that extension.
                foreach (string ext in _ransomExts)
                {
                    try
                    {
                        var files = Directory.GetFiles(directory, "*" + ext, SearchOption.TopDirectoryOnly);

                        foreach (string file in files)
                        {
                            if (file != path) // Skip the original file already being handled
                            {
                                QuarantineFileAsync(file);
                                quarantinedCount++;
                            }
                        }
                    }
                    catch { continue; }
                }

                // The count is the number of files handed to QuarantineFileAsync.
                if (quarantinedCount > 0)
                {
                    AddProtectLog($"Batch quarantined {quarantinedCount} files in shared directory", LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"Batch quarantine error: {ex.Message}", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Returns true when files with listed ransomware extensions appear in one cloud-sync
        /// directory at 15 or more within 10 seconds; the owner of the triggering file is then
        /// killed. Files without a listed extension are ignored before any counting. This branch
        /// neither updates the block counters nor shows a popup.
        /// </summary>
        private bool DetectCloudDirectoryBatchModification(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)"])
                return false;

            if (IsPathTrusted(path)) return false;

            string ext = Path.GetExtension(path).ToLower();
            if (!_ransomExts.Contains(ext))
                return false;

            try
            {
                // This is a substring test on the whole lowercased path, so short entries like
                // "box" or "sync" match any folder or file name containing them;
                // C:\Users\x\Toolbox\a.locked counts as cloud.
                string[] cloudDirs = new[] { "onedrive", "googledrive", "google drive", "dropbox", "icloud", "box", "pcloud", "sync", "nextcloud", "owncloud", "idrive", "backblaze" };
                if (!cloudDirs.Any(c => path.ToLower().Contains(c)))
                    return false;

                string directory = Path.GetDirectoryName(path) ?? "";
                // The key is the exact directory string only, so all processes writing there share
                // one counter.
                string batchKey = $"cloud_{directory}";

                lock (_cloudBatchBehavior)
                {
                    if (!_cloudBatchBehavior.ContainsKey(batchKey))
                    {
                        _cloudBatchBehavior[batchKey] = (0, DateTime.Now);
                    }

                    var (count, lastTime) = _cloudBatchBehavior[batchKey];
                    count++;
                    _cloudBatchBehavior[batchKey] = (count, lastTime);

                    // The window starts at the first event, and the 15th qualifying file within 10
                    // seconds triggers. Counts still accumulate 10 to 20 seconds after the start
                    // without triggering. After 20 seconds the next event resets the window.
                    if ((DateTime.Now - lastTime < TimeSpan.FromSeconds(10)) &&
                        count >= 15)
                    {
                        KillFileOwnerProcess(path);
                        // The cloud name logged is the first list entry found in the path, so a
                        // Dropbox path logs "dropbox" rather than "box".
                        AddProtectLog($"Blocked abnormal batch modification in cloud directory | " +
                            $"File: {Path.GetFileName(path)} | " +
                            $"Files: {count} | " +
                            $"Cloud: {cloudDirs.First(c => path.ToLower().Contains(c))}",
                            LogLevel.Critical);
                        // The key is kept and reset to a fresh window at count 0 rather than
                        // removed.
                        _cloudBatchBehavior[batchKey] = (0, DateTime.Now);
                        return true;
                    }
                    else if ((DateTime.Now - lastTime > TimeSpan.FromSeconds(20)))
                    {
                        // The current event opens the new window, so the count restarts at 1, not
                        // 0.
                        _cloudBatchBehavior[batchKey] = (1, DateTime.Now);
                    }
                }
            }
            catch { }

            // Reached when the burst threshold is not met, or after any exception, including one
            // from KillFileOwnerProcess, was swallowed above.
            return false;
        }

        /// <summary>
        /// A pure, case-insensitive text test. It is true if the command line contains any listed
        /// phrase, or contains "vssadmin" and "delete" together with "shadow" or "/all" anywhere.
        /// For example, "vssadmin.exe Delete Shadows /All /Quiet" matches the phrase "delete
        /// shadows", while "vssadmin delete /all" needs the last fallback.
        /// </summary>
        private bool IsMaliciousBackupDeletionCommand(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return false;

            string cmdLower = cmdLine.ToLower();

            string[] dangerousCommands = new[]
            {
                "vssadmin delete shadows",
                "vssadmin delete shadowstorage",
                "wbadmin delete catalog",
                "shadowcopy delete",
                "delete shadows",
                "delete shadowstorage"
            };

            if (dangerousCommands.Any(k => cmdLower.Contains(k)))
                return true;

            // These words may appear anywhere and in any order, even separated by other arguments.
            bool hasVssAdmin = cmdLower.Contains("vssadmin");
            bool hasDelete = cmdLower.Contains("delete");
            bool hasShadow = cmdLower.Contains("shadow") || cmdLower.Contains("shadows");
            bool hasAll = cmdLower.Contains("/all");

            if (hasVssAdmin && hasDelete && hasShadow)
                return true;

            if (hasVssAdmin && hasDelete && hasAll)
                return true;

            return false;
        }

        /// <summary>
        /// On a matching command, it looks up via WMI the process running that command and kills
        /// it. If no process is found, it kills by name and by command instead. Returns true when
        /// either kill branch ran.
        /// </summary>
        private bool DetectMaliciousBackupDeletion(string cmd)
        {
            if (!ProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"])
                return false;

            try
            {
                if (IsMaliciousBackupDeletionCommand(cmd))
                {
                    int pid = 0;
                    try
                    {
                        using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                            "SELECT ProcessId, CommandLine FROM Win32_Process");
                        // The first process whose command line contains cmd, compared
                        // case-insensitively, wins. A WMI failure leaves pid at 0, which leads to
                        // the name-based branch.
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            string commandLine = obj["CommandLine"] as string;
                            if (commandLine != null && commandLine.IndexOf(cmd, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                pid = Convert.ToInt32(obj["ProcessId"]);
                                break;
                            }
                        }
                    }
                    catch (Exception) { }

                    // If a pid was found but the process has exited or GetProcessById throws,
                    // nothing is logged and the method falls through to false.
                    if (pid > 0)
                    {
                        try
                        {
                            Process proc = Process.GetProcessById(pid);
                            if (proc != null && !proc.HasExited)
                            {
                                SafeKillProcess(proc, true);
                                AddProtectLog("Blocked system backup deletion | Command: " + cmd, LogLevel.Critical);
                                _todayBlockCount++;
                                _totalBlockCount++;
                                UpdateGlobalStatus();
                                if (Config.ShowAlert)
                                {
                                    ShowAlertPopup($"Malicious backup deletion blocked: {cmd}", false);
                                }
                                return true;
                            }
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        // The deleting tool may be another than vssadmin (wbadmin, wmic, a shell)
                        KillProcessByName("vssadmin");
                        // Both kills are attempted, and the log and counters are updated whether
                        // or not either one found a process.
                        KillProcessByCmd(cmd);
                        AddProtectLog("Blocked system backup deletion (by name) | Command: " + cmd, LogLevel.Critical);
                        _todayBlockCount++;
                        _totalBlockCount++;
                        UpdateGlobalStatus();
                        if (Config.ShowAlert)
                        {
                            ShowAlertPopup($"Malicious backup deletion blocked: {cmd}", false);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"DetectMaliciousBackupDeletion error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Scores a command line for injection indicators and kills the process when the score
        /// reaches 65. A pid of 0 means no process id is known: the name is then parsed from the
        /// command line and the parent checks are skipped.
        /// </summary>
        private bool DetectRemoteInjection(string cmdLine, int pid = 0)
        {
            // Check if remote injection protection is enabled
            if (!ProtectItems["Malicious Process Behavior Blocking"]["Block remote injection and process parasitism (may cause false positives, enable cautiously)"])
                return false;

            try
            {
                if (string.IsNullOrEmpty(cmdLine))
                    return false;

                string cmdLower = cmdLine.ToLower();
                string processName = "";

                if (pid > 0)
                {
                    try
                    {
                        // The process object is disposed after the name is read; if the lookup
                        // fails, the name stays empty and is parsed from the text instead.
                        using var proc = Process.GetProcessById(pid);
                        processName = proc.ProcessName.ToLower();
                    }
                    catch { }
                }

                if (string.IsNullOrEmpty(processName))
                {
                    // Only a leading absolute drive-letter path without spaces, optionally quoted,
                    // is recognised; a command line beginning with "C:\Tools\inj.exe" -p 1234
                    // yields "inj". Otherwise the first listed host name found as a substring is
                    // used, so any text containing "cmd" is named "cmd".
                    var procMatch = Regex.Match(cmdLine, @"^""?([A-Za-z]:\\[^\s]+\.exe)""?", RegexOptions.IgnoreCase);
                    if (procMatch.Success)
                    {
                        processName = Path.GetFileNameWithoutExtension(procMatch.Groups[1].Value).ToLower();
                    }
                    else
                    {
                        var injectKeywords = new[] { "rundll32", "regsvr32", "mshta", "cmd", "powershell" };
                        foreach (string k in injectKeywords)
                        {
                            if (cmdLower.Contains(k))
                            {
                                processName = k;
                                break;
                            }
                        }
                    }
                }

                // Whitelist check - built-in critical processes
                var builtinWhitelist = new[] { "taskmgr", "procexp", "processhacker", "cheatengine", "ollydbg", "x64dbg", "windbg", "ida", "dnspy", "vmtoolsd", "vssvc", "svchost", "services" };
                // This is an exact-name match. An empty name matches nothing here and also skips
                // the user whitelist below.
                if (builtinWhitelist.Contains(processName))
                {
                    WriteDebugLog($"[3.7] Trusted process, allowed: {processName}", "DetectRemoteInjection");
                    return false;
                }

                // Whitelist check - user configured process whitelist
                if (!string.IsNullOrEmpty(processName) && IsProcessTrusted(processName))
                {
                    WriteDebugLog($"[3.7] Process in user whitelist: {processName}", "DetectRemoteInjection");
                    return false;
                }

                // A trusted parent only lowers the score by 20; it never exempts the process
                // outright.
                bool parentTrusted = false;

                if (pid > 0)
                {
                    int parentPid = GetParentProcessId(pid);
                    if (parentPid > 0)
                    {
                        try
                        {
                            using var parentProc = Process.GetProcessById(parentPid);
                            string parentName = parentProc.ProcessName.ToLower();
                            if (parentName == "explorer" || parentName == "svchost" || parentName == "services")
                            {
                                parentTrusted = true;
                            }

                            if (IsProcessTrusted(parentName))
                            {
                                parentTrusted = true;
                            }
                        }
                        catch { }
                    }
                }

                string target = "";
                string dllPath = "";
                // A "-p" or "/p" followed by digits sets the target, so "-p 1234" gives
                // "PID:1234", which is used only in logs.
                var pidMatch = Regex.Match(cmdLine, @"(?:-p|/p)\s+(\d+)", RegexOptions.IgnoreCase);
                if (pidMatch.Success) target = "PID:" + pidMatch.Groups[1].Value;
                var dllMatch = Regex.Match(cmdLine, @"([A-Za-z]:\\[^\s]+\.dll)", RegexOptions.IgnoreCase);
                if (dllMatch.Success)
                {
                    dllPath = dllMatch.Groups[1].Value;
                    // A DLL path under the system directory, compared case-insensitively by
                    // prefix, ends the check before scoring, whatever APIs appear.
                    if (dllPath.ToLower().StartsWith(Environment.SystemDirectory.ToLower()))
                    {
                        WriteDebugLog($"[3.7] System DLL, allowed: {dllPath}", "DetectRemoteInjection");
                        return false;
                    }
                }

                // Each API name found in the text adds its weight. CreateRemoteThread 40 plus
                // WriteProcessMemory 35 gives 75, which reaches 65. The same pair with a trusted
                // parent gives 55, which only logs a warning.
                int suspicionScore = 0;

                bool hasCreateRemoteThread = cmdLower.Contains("createremotethread");
                bool hasOpenProcess = cmdLower.Contains("openprocess");
                bool hasWriteProcessMemory = cmdLower.Contains("writeprocessmemory");
                bool hasSetWindowsHookEx = cmdLower.Contains("setwindowshookex");
                bool hasVirtualAllocEx = cmdLower.Contains("virtualallocex");
                bool hasQueueUserAPC = cmdLower.Contains("queueuserapc");

                if (hasCreateRemoteThread) suspicionScore += 40;
                if (hasWriteProcessMemory) suspicionScore += 35;
                if (hasOpenProcess) suspicionScore += 15;
                if (hasSetWindowsHookEx) suspicionScore += 25;
                if (hasVirtualAllocEx) suspicionScore += 20;
                if (hasQueueUserAPC) suspicionScore += 30;

                // A temp-folder path anywhere in the command adds 15.
                if (cmdLower.Contains("\\temp\\") || cmdLower.Contains("\\tmp\\") || cmdLower.Contains("\\appdata\\local\\temp\\"))
                {
                    suspicionScore += 15;
                }

                if (dllPath.Length > 0)
                {
                    string dllName = Path.GetFileNameWithoutExtension(dllPath);
                    // A DLL file name longer than 16 characters that contains a run of at least 8
                    // hex digits adds 20; "payload_3fa9c1d2e7b0" (20 characters) qualifies.
                    if (dllName.Length > 16 && Regex.IsMatch(dllName, @"[a-fA-F0-9]{8,}")) suspicionScore += 20;
                }

                if (parentTrusted) suspicionScore -= 20;
                // A name containing "debug", "monitor" or "injector" subtracts 30. Example:
                // OpenProcess 15 plus VirtualAllocEx 20 plus a temp path 15 gives 50, which warns
                // but does not block.
                if (new[] { "debug", "monitor", "injector" }.Any(t => processName.Contains(t))) suspicionScore -= 30;

                WriteDebugLog($"[3.7] Score: {suspicionScore}, Process: {processName}, Target: {target}, DLL: {dllPath}", "DetectRemoteInjection");

                int threshold = 65;

                if (suspicionScore >= threshold)
                {
                    bool killed = false;

                    // The given pid is tried first; if there is none or killing it fails, the code
                    // falls back to finding the process by executable name.
                    if (pid > 0)
                    {
                        try
                        {
                            using Process proc = Process.GetProcessById(pid);
                            if (proc != null && !proc.HasExited)
                            {
                                SafeKillProcess(proc, false);
                                killed = true;
                                WriteDebugLog($"[3.7] Killed process by PID: {pid}", "DetectRemoteInjection");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteDebugLog($"[3.7] Failed to kill by PID: {ex.Message}", "DetectRemoteInjection");
                        }
                    }

                    if (!killed)
                    {
                        try
                        {
                            string pName = "";
                            // Unlike the earlier pattern, quotes are excluded from the path
                            // characters. Without a leading path, any word-character name ending
                            // in .exe anywhere in the text is used.
                            var matchProc = Regex.Match(cmdLine, @"^""?([A-Za-z]:\\[^\s""]+\.exe)""?", RegexOptions.IgnoreCase);
                            if (matchProc.Success)
                            {
                                pName = Path.GetFileNameWithoutExtension(matchProc.Groups[1].Value);
                            }
                            else
                            {
                                matchProc = Regex.Match(cmdLine, @"\b([a-zA-Z0-9_]+\.exe)\b", RegexOptions.IgnoreCase);
                                if (matchProc.Success)
                                {
                                    pName = Path.GetFileNameWithoutExtension(matchProc.Groups[1].Value);
                                }
                            }

                            if (!string.IsNullOrEmpty(pName))
                            {
                                // Only a process of that name whose own command line contains the
                                // full cmdLine is killed, and the current process is skipped.
                                foreach (Process proc in Process.GetProcessesByName(pName))
                                {
                                    if (!proc.HasExited && proc.Id != Process.GetCurrentProcess().Id)
                                    {
                                        string procCmd = GetProcessCommandLine(proc.Id);
                                        if (!string.IsNullOrEmpty(procCmd) && procCmd.Contains(cmdLine))
                                        {
                                            SafeKillProcess(proc, false);
                                            killed = true;
                                            WriteDebugLog($"[3.7] Killed process by name: {pName} (PID:{proc.Id})", "DetectRemoteInjection");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteDebugLog($"[3.7] Failed to kill by name: {ex.Message}", "DetectRemoteInjection");
                        }
                    }

                    // Reporting continues even when nothing was killed: the block is still logged
                    // as Critical, the counters rise and the method returns true.
                    if (!killed)
                    {
                        AddProtectLog($"⚠️ Could not terminate process for remote injection (score: {suspicionScore})", LogLevel.Warning);
                    }

                    string logInfo = $"Blocked remote injection attempt | " +
                        $"Process: {(string.IsNullOrEmpty(processName) ? "unknown" : processName)} (PID:{pid}) | " +
                        $"Score: {suspicionScore} | " +
                        $"Target: {target} | DLL: {dllPath}";

                    AddProtectLog(logInfo, LogLevel.Critical);

                    _todayBlockCount++;
                    _totalBlockCount++;
                    UpdateGlobalStatus();

                    if (Config.ShowAlert)
                    {
                        ShowAlertPopup($"Remote injection attempt blocked: {(string.IsNullOrEmpty(processName) ? "unknown" : processName)}", false);
                    }

                    return true;
                }
                else if (suspicionScore >= 25)
                {
                    // Scores from 25 to 64 only log a warning, and the method returns false.
                    AddProtectLog($"Suspicious injection-related API detected (below threshold) | " +
                        $"Score: {suspicionScore} | Process: {processName}",
                        LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method returns false.
                AddProtectLog($"DetectRemoteInjection error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }
    }
}
