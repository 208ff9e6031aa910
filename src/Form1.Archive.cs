using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WinRansomProtect
{
    partial class Form1
    {
        /// <summary>
        /// This handler is async void, so an exception leaving it cannot be awaited by the caller
        /// and would end the process. The outer catch below keeps every failure inside.
        /// </summary>
        private async void ArchiveFileEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Only Created and Renamed events go on to the checks. Every other change type
                // leaves here.
                if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Renamed)
                {
                    new Random().Next(100);
                }
                else
                {
                    return;
                }

                if (!_isRunning) return;

                string fullPath = e.FullPath;
                // Files written into the quarantine folder are skipped, so moving a file into
                // quarantine does not start another detection on that file.
                string quarantineFullPath = Path.GetFullPath(Config.QuarantinePath);
                if (fullPath.StartsWith(quarantineFullPath, StringComparison.OrdinalIgnoreCase)) return;

                // The path is lowercased so the folder substring tests below match regardless of
                // case.
                string pathLower = e.FullPath.ToLower();

                if (pathLower.Contains(@"\temp\") || pathLower.Contains(@"\appdata\local\temp"))
                    return;

                // Under AppData, a newly created file is examined only if its extension is an
                // executable or script type. Other AppData files return here.
                if (pathLower.Contains(@"\temp\") ||
                    pathLower.Contains(@"\appdata\local\temp") ||
                    pathLower.Contains(@"\appdata\roaming") ||
                    pathLower.Contains(@"\appdata\local"))
                {
                    string ext = Path.GetExtension(e.FullPath).ToLower();
                    var execExts = new[] { ".exe", ".dll", ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".hta", ".cmd", ".bat", ".scr", ".com" };
                    if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
                    {
                        if (!execExts.Contains(ext))
                            return;
                    }
                }

                // A Created event can name a new folder. Folders have no content to inspect.
                if (e.ChangeType == WatcherChangeTypes.Created && Directory.Exists(e.FullPath))
                    return;

                bool lockTaken = false;
                try
                {
                    // The handler waits at most 100 ms for the shared lock. If the lock is still
                    // busy, this event is logged and dropped rather than queued.
                    Monitor.TryEnter(_fileProcessLock, 100, ref lockTaken);

                    if (!lockTaken)
                    {
                        AddProtectLog($"⏳ File processing skipped (lock timeout): {Path.GetFileName(fullPath)}", LogLevel.Warning);
                        return;
                    }
                    // A path already being handled by another event is not processed a second
                    // time; the path is marked here and cleared when its handling ends.
                    if (!_processingFiles.Add(fullPath)) return;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_fileProcessLock);
                }

                try
                {
                    if (IsPathTrusted(fullPath)) return;
                    string fullPathLower = fullPath.ToLower();
                    string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var safeDirs = new[] { "Program Files", "Program Files (x86)", "Windows", Path.Combine(profile, @"AppData\Local\Programs"), Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu") };
                    bool skipSafe = false;
                    // The first three safe folders are rooted at the system drive, for example
                    // "c:\" combined with "Program Files" gives "c:\program files"; the AppData ones
                    // sit in the user profile. The comparison is a prefix match up to a separator.
                    string systemDrive = Environment.SystemDirectory == "" ? "" : Path.GetPathRoot(Environment.SystemDirectory).ToLower();
                    foreach (var dir in safeDirs)
                    {
                        string safeFullPath = Path.Combine(systemDrive, dir).ToLower();
                        if (fullPathLower.StartsWith(safeFullPath + Path.DirectorySeparatorChar))
                        {
                            skipSafe = true;
                            AddProtectLog($"Skipped file in safe directory: {Path.GetFileName(fullPath)}", LogLevel.Info);
                            break;
                        }
                    }
                    if (skipSafe) return;

                    // The wait applies only to newly created files. The existence and trust checks
                    // that follow run after it because the file may have been deleted or become
                    // trusted during the wait.
                    if (e.ChangeType == WatcherChangeTypes.Created) await Task.Delay(50);
                    if (!File.Exists(fullPath)) { lock (_fileProcessLock) { _processingFiles.Remove(fullPath); } return; }
                    if (IsPathTrusted(fullPath)) { lock (_fileProcessLock) { _processingFiles.Remove(fullPath); } return; }

                    FileInfo fileInfo = null;
                    // If the path cannot be wrapped in a FileInfo, the event is dropped silently.
                    // The finally block still clears the path.
                    try { fileInfo = new FileInfo(fullPath); }
                    catch { return; }

                    // Length throws if the file disappears at this point. The outer catch logs
                    // that case.
                    long fileLength = fileInfo.Length;
                    string ext = Path.GetExtension(fullPath).ToLower();

                    if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
                    {
                        if (ProtectItems["File Encryption Behavior Protection"]["Block programs locking a large number of files (may cause false positives, enable cautiously)"])
                        {
                            try
                            {
                                if (DetectProgramLockingManyFiles(fullPath))
                                {
                                    lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                                    return;
                                }
                            }
                            catch (Exception ex28) { AddProtectLog($"2.8 detection error: {ex28.Message}", LogLevel.Error); }
                        }
                    }

                    // Renames go to their own handler and skip every check below. Only created
                    // files continue.
                    if (e.ChangeType == WatcherChangeTypes.Renamed)
                    {
                        HandleRenameEventSync(fullPath);
                        return;
                    }

                    // 2.7 Monitor batch document modification (high-frequency disk write detection)
                    if (ProtectItems["File Encryption Behavior Protection"]["Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)"])
                    {
                        try
                        {
                            // The disk write check covers protected document extensions only. It
                            // runs only when the writing process can be named.
                            if (PROTECTED_DOCUMENT_EXTS.Contains(ext))
                            {
                                string processName = GetFileProcessName(fullPath);
                                if (!string.IsNullOrEmpty(processName))
                                {
                                    if (DetectHighFrequencyDiskWritesByFile(fullPath, processName))
                                    {
                                        lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception ex27) { AddProtectLog($"2.7 file event error: {ex27.Message}", LogLevel.Error); }
                    }

                    // 1.5 Detect bundled malicious compressed packages
                    var archiveExts = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz" };
                    if (archiveExts.Contains(ext) && ProtectItems["Ransomware Signature Detection"]["Detect bundled malicious compressed packages"])
                    {
                        try
                        {
                            // The archive is tried up to 15 times, with a 100 ms
                            // pause after each failed open, until a read-shared open succeeds. The
                            // detection call below runs even if every attempt failed.
                            for (int r = 0; r < 15; r++)
                            {
                                try
                                {
                                    if (File.Exists(fullPath))
                                    {
                                        using (FileStream fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { break; }
                                    }
                                }
                                catch { Thread.Sleep(100); }
                            }

                            if (DetectBundledMaliciousPackages(fullPath))
                                return;
                        }
                        catch (Exception ex15)
                        {
                            try { AddProtectLog($"Detection error (1.5): {ex15.Message}", LogLevel.Error); } catch { }
                        }
                    }

                    // 2.6 Monitor abnormal batch hidden file generation
                    if (ProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch hidden file generation"])
                    {
                        try
                        {
                            if (DetectBatchHiddenFileGeneration(fullPath))
                            {
                                // The 500 ms wait before clearing the path keeps repeat events for
                                // the same file, arriving right after a detection, out of this
                                // path.
                                await Task.Delay(FileDebounceMs);
                                lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                                return;
                            }
                        }
                        catch (Exception ex26) { AddProtectLog($"2.6 detection error: {ex26.Message}", LogLevel.Error); }
                    }

                    // 2.3 Priority protect Desktop/Documents/Downloads directories
                    if (ProtectItems["File Encryption Behavior Protection"]["Priority protect Desktop/Documents/Downloads directories"])
                    {
                        try
                        {
                            if (DetectProtectedDirectories(fullPath))
                            {
                                await Task.Delay(FileDebounceMs);
                                lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                                return;
                            }
                        }
                        catch (Exception ex23) { AddProtectLog($"2.3 detection error: {ex23.Message}", LogLevel.Error); }
                    }

                    // 2.1 Detect cross-host batch file encryption in shared directories
                    if (ProtectItems["File Encryption Behavior Protection"]["Block cross-host batch file encryption in shared directories"])
                    {
                        try
                        {
                            if (DetectSharedDirectoryEncryption(fullPath))
                            {
                                await Task.Delay(FileDebounceMs);
                                lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                                return;
                            }
                        }
                        catch (Exception ex21) { AddProtectLog($"2.1 detection error: {ex21.Message}", LogLevel.Error); }
                    }

                    await Task.Run(() =>
                    {
                    });
                }
                catch (Exception ex1)
                {
                    try { AddProtectLog($"File event error: {ex1.Message}", LogLevel.Error); } catch { }
                }
                finally
                {
                    // This finally block runs on every exit from the inner try, including the
                    // early returns above. Each path therefore ends with the 500 ms wait and the
                    // removal from _processingFiles.
                    await Task.Delay(FileDebounceMs);
                    lock (_fileProcessLock) { _processingFiles.Remove(fullPath); }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The crash is written to a file as well as the protect log, so it is recorded
                    // even if the UI log cannot take it. Failures while writing are swallowed so
                    // nothing escapes the async void handler.
                    File.AppendAllText(
                        Path.Combine(_commonDataDir, "crash.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OnFileEvent CRASH: {ex.Message}\n{ex.StackTrace}\n\n"
                    );
                    AddProtectLog($"OnFileEvent CRITICAL error: {ex.Message}", LogLevel.Error);
                }
                catch { }
            }
        }
    }
}
