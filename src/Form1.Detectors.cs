using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WinRansomProtect
{
    public partial class Form1
    {
        // Command-line detectors of the process loop and the WMI start handler, plus the two
        // start-time protections that open the advanced-protection list (Form1.HardenPageAndStart.cs).

        /// <summary>
        /// The log, counters, status refresh and popup every detector writes after a block.
        /// </summary>
        private void ReportProcessBlock(string logMessage, string alertMessage)
        {
            AddProtectLog(logMessage, LogLevel.Critical);
            _todayBlockCount++;
            _totalBlockCount++;
            UpdateGlobalStatus();
            if (Config.ShowAlert) ShowAlertPopup(alertMessage, false);
        }

        /// <summary>
        /// Only command lines naming powershell, pwsh or cmd are judged. Running hidden or encoded
        /// code scores 2, stealth switches and downloads 1 each; a score of 2 ends the process, so
        /// "-nop -w hidden -ep bypass" or "-enc &lt;base64&gt;" is blocked, "-ep bypass -file x.ps1"
        /// is not.
        /// </summary>
        private bool DetectPowerShellMaliciousParameter(string cmdLine, int processId)
        {
            if (string.IsNullOrEmpty(cmdLine) ||
                !ProtectItems["Malicious Process Behavior Blocking"]["Block PowerShell/CMD malicious parameter execution"])
                return false;
            try
            {
                // The shell is named in the command line (Mono's ProcessName of a script is its
                // interpreter), which also covers a shell started through cmd /c or wmic.
                string c = cmdLine.ToLower();
                var shell = Regex.Match(c, @"\b(powershell|pwsh|cmd)(\.exe)?\b");
                string name = shell.Groups[1].Value;
                if (!shell.Success || IsProcessTrusted(name)) return false;

                int score = new[] { "frombase64string", "invoke-expression", "reflection.assembly]::load", "disablerealtimemonitoring",
                                    "add-mppreference", "win32_shadowcopy" }.Count(c.Contains) * 2
                          + new[] { "bypass", "hidden", "-noni", "downloadstring", "downloadfile", "net.webclient",
                                    "invoke-webrequest", "start-bitstransfer" }.Count(c.Contains);
                // "iex" as a command, or -e/-ec/-enc/-encodedcommand followed by base64 text.
                if (Regex.IsMatch(c, @"(^|[\s;|(&])iex\b|\s[-/]e(c|n\w*)?\s+[a-z0-9+/=]{20,}")) score += 2;
                if (score < 2) return false;

                using var proc = Process.GetProcessById(processId);
                SafeKillProcess(proc, true);
                ReportProcessBlock($"Blocked PowerShell/CMD malicious parameters | Process: {name} (PID:{processId}) | Score: {score} | Command: {cmdLine}",
                    $"PowerShell/CMD malicious command blocked: {name}");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A schtasks /create or /change, or a PowerShell Register/Set-ScheduledTask, whose action
        /// (the text after /tr or -Execute) starts a script host, a LOLBin, a script file, a URL or
        /// something in a user-writable folder; also disabling Defender, restore or backup tasks.
        /// Windows Update, Office and Google Update tasks pass, as in the inline PowerShell checks.
        /// </summary>
        private bool DetectMaliciousScheduledTasks(string cmdLine, string processName)
        {
            if (string.IsNullOrEmpty(cmdLine) ||
                !ProtectItems["Malicious Process Behavior Blocking"]["Block malicious creation/modification of scheduled tasks"])
                return false;
            try
            {
                string c = cmdLine.ToLower();
                bool isTaskCommand = (c.Contains("schtasks") && (c.Contains("/create") || c.Contains("/change"))) ||
                                     c.Contains("register-scheduledtask") || c.Contains("set-scheduledtask");
                if (!isTaskCommand || IsProcessTrusted(processName) ||
                    new[] { @"microsoft\windows\updateorchestrator", @"microsoft\windows\windowsupdate", @"microsoft\office", "googleupdate" }.Any(c.Contains))
                    return false;

                // The action is judged, not a wrapping shell: from /tr or -Execute, else from schtasks.
                int at = Math.Max(c.IndexOf("/tr "), c.IndexOf("-execute"));
                if (at < 0) at = c.IndexOf("schtasks");
                string action = at >= 0 ? c.Substring(at) : c;
                bool badAction = new[] { "powershell", "pwsh", "cmd.exe", "cmd /c", "mshta", "wscript", "cscript", "rundll32", "regsvr32",
                                         "certutil", "bitsadmin", "vssadmin", "wbadmin", "bcdedit", "http:", "https:", ".vbs", ".hta", ".ps1", ".bat",
                                         @"\temp\", @"\appdata\", @"\users\public\", @"\programdata\", @"\downloads\" }.Any(action.Contains);
                bool disablesProtection = c.Contains("/disable") && new[] { "defender", "systemrestore", "backup" }.Any(c.Contains);
                if (!badAction && !disablesProtection) return false;

                KillProcessByCmd(cmdLine);
                ReportProcessBlock($"Blocked malicious scheduled task | Process: {processName} | Command: {cmdLine}",
                    $"Malicious scheduled task blocked: {processName}");
                return true;
            }
            catch (Exception ex) { AddProtectLog($"DetectMaliciousScheduledTasks error: {ex.Message}", LogLevel.Error); }
            return false;
        }

        /// <summary>
        /// wmic against another host (/node:) that creates a process (process call create,
        /// Win32_Process create) or deletes something there; local queries such as the one
        /// GetProcessCommandLine runs are left alone.
        /// </summary>
        private void DetectWMICLateralMovement(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine) ||
                !ProtectItems["Malicious Process Behavior Blocking"]["Block WMIC remote command lateral movement"])
                return;
            try
            {
                string c = cmdLine.ToLower();
                if (!c.Contains("/node:") || !(c.Contains("create") || c.Contains("delete"))) return;

                KillProcessByCmd(cmdLine);
                ReportProcessBlock($"Blocked WMIC lateral movement | Command: {cmdLine}", "WMIC remote execution blocked (lateral movement)");
            }
            catch (Exception ex) { AddProtectLog($"DetectWMICLateralMovement error: {ex.Message}", LogLevel.Error); }
        }

        /// <summary>
        /// Scores the command line of a DLL carrier (rundll32, regsvr32, mshta, ...): a script
        /// protocol, scrobj.dll (scriptlet) or a remote (URL/UNC) payload scores 60 each, a DLL in a
        /// user-writable folder 40, a random hex name or an export called by ordinal 20 each. At 60
        /// BlockDllInjection ends the carrier and quarantines the DLL. DLLs in the system folder or
        /// the Trusted Zone pass.
        /// </summary>
        private bool DetectDLLInjection(string cmdLine, int processId)
        {
            if (string.IsNullOrEmpty(cmdLine) || !IsDllInjectionProtectEnabled()) return false;
            try
            {
                string c = cmdLine.ToLower();
                string dllPath = ExtractDllPathAlternative(cmdLine);
                string sysDir = Environment.SystemDirectory;
                if (dllPath.Length > 0 &&
                    (IsPathTrusted(dllPath) || (sysDir.Length > 0 && dllPath.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase))))
                    return false;

                int score = 0;
                var reasons = new List<string>();
                void Add(bool hit, int points, string why)
                {
                    if (!hit) return;
                    score += points;
                    reasons.Add(why);
                }
                string dllName = Path.GetFileNameWithoutExtension(dllPath);
                Add(c.Contains("javascript:") || c.Contains("vbscript:"), 60, "script protocol");
                Add(c.Contains("scrobj.dll"), 60, "scriptlet registration");
                Add(c.Contains("http://") || c.Contains("https://") || c.Contains(@" \\") || c.Contains(@"""\\"), 60, "remote payload");
                Add(IsInDangerousPath(dllPath), 40, "DLL in user-writable folder");
                Add(dllName.Length > 16 && Regex.IsMatch(dllName, @"[a-fA-F0-9]{8,}"), 20, "random DLL name");
                Add(Regex.IsMatch(c, @"\.dll""?\s*,\s*#\d"), 20, "export called by ordinal");

                WriteDebugLog($"[DLL] Score: {score}, PID: {processId}, DLL: {dllPath}", "DetectDLLInjection");
                if (score < 60) return false;

                BlockDllInjection(processId, cmdLine, dllPath, score, string.Join(", ", reasons));
                return true;
            }
            catch (Exception ex) { AddProtectLog($"DetectDLLInjection error: {ex.Message}", LogLevel.Error); }
            return false;
        }

        /// <summary>
        /// The older command-line check: a system tool (or a shell wrapping one) given the
        /// arguments ransomware uses to destroy backups and logs, weaken permissions or fetch and
        /// decode payloads. Matched anywhere in the command line, so "cmd /c wbadmin delete catalog"
        /// counts too.
        /// </summary>
        private void CheckCommandLineForAbuse(string cmdLine, string processName)
        {
            if (string.IsNullOrEmpty(cmdLine) ||
                !ProtectItems["Malicious Process Behavior Blocking"]["Block malicious invocation of system tools"])
                return;
            try
            {
                string c = cmdLine.ToLower();
                string[,] abuse =
                {
                    { "wmic", "shadowcopy delete" }, { "wbadmin", "delete" }, { "vssadmin", "resize shadowstorage" },
                    { "bcdedit", "recoveryenabled no" }, { "bcdedit", "ignoreallfailures" }, { "wevtutil", " cl " },
                    { "fsutil", "deletejournal" }, { "cipher", "/w:" }, { "certutil", "-urlcache" }, { "certutil", "-decode" },
                    { "bitsadmin", "/transfer" }, { "icacls", "everyone:f" }, { "netsh", "state off" }, { "reg", "disableantispyware" }
                };
                for (int i = 0; i < abuse.GetLength(0); i++)
                {
                    if (!c.Contains(abuse[i, 0]) || !c.Contains(abuse[i, 1])) continue;

                    KillProcessByCmd(cmdLine);
                    ReportProcessBlock($"Blocked malicious invocation of system tool | Process: {processName} | Tool: {abuse[i, 0]} {abuse[i, 1].Trim()} | Command: {cmdLine}",
                        $"System tool malicious command blocked: {abuse[i, 0]}");
                    return;
                }
            }
            catch (Exception ex) { AddProtectLog($"CheckCommandLineForAbuse error: {ex.Message}", LogLevel.Error); }
        }

        /// <summary>
        /// Trusted-vendor processes get the per-process write-rate check of
        /// DetectHighFrequencyDiskWrites (its rule, trust lists and thresholds). That check only
        /// samples suspicious names or PIDs already tracked, so the PID is tracked first. Runs on
        /// the same one-pass-in-five rhythm as the loop's own disk check.
        /// </summary>
        private void CheckForAbnormalFileAccess(int processId)
        {
            if (_diskCheckCounter % DISK_CHECK_INTERVAL != 0) return;
            try
            {
                if (!ProtectItems["File Encryption Behavior Protection"]["Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)"])
                    return;
                using var proc = Process.GetProcessById(processId);
                if (proc.HasExited) return;
                lock (_processIOMonitor)
                {
                    if (!_processIOMonitor.ContainsKey(processId))
                        _processIOMonitor[processId] = (1, DateTime.Now, 0L);
                }
                DetectHighFrequencyDiskWrites(proc);
            }
            catch (Exception) { }
        }

        // 获取父进程ID（WMI Win32_Process.ParentProcessId，与 GetChildProcessIds 相同方式）
        private int GetParentProcessId(int pid)
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(
                    $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId={pid}"))
                {
                    foreach (System.Management.ManagementObject obj in s.Get())
                    {
                        return Convert.ToInt32(obj["ParentProcessId"]);
                    }
                }
            }
            catch (Exception) { }
            return -1;
        }

        private void BlockRansomSystemDamage()
        {
            /*
             * Start-time half of "Real-time block malicious system service disabling" (the
             * real-time half is DetectServiceDisabling and the WMI sc/net branch): services
             * ransomware disables to wreck recovery get their manual start type back. VSS itself
             * belongs to ProtectVolumeShadowCopy.
             */
            if (!ProtectItems["System Runtime Control"]["Real-time block malicious system service disabling"]) return;

            foreach (var service in new[] { "swprv", "wbengine", "SDRSVC" })
            {
                try
                {
                    string key = $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{service}";
                    object? start = Registry.GetValue(key, "Start", null);
                    if (start is int value && value == 4)
                    {
                        Registry.SetValue(key, "Start", 3, RegistryValueKind.DWord);
                        AddProtectLog($"{service} service re-enabled (was disabled)", LogLevel.Critical);
                    }
                }
                catch { }
            }
        }

        private void ProtectVolumeShadowCopy()
        {
            /*
             * 卷影副本保护：VSS 自动启动，禁止通过 BackupRestore 删除备份；
             * CheckRegistryIntegrity 之后会持续恢复这两个值。
             */
            if (!ProtectItems["System Runtime Control"]["Protect volume shadow copies from malicious deletion"]) return;

            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\VSS", "Start", 2, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\BackupRestore", "DisableDelete", 1, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
