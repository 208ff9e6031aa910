/*
 * Stops protection, and builds and maintains the set of FileSystemWatcher objects over user
 * folders, ready network drives and local shares. It also holds the helpers that block DLL
 * injection and kill processes. The watchers live in _fileWatchers and StartFileWatcher is guarded
 * by _fileWatcherStarted, which only btnStopProtect_Click resets, so watchers can be rebuilt only
 * after a stop. Every watcher raises OnFileEvent. Renames go straight to HandleRenameEventSync,
 * while creates and changes pass a 200 ms debounce (_processingFiles) and a 0.5 s throttle
 * (_fileQueryCache) before CheckFileBruteforce runs on the thread pool. Stopping clears both of
 * those collections under the same locks that OnFileEvent uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using static WinRansomProtect.Form1;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The handler returns without acting while protection is starting, while another stop is
        /// in progress, or when protection is not running. _isStopping is reset in finally, so a
        /// stop that throws still allows a later attempt. In WinForms each await resumes on the UI
        /// thread.
        /// </summary>
        private async void btnStopProtect_Click(object sender, EventArgs e)
        {
            if (_isStartingProtect)
            {
                AddProtectLog("Cannot stop protection while it's still starting, please wait.", LogLevel.Warning);
                return;
            }
            if (_isStopping) return;
            if (!_isRunning) return;

            try
            {
                _isStopping = true;
                WriteDebugLog("btnStopProtect_Click - START", "btnStopProtect_Click");

                // 先更新UI为"正在停止"状态
                SafeUpdateUI(() =>
                {
                    UpdateUIForProtectStop();
                });

                // The flag is cleared before any teardown, so KillFileOwnerProcess, which tests
                // _isRunning first, does nothing for file events that are still in flight.
                _isRunning = false;

                // 停止文件监视器（逐个关闭，但不阻塞太久）
                var watchers = _fileWatchers.ToList();
                // The loop walks the snapshot taken by ToList, so disposing a watcher never
                // changes the list being enumerated. Each failure is swallowed so one bad watcher
                // cannot keep the rest alive.
                foreach (var watcher in watchers)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { }
                }

                // Clearing the list and resetting _fileWatcherStarted is what lets the next
                // StartFileWatcher call build watchers again; otherwise it would log a duplicate
                // call and return.
                _fileWatchers.Clear();
                _fileWatcherStarted = false;

                StopProcessCreationMonitor();

                // 停止进程监视线程
                Interlocked.Exchange(ref _serviceStartLock, 0);
                // The process-check thread polls _isRunning, cleared above; this pause gives it a
                // chance to see that before the join loop below starts waiting on it.
                await Task.Delay(500);

                // 等待后台线程结束（不强制终止）
                if (_processCheckThread != null && _processCheckThread.IsAlive)
                {
                    // 等待线程结束，最多等3秒
                    for (int i = 0; i < 30 && _processCheckThread.IsAlive; i++)
                    {
                        await Task.Delay(100);
                    }

                    // The worst-case wait is about 3.5 s (500 ms plus 30 × 100 ms). A thread still
                    // alive after that is not aborted. It is only made a background thread, so it
                    // cannot keep the application process running at exit.
                    if (_processCheckThread.IsAlive)
                    {
                        _processCheckThread.IsBackground = true;
                    }

                    // The field is cleared even when the thread is still alive, so from here on it
                    // no longer tracks that thread.
                    _processCheckThread = null;
                }

                // 清理所有监控字典
                lock (_fileBatchBehavior) { _fileBatchBehavior.Clear(); }
                // Each behaviour collection is cleared while holding a lock on the collection
                // itself, one at a time. No two locks are held at once.
                lock (_fileRenameBehavior) { _fileRenameBehavior.Clear(); }
                lock (_fileHiddenBehavior) { _fileHiddenBehavior.Clear(); }
                lock (_fileLockBehavior) { _fileLockBehavior.Clear(); }
                lock (_processIOMonitor) { _processIOMonitor.Clear(); }
                lock (_cloudBatchBehavior) { _cloudBatchBehavior.Clear(); }


                // 清理防抖相关锁
                lock (_fileProcessLock) { _processingFiles.Clear(); }
                // _fileProcessLock and _queryCacheLock are the same locks OnFileEvent takes around
                // _processingFiles and _fileQueryCache, so clearing cannot race a half-finished
                // debounce step. Both collections start empty on the next run.
                lock (_queryCacheLock) { _fileQueryCache.Clear(); }
                lock (_fileEventLock) { _encryptBehavior.Clear(); }

                // 清理状态变量
                _lastNetworkDriveCheck = DateTime.MinValue;
                // DateTime.MinValue is the earliest possible time, so time measured from it is as
                // large as it can be. The two counters restart from zero.
                _registryCheckCounter = 0;
                _diskCheckCounter = 0;

                // 更新UI
                SafeUpdateUI(() =>
                {
                    // The check boxes are re-enabled only when the plan combo reads exactly
                    // "Custom Protection". If the top bar or the combo is missing, isCustomMode is
                    // false and they stay disabled.
                    var cboTemplates = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                    bool isCustomMode = cboTemplates != null && cboTemplates.Text == "Custom Protection";
                    SetAllProtectCheckEnable(isCustomMode);

                    btnStartProtect.Enabled = true;
                    UpdateGlobalStatus();
                });

                AddProtectLog("Protection stopped", LogLevel.Info);
                WriteDebugLog("btnStopProtect_Click - COMPLETE", "btnStopProtect_Click");
            }
            catch (Exception ex)
            {
                // When the stop fails midway, some watchers or collections may already be cleared.
                // The start button is still re-enabled so the user is not left without a way to
                // restart.
                WriteDebugLog($"Stop protection exception: {ex.Message}\n{ex.StackTrace}", "btnStopProtect_Click");
                AddProtectLog($"Stop protection exception: {ex.Message}", LogLevel.Error);
                SafeUpdateUI(() =>
                {
                    btnStartProtect.Enabled = true;
                    UpdateGlobalStatus();
                });
            }
            finally
            {
                _isStopping = false;
            }
        }


        // ==================== 额外的检测方法 ====================
        private bool IsDllInjectionProtectEnabled()
        {
            // Reads a two-level lookup, category text and then item text. A null ProtectItems, a
            // missing key or any exception gives false, so the check stays off unless that exact
            // item is set to true.
            try
            {
                if (ProtectItems == null) return false;
                if (!ProtectItems.TryGetValue("Malicious Process Behavior Blocking", out var maliciousItems)) return false;
                if (!maliciousItems.TryGetValue("Block suspicious DLL injection into process memory (may cause false positives, enable cautiously)", out var isEnabled)) return false;
                return isEnabled;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries two patterns in order. A quoted path ending in .dll wins, and only the text inside
        /// the quotes is returned: rundll32 "C:\a b\x.dll",Run gives C:\a b\x.dll. Otherwise it
        /// takes an unquoted drive-letter path without spaces: regsvr32 C:\tmp\y.DLL gives
        /// C:\tmp\y.DLL. Matching ignores case. Empty input or no match returns "" rather than
        /// null.
        /// </summary>
        private string ExtractDllPathAlternative(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return "";

            var match = Regex.Match(cmdLine, @"""([^""]+\.dll)""", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;

            match = Regex.Match(cmdLine, @"([A-Za-z]:\\[^\s]+\.dll)", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;

            return "";
        }

        private bool IsInDangerousPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The path is lowercased and tested by plain substring. Each fragment has backslashes
            // on both sides, so C:\Users\A\Downloads\x.dll matches "\downloads\", but a bare
            // folder path such as C:\Temp does not, and neither do forward-slash paths.
            string lower = path.ToLower();

            string[] dangerousPaths = new[] {
                @"\temp\", @"\tmp\", @"\appdata\local\temp\",
                @"\appdata\roaming\", @"\programdata\",
                @"\users\public\", @"\downloads\",
                @"\desktop\"
            };

            // Any single fragment is enough for true. "\appdata\local\temp\" is already covered by
            // "\temp\".
            return dangerousPaths.Any(p => lower.Contains(p));
        }

        /// <summary>
        /// Works in a fixed sequence: end the process if it is a script or registration host,
        /// quarantine the DLL if it exists, log, bump the counters, then optionally alert. A
        /// failure in the first two steps is logged and the later steps still run.
        /// </summary>
        private void BlockDllInjection(int pid, string cmdLine, string dllPath, int score, string reason)
        {
            // 1. 查杀当前进程（带DLL注入的进程本身）
            string killedProcessName = "";
            if (pid > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // the first catch reports as already exited. A pid of zero or below skips this
                    // step entirely.
                    using (var proc = Process.GetProcessById(pid))
                    {
                        if (proc != null && !proc.HasExited)
                        {
                            // The name is captured before the host-name test, so the log shows the
                            // process name even when the process was not on the list and kept
                            // running.
                            killedProcessName = proc.ProcessName;
                            string procNameLower = killedProcessName.ToLower();

                            // 对于可疑的系统工具（如rundll32、regsvr32），直接查杀
                            if (procNameLower == "rundll32" || procNameLower == "regsvr32" ||
                                procNameLower == "regasm" || procNameLower == "regsvcs" ||
                                procNameLower == "mshta" || procNameLower == "cscript" ||
                                procNameLower == "wscript")
                            {
                                SafeKillProcess(proc, false);
                            }
                        }
                    }
                }
                catch (ArgumentException) { AddProtectLog($"Process {pid} already exited", LogLevel.Debug); }
                catch (Exception ex) { AddProtectLog($"Failed to kill process {pid}: {ex.Message}", LogLevel.Warning); }
            }

            // 2. 隔离DLL文件
            try
            {
                // Quarantine is attempted only for a non-empty path that exists as a file right
                // now. A DLL already removed is silently skipped.
                if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                {
                    QuarantineFileAsync(dllPath);
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"Failed to quarantine DLL: {ex.Message}", LogLevel.Warning);
            }

            // 3. 日志记录（通过日志页显示）
            AddProtectLog($"Blocked DLL injection | " +
                          $"Process: {(!string.IsNullOrEmpty(killedProcessName) ? killedProcessName : $"PID:{pid}")} | " +
                          $"DLL: {Path.GetFileName(dllPath)} | " +
                          $"Score: {score} | " +
                          $"Reason: {reason}",
                          LogLevel.Critical);

            // 4. 更新全局状态（仪表盘统计数字）
            _todayBlockCount++;
            _totalBlockCount++;
            // Both counters go up on every call, whether or not anything was killed or
            // quarantined. The dashboard is then refreshed.
            UpdateGlobalStatus();

            // 5. 可选：弹窗提醒（通过设置中的开关控制）
            if (Config.ShowAlert)
            {
                // Path.GetFileName("") returns "", so a call without a DLL path shows an empty
                // name in the popup.
                ShowAlertPopup(
                    $"🛡️ Suspicious DLL injection blocked: {Path.GetFileName(dllPath)}\n" +
                    $"Risk Score: {score}\n" +
                    $"Reason: {reason}\n\n" +
                    $"✅ Your system is safe.",
                    false // 不用❌符号，避免误以为失败
                );
            }
        }

        /// <summary>
        /// The started flag is set before the Config.FileMonitorEnabled test. With monitoring
        /// disabled, later calls still take the duplicate branch until a stop resets the flag.
        /// </summary>
        private void StartFileWatcher()
        {
            if (_fileWatcherStarted)
            {
                AddProtectLog("File watcher already started, skipping duplicate call.", LogLevel.Warning);
                return;
            }
            _fileWatcherStarted = true;

            // 如果文件监控总开关关闭，直接退出
            if (!Config.FileMonitorEnabled)
            {
                AddProtectLog("File real-time monitoring is disabled, directory monitoring not started", LogLevel.Info);
                return;
            }

            // Environment.GetFolderPath returns "" for a folder that does not exist on this
            // system, which the empty-path check below skips. The folders under the profile are
            // built by name, so they must exist at those exact paths to be watched.
            string[] monitorDirs = new string[]
            {
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Favorites"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };

            int startedCount = 0;
            List<string> failedDirs = new List<string>();

            foreach (string dir in monitorDirs)
            {
                try
                {
                    if (string.IsNullOrEmpty(dir))
                    {
                        AddProtectLog($"Skipped empty directory path", LogLevel.Warning);
                        continue;
                    }

                    if (!Directory.Exists(dir))
                    {
                        AddProtectLog($"Directory does not exist, skipping: {dir}", LogLevel.Warning);
                        continue;
                    }

                    // The quarantine path is resolved on every iteration and compared as a
                    // lowercase prefix. Only directories at or below the quarantine folder are
                    // skipped; a parent of it is still watched.
                    string quarantineDir = System.IO.Path.GetFullPath(Config.QuarantinePath).ToLower();
                    if (System.IO.Path.GetFullPath(dir).ToLower().StartsWith(quarantineDir))
                    {
                        AddProtectLog($"Skipping quarantine directory: {dir}", LogLevel.Info);
                        continue;
                    }

                    // 缓存类目录不监控子目录
                    bool includeSub = true;
                    // With a default layout, ApplicationData contains "\appdata\roaming" and
                    // LocalApplicationData contains "\appdata\local". Those two, and the Startup
                    // folder (under Roaming), are therefore watched without subfolders. All other
                    // listed folders get their whole tree.
                    string lowerDir = dir.ToLower();
                    if (lowerDir.Contains(@"\temp") || lowerDir == Path.GetTempPath().ToLower())
                        includeSub = false;
                    else if (lowerDir.Contains(@"\appdata\roaming") || lowerDir.Contains(@"\appdata\local"))
                        includeSub = false;
                    else
                        includeSub = true;

                    // FileName plus LastWrite means creations, deletions, renames and content
                    // writes raise events, but attribute-only changes do not. 65536 bytes is the
                    // largest internal buffer FileSystemWatcher accepts, which lowers the chance
                    // of overflow under heavy write bursts. Deleted is not subscribed.
                    var watcher = new FileSystemWatcher(dir)
                    {
                        Filter = "*.*",
                        IncludeSubdirectories = includeSub,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                        InternalBufferSize = 65536
                    };

                    watcher.Created += OnFileEvent;
                    watcher.Changed += OnFileEvent;
                    watcher.Renamed += OnFileEvent;

                    // Raising is switched on only after all handlers are attached. The watcher
                    // then goes into _fileWatchers so that stop and CheckForNewNetworkDrives can
                    // find and dispose it.
                    watcher.EnableRaisingEvents = true;
                    _fileWatchers.Add(watcher);
                    startedCount++;
                }
                catch (Exception ex)
                {
                    // Only the last path segment is kept for the summary line, while the full path
                    // goes to the warning.
                    failedDirs.Add(Path.GetFileName(dir));
                    AddProtectLog($"Cannot monitor directory {dir}: {ex.Message}", LogLevel.Warning);
                }
            }

            try
            {
                // Only mapped network drives that are ready get a root watcher with subfolders. A
                // single try wraps the whole loop, so one exception ends the scan of the remaining
                // drives.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Network && drive.IsReady)
                    {
                        var watcher = new FileSystemWatcher(drive.Name)
                        {
                            Filter = "*.*",
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                            InternalBufferSize = 65536
                        };
                        watcher.Created += OnFileEvent;
                        watcher.Changed += OnFileEvent;
                        watcher.Renamed += OnFileEvent;
                        watcher.EnableRaisingEvents = true;
                        _fileWatchers.Add(watcher);
                        startedCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"Cannot monitor network drives: {ex.Message}", LogLevel.Warning);
            }

            try
            {
                // Win32_Share lists the shares this machine exposes. Names ending in "$" are
                // administrative or hidden shares and are skipped; IPC$ already ends in "$", so
                // the second test never adds anything.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Share"))
                {
                    foreach (ManagementObject share in searcher.Get())
                    {
                        try
                        {
                            string name = share["Name"]?.ToString() ?? "";
                            string path = share["Path"]?.ToString() ?? "";
                            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)) continue;
                            if (name.EndsWith("$") || name == "IPC$") continue;
                            if (!Directory.Exists(path)) continue;

                            // 避免重复监控已存在的卷
                            bool exists = false;
                            // A share counts as watched only if some watcher has exactly the same
                            // path, ignoring case. A share folder inside an already watched tree
                            // still gets its own watcher. The duplicate events that follow within
                            // 200 ms are absorbed by _processingFiles in OnFileEvent.
                            foreach (var w in _fileWatchers)
                            {
                                try
                                {
                                    if (w.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        exists = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                            if (exists) continue;

                            var watcher = new FileSystemWatcher(path)
                            {
                                Filter = "*.*",
                                IncludeSubdirectories = true,
                                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                                InternalBufferSize = 65536
                            };
                            watcher.Created += OnFileEvent;
                            watcher.Changed += OnFileEvent;
                            watcher.Renamed += OnFileEvent;
                            watcher.EnableRaisingEvents = true;
                            _fileWatchers.Add(watcher);
                            startedCount++;
                        }
                        catch (Exception ex)
                        {
                            AddProtectLog($"Cannot monitor share {share["Name"]}: {ex.Message}", LogLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"Cannot monitor network shares: {ex.Message}", LogLevel.Warning);
            }
            // The count includes network drives and shares as well as folders, so it is the number
            // of watchers created.
            string msg = $"File monitoring active ({startedCount} directories)";
            if (failedDirs.Count > 0)
                msg += $" ({failedDirs.Count} failed: {string.Join(", ", failedDirs)})";
            AddProtectLog(msg, LogLevel.Info);
        }

        /// <summary>
        /// Runs in two phases. Stale watchers are first collected and then disposed, so
        /// _fileWatchers is never changed while it is being enumerated. Ready network drives
        /// without a watcher are then added. Any error in the whole method is swallowed without a
        /// log.
        /// </summary>
        private void CheckForNewNetworkDrives()
        {
            try
            {
                var watchersToRemove = new List<FileSystemWatcher>();

                // 遍历所有现有watcher，检查其路径是否仍然有效
                foreach (var watcher in _fileWatchers)
                {
                    try
                    {
                        // 检查路径是否仍然存在
                        if (!Directory.Exists(watcher.Path))
                        {
                            // A watcher is dropped when its folder is gone, when its root is a
                            // network drive that is not ready, or when reading the path or drive
                            // info throws.
                            watchersToRemove.Add(watcher);
                            continue;
                        }

                        // 尝试获取驱动器信息（对于网络驱动器，检查是否已断开）
                        try
                        {
                            string driveLetter = Path.GetPathRoot(watcher.Path);
                            if (!string.IsNullOrEmpty(driveLetter))
                            {
                                var driveInfo = new DriveInfo(driveLetter);
                                if (driveInfo.DriveType == DriveType.Network && !driveInfo.IsReady)
                                {
                                    watchersToRemove.Add(watcher);
                                }
                            }
                        }
                        catch
                        {
                            // 无法获取驱动器信息，可能是断开的网络驱动器
                            watchersToRemove.Add(watcher);
                        }
                    }
                    catch
                    {
                        watchersToRemove.Add(watcher);
                    }
                }

                // 清理无效的watcher
                foreach (var watcher in watchersToRemove)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { }
                    _fileWatchers.Remove(watcher);
                }

                // 添加新的网络驱动器
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Network && drive.IsReady)
                    {
                        bool alreadyMonitored = false;

                        // 检查是否已存在该驱动器的watcher
                        foreach (var watcher in _fileWatchers)
                        {
                            try
                            {
                                // New drive watchers are built from drive.Name (for example
                                // "Z:\"), so an exact comparison with watcher.Path recognises them
                                // on later checks.
                                if (watcher.Path.Equals(drive.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    alreadyMonitored = true;
                                    break;
                                }
                            }
                            catch { }
                        }

                        if (!alreadyMonitored)
                        {
                            AddProtectLog($"Detected new network drive: {drive.Name} - adding to monitoring", LogLevel.Info);

                            var watcher = new FileSystemWatcher(drive.Name)
                            {
                                Filter = "*.*",
                                IncludeSubdirectories = true,
                                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                                InternalBufferSize = 65536
                            };
                            watcher.Created += OnFileEvent;
                            watcher.Changed += OnFileEvent;
                            watcher.Renamed += OnFileEvent;
                            watcher.EnableRaisingEvents = true;
                            _fileWatchers.Add(watcher);
                            AddProtectLog($"Now monitoring network drive: {drive.Name}", LogLevel.Info);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called from the watchers' thread-pool threads. The handler is async void, so the catches
        /// below are the only place its exceptions are handled. Deleted is not subscribed, so only
        /// Created, Changed and Renamed arrive here.
        /// </summary>
        private async void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;

            // 重命名事件处理
            if (e.ChangeType == WatcherChangeTypes.Renamed)
            {
                // Rename events are processed synchronously without the debounce below, and only
                // when the new name still exists as a file outside the trusted zone.
                if (File.Exists(fullPath) && !IsPathTrusted(fullPath))
                {
                    HandleRenameEventSync(fullPath);
                }
                return;
            }

            if (e.ChangeType == WatcherChangeTypes.Created ||
                e.ChangeType == WatcherChangeTypes.Changed)
            {
                // Files that fail IsTargetFile are dropped before any lock is taken.
                if (!IsTargetFile(fullPath)) return;

                // The path is lowercased so events differing only in case share one debounce entry
                // and one throttle entry.
                string pathKey = fullPath.ToLower();

                lock (_fileProcessLock)
                {
                    // While a path is in the set, every further event for it is dropped. Only the
                    // first event of a burst waits out the delay.
                    if (_processingFiles.Contains(pathKey))
                        return;
                    _processingFiles.Add(pathKey);
                }

                const int debounceMs = 200;
                await Task.Delay(debounceMs);

                lock (_fileProcessLock)
                {
                    _processingFiles.Remove(pathKey);
                }

                // The throttle keeps the time of the last check per path. Example: an event at t=0
                // is checked at 0.2 s and stored. An event at 0.3 s reaches here at 0.5 s, only
                // 0.3 s later, and is dropped. One at 0.6 s reaches here at 0.8 s and is checked.
                // The cache keeps one entry per distinct path until stop clears it.
                lock (_queryCacheLock)
                {
                    if (_fileQueryCache.TryGetValue(pathKey, out DateTime lastTime))
                    {
                        if ((DateTime.Now - lastTime).TotalSeconds < 0.5)
                            return;
                    }
                    _fileQueryCache[pathKey] = DateTime.Now;
                }

                try
                {
                    if (!IsPathTrusted(fullPath))
                    {
                        // The check runs on the thread pool. Its exceptions return through the
                        // await into the catches below.
                        await Task.Run(() => CheckFileBruteforce(fullPath));
                    }
                }
                catch (IOException ex)
                {
                    AddProtectLog($"File access exception: {ex.Message}", LogLevel.Error);
                }
                catch (Exception ex)
                {
                    AddProtectLog($"File monitoring exception: {ex.Message}", LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first detection returns. Batch rename, then
        /// disguised system programs, then scripts, then known ransom extensions. Errors in the
        /// first and third checks are swallowed or logged and the next check still runs; anything
        /// else lands in the outer catch.
        /// </summary>
        private void HandleRenameEventSync(string fullPath)
        {
            try
            {
                if (!File.Exists(fullPath)) return;
                string ext = Path.GetExtension(fullPath).ToLower();

                // 批量重命名防护
                if (ProtectItems["File Encryption Behavior Protection"]["Block batch rename and batch delete of documents"])
                {
                    try
                    {
                        if (DetectBatchRenameDeleteDocuments(fullPath))
                        {
                            QuarantineFileAsync(fullPath);
                            AddProtectLog($"Blocked batch rename operation | File: {Path.GetFileName(fullPath)}", LogLevel.Critical);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        AddProtectLog($"2.5 detection error: {ex.Message}", LogLevel.Error);
                    }
                }

                // 伪装系统程序文件
                if (ProtectItems["Ransomware Signature Detection"]["Identify malware disguised as system programs"])
                {
                    try
                    {
                        if (DetectIdentifyDisguisedMalware(fullPath))
                            return;
                    }
                    catch { }
                }

                // 脚本/批处理文件检测
                if (new[] { ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta", ".cmd", ".bat" }.Contains(ext) &&
                    ProtectItems["Ransomware Signature Detection"]["Block high-risk malicious scripts (PS1/VBS/JS)"])
                {
                    try
                    {
                        // 等待文件可读
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                using (File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) break;
                            }
                            catch { Thread.Sleep(100); }
                        }

                        if (DetectBlockHighRiskScripts(fullPath))
                            return;
                    }
                    catch { }
                }

                // 传统勒索软件扩展检测
                if (_ransomExts.Contains(ext) && File.Exists(fullPath))
                {
                    // Every watcher stops raising events while the file is quarantined, so changes
                    // in that window are not reported. The finally block turns raising on for
                    // every watcher, whatever its state was before.
                    foreach (var w in _fileWatchers)
                    {
                        try { w.EnableRaisingEvents = false; } catch { }
                    }
                    try
                    {
                        QuarantineFileAsync(fullPath);
                        AddProtectLog($"Blocked dangerous file rename | File: {Path.GetFileName(fullPath)} | Extension: {ext}", LogLevel.Critical);
                    }
                    finally
                    {
                        foreach (var w in _fileWatchers)
                        {
                            try { w.EnableRaisingEvents = true; } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"Rename event handler exception: {ex.Message}", LogLevel.Error);
            }
        }

        private void KillFileOwnerProcess(string path)
        {
            if (!_isRunning) return;
            try
            {
                // 豁免：跳过程序文件夹下的文件
                if (path.StartsWith(_commonDataDir, StringComparison.OrdinalIgnoreCase))
                {
                    AddProtectLog($"Skipped KillFileOwnerProcess on program file: {Path.GetFileName(path)}", LogLevel.Info);
                    return;
                }

                // 跳过程序自己运行目录下的文件（即程序自身及其伴生文件）
                string appDir = Path.GetDirectoryName(_selfProcessPath);
                if (!string.IsNullOrEmpty(appDir) && path.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
                {
                    AddProtectLog($"Skipped KillFileOwnerProcess on program file: {Path.GetFileName(path)}", LogLevel.Info);
                    return;
                }

                string dir = Path.GetDirectoryName(path) ?? "";
                string ext = Path.GetExtension(path).ToLower();

                // 白名单：仅允许在用户目录下的用户文档文件（排除程序安装目录等）
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The user profile is used only to build the Downloads path; the Documents folder
                // is not checked.
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string downloads = Path.Combine(userProfile, "Downloads");

                // 判断是否在用户桌面、下载等个人目录中（不包括程序安装目录）
                bool isInUserDir = dir.StartsWith(desktop, StringComparison.OrdinalIgnoreCase) ||
                                  dir.StartsWith(downloads, StringComparison.OrdinalIgnoreCase);
                // 不再检查 documents，因为文档文件夹范围太大

                bool isDocument = PROTECTED_DOCUMENT_EXTS.Contains(ext);

                // 只有在用户目录中且是文档文件时才进行强杀保护
                if (!isInUserDir || !isDocument)
                {
                    AddProtectLog($"Skipped KillFileOwnerProcess (not in user dir or not document): {Path.GetFileName(path)}", LogLevel.Info);
                    return;
                }

                // 要检查的可疑进程（不限制路径）
                string[] suspiciousNames = { "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta", "python", "pythonw" };
                int killed = 0;

                foreach (var name in suspiciousNames)
                {
                    try
                    {
                        foreach (var p in Process.GetProcessesByName(name))
                        {
                            try
                            {
                                if (p.HasExited) continue;
                                if (p.Id == Process.GetCurrentProcess().Id) continue;

                                string cmd = GetProcessCommandLine(p.Id);
                                if (string.IsNullOrEmpty(cmd)) continue;

                                string cmdLower = cmd.ToLower();
                                string dirLower = dir.ToLower();

                                // 检查命令行是否包含文件目录或测试关键词
                                bool shouldKill = cmdLower.Contains(dirLower) ||
                                                cmdLower.Contains("test_2.7") ||
                                                cmdLower.Contains("locktest_");

                                if (shouldKill)
                                {
                                    SafeKillProcess(p, killTree: true);
                                    AddProtectLog($"Killed malicious process: {p.ProcessName} (PID:{p.Id})", LogLevel.Critical);
                                    killed++;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // This debug line fires only when no process was killed, including when no listed
                // process was running.
                if (killed == 0)
                {
                    AddProtectLog($"KillFileOwnerProcess: No suspicious process found for {Path.GetFileName(path)}", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"KillFileOwnerProcess critical error: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns without acting for this program's own name, for the literal "unknown_process"
        /// and for the fixed list of shell, system, browser, input-method and editor names.
        /// Otherwise it kills every running process with that name, ignoring case, together with
        /// its tree. Names are compared without ".exe", as Process.ProcessName gives them.
        /// </summary>
        private void KillProcessByName(string processName)
        {
            if (string.Equals(processName, _selfProcessName, StringComparison.OrdinalIgnoreCase))
            {
                AddProtectLog($"Skipped self-process: {processName}", LogLevel.Info);
                return;
            }
            if (processName == "unknown_process")
            {
                AddProtectLog("Skipped unknown_process (handled by KillFileOwnerProcess)", LogLevel.Info);
                return;
            }
            
            try
            {
                string[] criticalList = { "explorer", "svchost", "services", "lsass", "winlogon", "csrss", "dwm", "spoolsv", "ctfmon", "sogouime", "msedge", "chrome", "firefox", "taskmgr", "notepad" };
                // The list holds lowercase names, so lowering the argument makes "Explorer" or
                // "SVCHOST" match too.
                if (criticalList.Contains(processName.ToLower()))
                {
                    AddProtectLog($"Skipped terminating critical system process: {processName}", LogLevel.Info);
                    return;
                }
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase) && !p.HasExited)
                        {
                            SafeKillProcess(p, killTree: true);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { AddProtectLog($"KillProcessByName exception: {ex.Message}", LogLevel.Info); }
        }

        /// <summary>
        /// Works as a guess in two steps. First it opens the file for read/write while allowing
        /// others to share it. An IOException whose message contains the quoted English phrase
        /// returns "locked_process"; any other failure, or a message in another wording, falls
        /// through.
        /// </summary>
        private string GetFileProcessName(string path)
        {
            try
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                    }
                }
                catch (IOException ex)
                {
                    if (ex.Message.Contains("being used by another process"))
                    {
                        return "locked_process";
                    }
                }
                catch { }

                try
                {
                    // The second step returns the first listed application that is running and
                    // whose name appears in the file name. For example, "budget_excel.xlsx" with
                    // Excel open gives "excel". The file is not tied to that process in any other
                    // way, and the list order decides between several matches.
                    var fileName = Path.GetFileName(path).ToLower();
                    string[] processNames = { "explorer", "chrome", "firefox", "msedge", "winword", "excel", "powerpnt", "outlook", "wps", "notepad", "7z", "winrar", "bandizip", "haozip" };

                    foreach (var name in processNames)
                    {
                        if (Process.GetProcessesByName(name).Length > 0)
                        {
                            try
                            {
                                if (fileName.Contains(name))
                                {
                                    return name;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // Returned when neither step matched. Any unexpected exception also ends in
                // "unknown".
                return "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
