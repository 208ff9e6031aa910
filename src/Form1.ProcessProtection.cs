/*
 * Polls running processes and the system clock in the background, ends processes whose command
 * lines or paths match ransomware-style actions, and logs each block. ProcessCheckLoop is the main
 * thread body. Each pass scans wmic, then vssadmin, then the clock, then network drives, then
 * walks every process from WMI through an ordered chain of checks, where a check that reports a
 * hit ends that process's turn with continue. QuickVssadminCheckLoop repeats the vssadmin rule on
 * a faster cycle. Both loops stop on the shared _isRunning flag, read ProtectItems switches to
 * pick their checks, and update the shared block counters and status. CalculateCorrectTime
 * rebuilds the clock from the start time and tick count that ProcessCheckLoop records when it
 * begins.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        #region 进程保护核心逻辑

        /// <summary>
        /// Thread body that runs until _isRunning turns false. It records the clock baseline for
        /// CalculateCorrectTime, waits briefly, then repeats passes roughly every half second.
        /// Exceptions inside a pass are caught, so one failed pass never ends the thread.
        /// </summary>
        private void ProcessCheckLoop()
        {
            WriteDebugLog("ProcessCheckLoop - THREAD STARTED", "ProcessCheckLoop");

            var systemCoreProcesses = new[]
            {
                "smss", "csrss", "wininit", "services", "lsass", "winlogon",
                "conhost", "system", "idle", "dllhost", "fontdrvhost", "edragent"
            };

            // This anchor is advanced on every pass, also while the time check is off or skipped.
            // timeDiff therefore measures one loop iteration, not the time since startup.
            var lastTime = DateTime.Now;

            // The wall-clock time and the tick count are captured together. CalculateCorrectTime
            // later adds the elapsed ticks, which a clock change does not move, to this start
            // time. Both are set before the first pass, so the time check never runs without a
            // baseline.
            _programStartTime = DateTime.Now;
            _programStartTickCount = Environment.TickCount;

            // The start wait is at most 200 ms, taken in 20 ms steps, so a stop request during
            // startup is noticed within one step.
            for (var j = 0; j < 10 && _isRunning; j++)
            {
                Thread.Sleep(20);
            }

            // A stop during the startup wait ends the thread before any check has run.
            if (!_isRunning) return;

            // Read once per thread start. Changing the DLL-injection switch later has no effect on
            // the rundll32/regsvr32 check below until this loop starts again.
            var dllInjectionEnabled = IsDllInjectionProtectEnabled();
            WriteDebugLog($"ProcessCheckLoop started, DLL injection protection: {(dllInjectionEnabled ? "ENABLED" : "DISABLED")}", "ProcessCheckLoop");

            _ = systemCoreProcesses; // 防止变量未被使用的警告

            while (_isRunning)
            {
                try
                {
                    // 【白名单过滤】wmic 检查放在最前面 - 在任何其他逻辑之前
                    try
                    {
                        // This wmic scan comes before the lightweight-mode test, so it runs on
                        // every pass in both modes. It finds processes by name rather than through
                        // WMI. An exception from one wmic process reaches the handler below and
                        // ends the scan for this pass.
                        var wmicProcesses = System.Diagnostics.Process.GetProcessesByName("wmic");
                        if (wmicProcesses.Length > 0)
                        {
                            WriteDebugLog($"[WMIC-DIRECT] 发现 {wmicProcesses.Length} 个 wmic 进程", "ProcessCheckLoop");
                            foreach (var wp in wmicProcesses)
                            {
                                if (wp.HasExited) continue;

                                // 【强制第一步】验证是否是系统 WMIC.exe（必须在获取命令行之前）
                                try
                                {
                                    // Lowercasing makes the path test case-blind. When MainModule
                                    // throws, for example because the process cannot be opened,
                                    // the catch logs it and the command-line check runs instead of
                                    // letting the process through.
                                    var processPath = wp.MainModule?.FileName?.ToLower() ?? "";
                                    if (processPath.Contains(@"\system32\wmic.exe") || processPath.Contains(@"\syswow64\wmic.exe"))
                                    {
                                        WriteDebugLog($"[WMIC-DIRECT] 系统 WMIC，放行 (PID: {wp.Id})", "ProcessCheckLoop");
                                        continue; // 是系统 WMIC，直接跳过，不进行任何检测
                                    }
                                }
                                catch (Exception wmicEx)
                                {
                                    WriteDebugLog($"[WMIC-DIRECT] 获取进程路径失败: {wmicEx.Message}", "ProcessCheckLoop");
                                    // 继续尝试获取命令行
                                }

                                // Only wmic processes not shown to be a system copy reach this
                                // point. An empty result, as when the command line cannot be read,
                                // lets the process run unchecked.
                                var wmicCmdLine = GetProcessCommandLine(wp.Id);
                                WriteDebugLog($"[WMIC-DIRECT] PID: {wp.Id}, CMD: {(string.IsNullOrEmpty(wmicCmdLine) ? "空" : wmicCmdLine)}", "ProcessCheckLoop");
                                if (!string.IsNullOrEmpty(wmicCmdLine))
                                {
                                    DetectWMICLateralMovement(wmicCmdLine);
                                }
                                else
                                {
                                    WriteDebugLog($"[WMIC-DIRECT] 无法获取命令行，放行 (PID: {wp.Id})", "ProcessCheckLoop");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteDebugLog($"[WMIC-DIRECT] 检测异常: {ex.Message}", "ProcessCheckLoop");
                    }

                    // A stop request during the wmic scan ends the loop here, before the
                    // lightweight pause or the heavier checks.
                    if (!_isRunning) break;

                    // 轻量模式下跳过完整检测
                    if (Config.LightweightMode)
                    {
                        // Lightweight mode skips everything below, including the registry
                        // integrity check and the loop's normal sleep, so its own pause sets the
                        // pace. The time anchor follows the clock, so the skipped time is no jump.
                        Thread.Sleep(5000);
                        lastTime = DateTime.Now;
                        continue;
                    }

                    // 快速轮询检查vssadmin进程（防止事件监控可能遗漏的进程）
                    CheckVssadminProcesses();

                    // 检测系统时间篡改
                    if (ProtectItems != null &&
                        ProtectItems.ContainsKey("System Runtime Control") &&
                        ProtectItems["System Runtime Control"].ContainsKey("Prevent malicious system time modification") &&
                        ProtectItems["System Runtime Control"]["Prevent malicious system time modification"])
                    {
                        // Worked case: with the anchor at 10:00:00 and this pass at 10:02:30,
                        // timeDiff is 150 s, which is an anomaly. A gap of 30 s is neither an
                        // anomaly nor a reverse step and only reaches the Debug log below.
                        var currentTime = DateTime.Now;
                        var timeDiff = currentTime - lastTime;

                        // 检测时间跳变或倒退
                        var isTimeAnomaly = Math.Abs(timeDiff.TotalSeconds) > 60; // 异常跳变 > 60秒
                        // Any negative difference counts, even a fraction of a second. Every
                        // backward step therefore enters the branch below, whatever its size.
                        var isReverse = timeDiff.TotalSeconds < 0;

                        if (isTimeAnomaly || isReverse)
                        {
                            // 【Windows Time 服务豁免】检测 NTP 同步
                            var isWinTimeSvc = false;
                            try
                            {
                                // Only the state of the W32Time service is read, and a Running
                                // service is taken as the source of the change. If the WMI query
                                // fails, isWinTimeSvc stays false and the change is handled as
                                // tampering.
                                using var query = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='W32Time'");
                                foreach (ManagementObject obj in query.Get())
                                {
                                    var state = obj["State"]?.ToString() ?? "";
                                    // A service name is unique, so only the first row matters and
                                    // the loop stops after it.
                                    isWinTimeSvc = state == "Running";
                                    break;
                                }
                            }
                            catch {}

                            // Windows Time 服务同步的时间调整放行
                            if (isWinTimeSvc && Math.Abs(timeDiff.TotalSeconds) < 120)
                            {
                                // The service exemption covers only changes under 120 s. A 90 s
                                // backward step with W32Time running is logged as a sync and moves
                                // the anchor. A 150 s jump is treated as tampering even while the
                                // service runs.
                                AddProtectLog($"System time synchronized ({timeDiff.TotalSeconds:F1}s) by Windows Time Service", LogLevel.Info);
                                lastTime = DateTime.Now;
                            }
                            else
                            {
                                // Zero cannot reach this branch, because it needs more than 60 s
                                // either way or any negative value. The label is therefore always
                                // a real direction.
                                var direction = timeDiff.TotalSeconds > 0 ? "forward" : "backward";
                                AddProtectLog($"Time tampering detected! Jumped {Math.Abs(timeDiff.TotalSeconds):F1} seconds ({direction})", LogLevel.Critical);

                                if (Config.ShowAlert)
                                {
                                    ShowAlertPopup($"Time tampering detected! Time has been restored. (Jumped {Math.Abs(timeDiff.TotalSeconds):F1}s)", false);
                                }

                                try
                                {
                                    // The rebuilt time is the program start time plus elapsed
                                    // ticks. It ignores every clock change made since startup,
                                    // including ones the exemptions above accepted.
                                    var restoredTime = CalculateCorrectTime();
                                    AddProtectLog($"Calculated correct time: {restoredTime:yyyy-MM-dd HH:mm:ss}", LogLevel.Info);

                                    // Restoring is limited to corrections under one hour. If the
                                    // clock was pushed 2 hours forward, the difference is about
                                    // -7200 s, so the clock is left alone with a warning, while
                                    // the tampering is still logged and alerted.
                                    var timeDifference = restoredTime - currentTime;
                                    if (Math.Abs(timeDifference.TotalSeconds) < 3600)
                                    {
                                        // SetLocalTime takes local calendar fields. Milliseconds
                                        // are zeroed, so the restored clock can sit up to just
                                        // under a second behind the computed time.
                                        var systemTime = new SYSTEMTIME
                                        {
                                            wYear = (ushort)restoredTime.Year,
                                            wMonth = (ushort)restoredTime.Month,
                                            wDay = (ushort)restoredTime.Day,
                                            wHour = (ushort)restoredTime.Hour,
                                            wMinute = (ushort)restoredTime.Minute,
                                            wSecond = (ushort)restoredTime.Second,
                                            wMilliseconds = 0
                                        };

                                        // SetLocalTime returns false when the Win32 call fails,
                                        // for example when the process lacks the right to change
                                        // the system time.
                                        if (SetLocalTime(ref systemTime))
                                        {
                                            AddProtectLog($"Time restored to: {restoredTime:yyyy-MM-dd HH:mm:ss}", LogLevel.Info);
                                        }
                                        else
                                        {
                                            AddProtectLog($"Time restore failed! (SetLocalTime returned false)", LogLevel.Warning);
                                        }
                                    }
                                    else
                                    {
                                        AddProtectLog($"Skipped time restore (correction too large: {Math.Abs(timeDifference.TotalSeconds):F1}s)", LogLevel.Warning);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddProtectLog($"Time restore failed: {ex.Message}", LogLevel.Error);
                                }

                                // The anchor is reset whether the restore succeeded, was skipped
                                // or threw. The next pass then measures from the clock as it now
                                // stands, so the same jump is not reported again.
                                lastTime = DateTime.Now; // 重置时间锚点
                            }
                        }
                        else
                        {
                            // 如果时间差异 < 10秒，认为是正常同步，更新锚点；否则静默处理系统时间调整
                            if (Math.Abs(timeDiff.TotalSeconds) < 10)
                            {
                                lastTime = currentTime;
                            }
                            else
                            {
                                // 系统自动调整，静默处理（Debug级别，不显示红色）
                                AddProtectLog($"Time adjusted ({timeDiff.TotalSeconds:F1}s) - normal synchronization", LogLevel.Debug);
                                // A forward step of 10 to 60 s, say 30 s, is accepted: the anchor
                                // moves, so the step is not counted again on the next pass. The
                                // only difference from a step under 10 s is the Debug log line.
                                lastTime = currentTime;
                            }
                        }
                    }
                    else
                    {
                        // While the time check is off, the anchor follows the clock
                        lastTime = DateTime.Now;
                    }

                    // 每隔30秒检查一次新网络驱动器
                    if ((DateTime.Now - _lastNetworkDriveCheck).TotalSeconds >= NETWORK_DRIVE_CHECK_INTERVAL_SECONDS)
                    {
                        // The timestamp is taken after the check finishes, so a slow drive check
                        // pushes the next one back by its own running time.
                        CheckForNewNetworkDrives();
                        _lastNetworkDriveCheck = DateTime.Now;
                    }

                    // 磁盘监控减少频率
                    _diskCheckCounter++;
                    // Disk write checks run on one pass in five. The counter is reset below, after
                    // the enumeration, once it reaches 10.
                    var shouldCheckDiskWrites = (_diskCheckCounter % DISK_CHECK_INTERVAL == 0);

                    // 枚举所有进程
                    using var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process");
                    // The searcher and its result set are disposed when the try block ends on each
                    // pass, including passes that end in one of the catches below.
                    using var collection = searcher.Get();

                    foreach (ManagementObject mo in collection)
                    {
                        if (!_isRunning) break;

                        // A command line that WMI does not supply becomes an empty string here.
                        // Several checks below then try GetProcessCommandLine as a second source.
                        var processId = Convert.ToInt32(mo["ProcessId"]);
                        var processName = mo["Name"]?.ToString()?.ToLower() ?? "";
                        var cmdLine = mo["CommandLine"]?.ToString() ?? "";
                        // Every ".exe" in the lowered name is removed, so the comparisons below
                        // use bare names such as powershell or bcdedit.
                        processName = processName.Replace(".exe", "");

                        // DEBUG：记录所有 PowerShell 进程
                        if (processName == "powershell" || processName == "pwsh")
                        {
                            // Only the first 100 characters of the command line go to the debug
                            // log, and an empty one is written as EMPTY.
                            WriteDebugLog($"[ProcessCheckLoop] Found PowerShell process | PID: {processId} | CmdLine: {(string.IsNullOrEmpty(cmdLine) ? "EMPTY" : cmdLine.Substring(0, Math.Min(100, cmdLine.Length)))}", "ProcessCheckLoop");
                        }


                        // 核心系统进程只做子进程检查
                        if (IsSystemCoreProcess(processName))
                        {
                            // Processes judged to be core system ones get only the child-process
                            // check. They skip every later check, including the signature and
                            // self-path checks.
                            CheckForSuspiciousChildProcess(processId);
                            continue;
                        }

                        // 检测 PowerShell 创建计划任务
                        if (processName == "powershell" || processName == "pwsh")
                        {
                            var psCmdLine = cmdLine;
                            if (string.IsNullOrEmpty(psCmdLine))
                            {
                                // The WMI value can be empty, so the command line is read a second
                                // time before the task test. If both reads are empty, PowerShell
                                // goes on to the checks below.
                                psCmdLine = GetProcessCommandLine(processId);
                            }

                            if (!string.IsNullOrEmpty(psCmdLine))
                            {
                                // 【优先级最高】检测显式创建计划任务的命令
                                // Letter case is ignored, and listing or querying tasks
                                // (Get-ScheduledTask, Get-ScheduledTaskInfo) is not creation.
                                var taskCmdLine = psCmdLine.ToLower().Replace("get-scheduledtask", "");
                                // Worked case: "Get-ScheduledTask | Format-List" becomes " |
                                // format-list" and does not count as creation.
                                // "Register-ScheduledTask -TaskName x" keeps "scheduledtask" and
                                // counts. The plain "scheduledtask" test also counts any other
                                // remaining mention, such as Set-ScheduledTask.
                                var isExplicitTaskCreation =
                                    taskCmdLine.Contains("register-scheduledtask") ||
                                    taskCmdLine.Contains("new-scheduledtask") ||
                                    taskCmdLine.Contains("-scheduledtask") ||
                                    taskCmdLine.Contains("win32_scheduledjob") ||
                                    taskCmdLine.Contains("scheduledtask");

                                if (isExplicitTaskCreation)
                                {
                                    // These exemptions match case-sensitively on the original
                                    // command line. A path written as \Microsoft\Office\ passes,
                                    // but the same path typed in lower case does not.
                                    var isWindowsUpdate =
                                        psCmdLine.Contains(@"Microsoft\Windows\UpdateOrchestrator") ||
                                        psCmdLine.Contains(@"Microsoft\Windows\WindowsUpdate") ||
                                        psCmdLine.Contains(@"Microsoft\Office") ||
                                        psCmdLine.Contains("GoogleUpdate");

                                    if (!isWindowsUpdate)
                                    {
                                        // 阻止恶意 PowerShell 计划任务创建
                                        Process? psHandle = null;
                                        try
                                        {
                                            // The kill is tried only while the process still runs.
                                            // The log line, both block counters and the status
                                            // refresh happen even if the process had already
                                            // exited or the kill threw.
                                            psHandle = Process.GetProcessById(processId);
                                            if (psHandle != null && !psHandle.HasExited)
                                            {
                                                SafeKillProcess(psHandle, true);
                                            }
                                        }
                                        catch (Exception) { }

                                        AddProtectLog($"Blocked PowerShell scheduled task creation (polling) | Process: powershell.exe (PID:{processId}) | Command: {psCmdLine}", LogLevel.Critical);
                                        _todayBlockCount++;
                                        _totalBlockCount++;
                                        UpdateGlobalStatus();

                                        if (Config.ShowAlert)
                                        {
                                            ShowAlertPopup("Malicious scheduled task creation blocked: PowerShell", false);
                                        }
                                        // Once handled, this PowerShell process skips all
                                        // remaining checks for this pass.
                                        continue;
                                    }
                                }
                            }
                        }

                        // 【优先级高】检测系统关键工具 bcdedit.exe 和 wevtutil.exe
                        // 这些进程必须优先检测，不能被 IsMicrosoftSignedProcess 放行
                        if (processName == "bcdedit" || processName == "wevtutil")
                        {
                            // 【强制第一步】验证是否是系统路径进程（不使用 Microsoft 签名检测）
                            var isSystemPath = false;
                            try
                            {
                                // A tool counts as a system copy when its lowered path starts with
                                // the lowered system directory, for example
                                // c:\windows\system32\bcdedit.exe. If the path cannot be read,
                                // isSystemPath stays false and the tool is killed.
                                var toolProcess = Process.GetProcessById(processId);
                                if (toolProcess != null && !toolProcess.HasExited)
                                {
                                    var exePath = toolProcess.MainModule?.FileName?.ToLower() ?? "";
                                    if (!string.IsNullOrEmpty(exePath) && Environment.SystemDirectory.Length > 0 && exePath.StartsWith(Environment.SystemDirectory.ToLower()))
                                    {
                                        isSystemPath = true;
                                    }
                                }
                            }
                            catch { }

                            if (isSystemPath)
                            {
                                WriteDebugLog($"[ProcessCheck] System {processName}.exe, allowed (PID: {processId})", "ProcessCheckLoop");
                                continue;
                            }

                            // 非系统路径，直接终止
                            Process? killHandle = null;
                            try
                            {
                                // A copy outside the system directory is ended without any look at
                                // its command line.
                                killHandle = Process.GetProcessById(processId);
                                if (killHandle != null && !killHandle.HasExited)
                                {
                                    SafeKillProcess(killHandle, true);
                                }
                            }
                            catch { }

                            AddProtectLog($"Blocked malicious system tool (polling) | Process: {processName}.exe (PID:{processId})", LogLevel.Critical);
                            _todayBlockCount++;
                            _totalBlockCount++;
                            UpdateGlobalStatus();

                            if (Config.ShowAlert)
                            {
                                ShowAlertPopup($"Malicious system tool blocked: {processName}", false);
                            }
                            continue;
                        }

                        // 排除其他系统关键工具和系统级可执行文件的 Microsoft 自保护
                        // 如果是 schtasks.exe、powershell.exe、bcdedit.exe、wevtutil.exe，跳过 Microsoft 签名检测
                        if (processName != "schtasks" && processName != "powershell" && processName != "pwsh" &&
                            processName != "bcdedit" && processName != "wevtutil" &&
                            IsMicrosoftSignedProcess(processId))
                        {
                            // Microsoft-signed processes, other than the named tools, get only the
                            // command-line abuse check. Their turn then ends, skipping the vendor,
                            // wmic and detector chain in the else branch.
                            CheckCommandLineForAbuse(cmdLine, processName);
                        }
                        else
                        {
                            // 检测PowerShell/CMD恶意参数
                            if ((processName == "powershell" || processName == "pwsh") && ProtectItems != null &&
                                ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block PowerShell/CMD malicious parameter execution") &&
                                ProtectItems["Malicious Process Behavior Blocking"]["Block PowerShell/CMD malicious parameter execution"])
                            {
                                try
                                {
                                    // With the malicious-parameter switch on, PowerShell gets this
                                    // check and the older abuse check and then ends its turn, so
                                    // it never reaches the chain below. With the switch off, it
                                    // continues down like any other unsigned process.
                                    if (DetectPowerShellMaliciousParameter(cmdLine, processId))
                                    {
                                        continue; // 已终止进程，跳过后续检测
                                    }
                                }
                                catch (Exception) { }

                                // 兼容旧的CheckCommandLineForAbuse方法
                                CheckCommandLineForAbuse(cmdLine, processName);
                                continue;
                            }

                            // 可信厂商进程仅检查异常文件访问
                            if (IsTrustedVendorProcess(processId))
                            {
                                // Trusted-vendor processes get only the abnormal file access check
                                // and none of the command-line detectors.
                                CheckForAbnormalFileAccess(processId);
                            }
                            else
                            {
                                // ========================================
                                // WMIC Win32_CreateProcess 远程横向移动检测
                                // ========================================
                                if (processName == "wmic")
                                {
                                    WriteDebugLog($"[WMIC] 发现 wmic 进程, PID={processId}", "ProcessCheckLoop");

                                    // 【强制第一步】验证是否是系统 WMIC.exe
                                    try
                                    {
                                        // This is the same system-path test as the scan at the top
                                        // of the pass, applied here to wmic found through WMI. A
                                        // path that cannot be read falls through to the
                                        // command-line check.
                                        var wmicProcess = Process.GetProcessById(processId);
                                        if (wmicProcess != null && !wmicProcess.HasExited)
                                        {
                                            var processPath = wmicProcess.MainModule?.FileName?.ToLower() ?? "";
                                            if (processPath.Contains(@"\system32\wmic.exe") || processPath.Contains(@"\syswow64\wmic.exe"))
                                            {
                                                WriteDebugLog($"[WMIC] 系统 WMIC，放行 (PID: {processId})", "ProcessCheckLoop");
                                                continue; // 是系统 WMIC，直接跳过
                                            }
                                        }
                                    }
                                    catch (Exception wmicEx)
                                    {
                                        WriteDebugLog($"[WMIC] 获取进程路径失败: {wmicEx.Message}", "ProcessCheckLoop");
                                    }

                                    if (string.IsNullOrEmpty(cmdLine))
                                    {
                                        cmdLine = GetProcessCommandLine(processId);
                                    }

                                    if (!string.IsNullOrEmpty(cmdLine))
                                    {
                                        // 检测 Win32_CreateProcess 远程命令执行
                                        DetectWMICLateralMovement(cmdLine);
                                    }
                                    else
                                    {
                                        WriteDebugLog($"[WMIC] 无法获取命令行，放行 (PID: {processId})", "ProcessCheckLoop");
                                    }
                                }
                                else
                                {
                                    // 检测恶意计划任务
                                    if ((ProtectItems != null) &&
                                        ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                        ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block malicious creation/modification of scheduled tasks") &&
                                        ProtectItems["Malicious Process Behavior Blocking"]["Block malicious creation/modification of scheduled tasks"])
                                    {
                                        try
                                        {
                                            // A true result means the process was handled, so its
                                            // turn ends here. An exception from the detector is
                                            // swallowed and the DLL and general checks still run.
                                            if (DetectMaliciousScheduledTasks(cmdLine, processName))
                                            {
                                                continue; // 已终止进程，跳过后续检测
                                            }
                                        }
                                        catch (Exception) { }
                                    }

                                    // 检测进程名为 DLL 注入进程（rundll32、regsvr32 等）
                                    if ((processName == "rundll32" || processName == "regsvr32" || processName == "regasm" ||
                                         processName == "regsvcs" || processName == "mshta" || processName == "cscript" || processName == "wscript") &&
                                        dllInjectionEnabled)
                                    {
                                        WriteDebugLog($"[DLL] Injection process detected by name: {processName} (PID={processId})", "ProcessCheckLoop");

                                        // 如果 cmdLine 为空，强制重新获取（WMI 可能有延迟）
                                        if (string.IsNullOrEmpty(cmdLine))
                                        {
                                            // 尝试多次获取命令行
                                            for (int retry = 0; retry < 3; retry++)
                                            {
                                                // There are at most three reads, and each empty read
                                                // is followed by a 10 ms pause. An unreadable
                                                // command line therefore holds up the pass by about
                                                // 30 ms.
                                                cmdLine = GetProcessCommandLine(processId);
                                                if (!string.IsNullOrEmpty(cmdLine))
                                                    break;
                                                Thread.Sleep(10);
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(cmdLine))
                                        {
                                            // 调用检测
                                            WriteDebugLog($"[DLL] Calling DetectDLLInjection for {processName} (PID={processId})", "ProcessCheckLoop");
                                            var detected = DetectDLLInjection(cmdLine, processId);
                                            WriteDebugLog($"[DLL] DetectDLLInjection returned: {detected}", "ProcessCheckLoop");
                                            if (detected)
                                            {
                                                continue; // 已终止进程，跳过后续检测
                                            }
                                        }
                                        else
                                        {
                                            // With no command line, DLL detection is skipped and
                                            // the process still goes on to the general checks
                                            // below.
                                            WriteDebugLog($"[DLL] Failed to get cmdLine for {processName} (PID={processId})", "ProcessCheckLoop");
                                        }
                                    }

                                    // 检测其他进程危险行为
                                    Process? proc = null;
                                    try
                                    {
                                        // A process that exited after enumeration throws
                                        // ArgumentException, and any other failure to open it is
                                        // skipped the same way.
                                        proc = Process.GetProcessById(processId);
                                    }
                                    catch (ArgumentException)
                                    {
                                        continue; // 进程已退出
                                    }
                                    catch (Exception)
                                    {
                                        continue; // 跳过无效进程
                                    }

                                    if (proc != null && !proc.HasExited)
                                    {
                                        // 【自保护】跳过自身进程，避免杀死自己
                                        try
                                        {
                                            // When the path cannot be read, every remaining check
                                            // is skipped for this process, not only the self
                                            // check.
                                            var procPath = proc.MainModule?.FileName ?? "";
                                            if (string.Equals(procPath, _selfProcessPath, StringComparison.OrdinalIgnoreCase))
                                            {
                                                continue; // 是自身进程，跳过检测
                                            }
                                        }
                                        catch
                                        {
                                            continue; // 无法获取路径，跳过
                                        }

                                        // 首先检测PowerShell/CMD恶意参数（最高优先级）
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                            ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block PowerShell/CMD malicious parameter execution") &&
                                            ProtectItems["Malicious Process Behavior Blocking"]["Block PowerShell/CMD malicious parameter execution"])
                                        {
                                            // The detectors run in a fixed order, each behind its
                                            // own switch. A true result ends the process's turn.
                                            // An exception from one is swallowed and the next
                                            // detector still runs.
                                            try
                                            {
                                                if (DetectPowerShellMaliciousParameter(cmdLine, processId))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测恶意系统备份删除命令
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                            ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block malicious system backup deletion commands") &&
                                            ProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"])
                                        {
                                            try
                                            {
                                                if (DetectMaliciousBackupDeletion(cmdLine))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测远程注入和进程寄生
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                            ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block remote injection and process parasitism (may cause false positives, enable cautiously)") &&
                                            ProtectItems["Malicious Process Behavior Blocking"]["Block remote injection and process parasitism (may cause false positives, enable cautiously)"])
                                        {
                                            try
                                            {
                                                if (DetectRemoteInjection(cmdLine, processId))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测恶意计划任务
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                                            ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block malicious creation/modification of scheduled tasks") &&
                                            ProtectItems["Malicious Process Behavior Blocking"]["Block malicious creation/modification of scheduled tasks"])
                                        {
                                            try
                                            {
                                                if (DetectMaliciousScheduledTasks(cmdLine, processName))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测磁盘格式化/卸载
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("System Runtime Control") &&
                                            ProtectItems["System Runtime Control"].ContainsKey("Block abnormal disk unmounting and formatting") &&
                                            ProtectItems["System Runtime Control"]["Block abnormal disk unmounting and formatting"])
                                        {
                                            try
                                            {
                                                if (DetectDiskFormattingUnmounting(cmdLine))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测服务禁用
                                        if (ProtectItems != null &&
                                            ProtectItems.ContainsKey("System Runtime Control") &&
                                            ProtectItems["System Runtime Control"].ContainsKey("Real-time block malicious system service disabling") &&
                                            ProtectItems["System Runtime Control"]["Real-time block malicious system service disabling"])
                                        {
                                            try
                                            {
                                                if (DetectServiceDisabling(cmdLine))
                                                {
                                                    continue; // 已终止进程，跳过后续检测
                                                }
                                            }
                                            catch (Exception) { }
                                        }

                                        // 检测高频磁盘写入
                                        if (shouldCheckDiskWrites && ProtectItems != null &&
                                            ProtectItems.ContainsKey("File Encryption Behavior Protection") &&
                                            ProtectItems["File Encryption Behavior Protection"].ContainsKey("Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)") &&
                                            ProtectItems["File Encryption Behavior Protection"]["Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)"])
                                        {
                                            // Runs only on the passes picked by the disk counter.
                                            // It returns nothing, so unlike the detectors above it
                                            // never ends the process's turn.
                                            try
                                            {
                                                DetectHighFrequencyDiskWrites(proc);
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 磁盘计数器重置
                    if (_diskCheckCounter >= 10)
                        _diskCheckCounter = 0;
                }
                catch (UnauthorizedAccessException)
                {
                    // An access error waits one second before the next pass; any
                    // other error waits about half a second in steps that respond to a stop
                    // request.
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                    if (_isRunning)
                    {
                        for (var j = 0; j < 5 && _isRunning; j++)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }

                // 定期检查注册表完整性
                _registryCheckCounter++;
                // This runs after the try/catch, so passes that ended in an error still count
                // toward the registry check. Such passes also still take the ~500 ms pause below,
                // so an access-error pass lasts about 1.5 s.
                if (_registryCheckCounter % REGISTRY_CHECK_INTERVAL == 0)
                {
                    CheckRegistryIntegrity();
                }
                // The reset at 20 keeps the spacing even only when REGISTRY_CHECK_INTERVAL divides
                // 20. For any other value, the gap between checks changes at each reset.
                if (_registryCheckCounter >= 20)
                    _registryCheckCounter = 0;

                // 轮询间隔约500ms
                if (_isRunning)
                {
                    // The pause is split into 100 ms steps so a stop request is noticed within
                    // about 100 ms.
                    for (var j = 0; j < 5 && _isRunning; j++)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// 快速轮询检查vssadmin进程 - 防止事件监控可能遗漏的进程
        /// 每500ms检查一次
        /// </summary>
        private void CheckVssadminProcesses()
        {
            // ProtectItems is indexed directly here. A null dictionary or a missing key throws,
            // the outer catch swallows it, and no vssadmin check runs on that call.
            try
            {
                // 检查是否启用了恶意备份删除防护
                if (!ProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"])
                {
                    return;
                }

                // 只检查运行中的vssadmin进程
                var vssadminProcesses = Process.GetProcessesByName("vssadmin");
                if (vssadminProcesses.Length == 0)
                {
                    return;
                }

                WriteDebugLog($"CheckVssadminProcesses: Found {vssadminProcesses.Length} vssadmin process(es)", "CheckVssadminProcesses");

                foreach (var proc in vssadminProcesses)
                {
                    try
                    {
                        // Each process is handled in its own try, so one process that cannot be
                        // read or killed does not stop the rest.
                        if (proc.HasExited)
                        {
                            continue;
                        }

                        // Worked case: "vssadmin list shadows" has no delete text and is logged as
                        // allowed. "vssadmin delete shadows /all /quiet" contains "delete shadows"
                        // and is killed. An empty command line always allows the process.
                        var cmdLine = GetProcessCommandLine(proc.Id);
                        // Matching ignores case and is substring-based, so "/delete" also
                        // matches other vssadmin delete commands.
                        if (!string.IsNullOrEmpty(cmdLine) &&
                            (cmdLine.ToLower().Contains("delete shadows") || cmdLine.ToLower().Contains("delete shadowstorage") || cmdLine.ToLower().Contains("/delete")))
                        {
                            // 强行终止进程
                            SafeKillProcess(proc, true);

                            AddProtectLog($"Blocked vssadmin (polling) | PID: {proc.Id} | Command: {cmdLine}", LogLevel.Critical);
                            _todayBlockCount++;
                            _totalBlockCount++;
                            UpdateGlobalStatus();

                            if (Config.ShowAlert)
                            {
                                ShowAlertPopup("Malicious vssadmin blocked (polling)", false);
                            }
                        }
                        else
                        {
                            WriteDebugLog($"CheckVssadminProcesses: vssadmin (non-malicious), allowed (PID: {proc.Id})", "CheckVssadminProcesses");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 快速轮询线程 - 每200ms检查一次vssadmin进程
        /// </summary>
        private void QuickVssadminCheckLoop()
        {
            // Runs until _isRunning turns false, applying the same vssadmin rule as
            // CheckVssadminProcesses every 200 ms. Unlike that method, it checks each config key
            // first, so a missing switch skips the check instead of throwing.
            WriteDebugLog("QuickVssadminCheckLoop started", "QuickVssadminCheckLoop");

            while (_isRunning)
            {
                try
                {
                    // 检查是否启用了恶意备份删除防护
                    if (ProtectItems != null &&
                        ProtectItems.ContainsKey("Malicious Process Behavior Blocking") &&
                        ProtectItems["Malicious Process Behavior Blocking"].ContainsKey("Block malicious system backup deletion commands") &&
                        ProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"])
                    {
                        // 只检查运行中的vssadmin进程
                        var vssadminProcesses = Process.GetProcessesByName("vssadmin");
                        if (vssadminProcesses.Length > 0)
                        {
                            WriteDebugLog($"QuickCheck: Found {vssadminProcesses.Length} vssadmin process(es)", "QuickVssadminCheckLoop");

                            foreach (var proc in vssadminProcesses)
                            {
                                try
                                {
                                    if (proc.HasExited)
                                    {
                                        continue;
                                    }

                                    var cmdLine = GetProcessCommandLine(proc.Id);
                                    // The match and kill work as in CheckVssadminProcesses. A kill
                                    // here adds to the same block totals the main loop uses.
                                    if (!string.IsNullOrEmpty(cmdLine) &&
                                        (cmdLine.ToLower().Contains("delete shadows") || cmdLine.ToLower().Contains("delete shadowstorage") || cmdLine.ToLower().Contains("/delete")))
                                    {
                                        // 强行终止进程
                                        SafeKillProcess(proc, true);

                                        AddProtectLog($"Blocked vssadmin (quick check) | PID: {proc.Id} | Command: {cmdLine}", LogLevel.Critical);
                                        _todayBlockCount++;
                                        _totalBlockCount++;
                                        UpdateGlobalStatus();

                                        if (Config.ShowAlert)
                                        {
                                            ShowAlertPopup("Malicious vssadmin blocked (quick check)", false);
                                        }
                                    }
                                    else
                                    {
                                        WriteDebugLog($"QuickCheck: vssadmin (non-malicious), allowed (PID: {proc.Id})", "QuickVssadminCheckLoop");
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // 睡眠200ms
                Thread.Sleep(200);
            }

            // Reached within about 200 ms of a stop request, because the sleep is one undivided
            // 200 ms wait.
            WriteDebugLog("QuickVssadminCheckLoop stopped", "QuickVssadminCheckLoop");
        }

        /// <summary>
        /// Returns the clock as it would read if nobody had changed it since ProcessCheckLoop
        /// started. It adds the tick counter's elapsed milliseconds to _programStartTime, and clock
        /// changes never move the tick counter.
        /// </summary>
        private DateTime CalculateCorrectTime()
        {
            // The difference is taken in int and read as unsigned, so it stays right when the tick
            // count wraps past int.MaxValue (about 24.9 days of uptime).
            var elapsedMs = (long)(uint)(Environment.TickCount - _programStartTickCount);
            // Worked case: a start tick of int.MaxValue - 1000 and a current tick of int.MinValue
            // + 999 subtract, once wrapped, to 2000, giving 2000 ms after the start time. Read as
            // uint, the span reaches about 49.7 days before it wraps back to zero.
            return _programStartTime.AddMilliseconds(elapsedMs);
        }

        #endregion
    }
}
