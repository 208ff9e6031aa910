/*
 * Detects ransomware-like activity from file events and process I/O and decides, event by event,
 * whether to act. Most detectors first check a switch in ProtectItems, then filter by extension,
 * folder or process name. They then either scan script text for command patterns or count events
 * per key in a dictionary of (count, window start), firing when the count is reached inside a time
 * window. Those dictionaries are updated under a lock on the dictionary itself, and
 * _processIOMonitor is shared by both disk-write detectors: one keys it by process ID, the other
 * by a hash of process name and folder. On a hit a detector may quarantine files, stop processes,
 * log, raise block counters or show a popup, then returns true; otherwise, including after a
 * caught error, it returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.ToolTip;
using Timer = System.Windows.Forms.Timer;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using ContentAlignment = System.Drawing.ContentAlignment;
using Keys = System.Windows.Forms.Keys;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using DialogResult = System.Windows.Forms.DialogResult;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using Cursors = System.Windows.Forms.Cursors;
using FlatStyle = System.Windows.Forms.FlatStyle;
using System.Drawing;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns true only when a script has been sent to quarantine. Batch files are judged
        /// first by IsBatchFileMalicious, and the other script types by extension. Both kinds must
        /// then pass the size and system-folder checks and match a pattern in their first 8 KB.
        /// </summary>
        private bool DetectBlockHighRiskScripts(string path)
        {
            // When the switch is off the method returns before it touches the file, so no wait,
            // read or log happens.
            if (!ProtectItems["Ransomware Signature Detection"]["Block high-risk malicious scripts (PS1/VBS/JS)"])
                return false;

            try
            {
                // Lowercased so that ".PS1" and ".ps1" compare equal. A path with no extension
                // gives an empty string, which matches nothing below, so it falls through to
                // return false.
                string ext = Path.GetExtension(path).ToLower();
                // The .bat and .cmd types are not in this list because they take the separate
                // branch below.
                string[] highRiskExts = { ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta" };

                // This waits for the writer to release the file, up to 10 tries 100 ms apart.
                // If the file stays locked, the code carries on anyway.
                // The wait comes before the batch content scan, which would otherwise find the
                // file still locked and judge it benign.
                for (int retry = 0; retry < 10; retry++)
                {
                    try
                    {
                        // The stream is only a probe and is disposed at once. Asking for
                        // FileShare.Read makes the open fail while another handle still has the
                        // file open for writing.
                        using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The first successful open ends the wait early.
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        // Ten failed tries add up to about one second of blocking on the calling
                        // thread.
                        Thread.Sleep(100);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied is treated like a lock and retried the same way.
                        Thread.Sleep(100);
                    }
                }

                // A batch file that IsBatchFileMalicious flags is not blocked here yet. It still
                // has to pass the checks below and match maliciousPatterns, so a file flagged only
                // for a command missing from that list, such as "bitsadmin /transfer", ends in the
                // benign branch.
                if (ext == ".bat" || ext == ".cmd")
                {
                    if (!IsBatchFileMalicious(path))
                    {
                        AddProtectLog(
                            $"Skipped benign batch file: {Path.GetFileName(path)}", 
                            LogLevel.Info
                        );
                        return false;
                    }
                }
                else if (!highRiskExts.Contains(ext))
                {
                    // Any other extension leaves without a log entry.
                    return false;
                }

                // If the file has gone by now, reading Length throws, and the outer handler logs
                // the error and returns false.
                FileInfo fileInfo = new FileInfo(path);
                // Scripts under 3 bytes are skipped as too small to carry any of the patterns
                // below (the shortest, "iex", has 3).
                if (fileInfo.Length < 3)
                {
                    AddProtectLog(
                        $"Skipped tiny script file: {Path.GetFileName(path)}", 
                        LogLevel.Info
                    );
                    return false;
                }

                // Paths and folders are all lowercased so the prefix test below ignores case.
                string lowerPath = path.ToLower();
                string sysDir = Environment.SystemDirectory.ToLower();
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();

                // An empty folder string is checked first because StartsWith("") is true for every
                // path and would skip all scripts.
                if ((sysDir != "" && lowerPath.StartsWith(sysDir)) || (windowsDir != "" && lowerPath.StartsWith(windowsDir)))
                {
                    AddProtectLog(
                        $"Skipped system script: {Path.GetFileName(path)}", 
                        LogLevel.Info
                    );
                    return false;
                }

                string content = "";
                // FileShare.ReadWrite lets this read go ahead even when the probe loop gave up
                // while the writer still held the file.
                using (FileStream fs = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the first 8192 bytes are read, in a single Read call that may return
                    // fewer. Patterns that appear later in the file are not seen.
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    content = Encoding.UTF8
                        .GetString(buffer, 0, read)
                        .ToLower();
                }

                // Matching is by plain substring on lowercased text, so a short entry such as
                // "iex" also matches inside any longer word that contains it.
                string[] maliciousPatterns = {
                    "vssadmin delete shadows",
                    "bcdedit /set {default} recoveryenabled no",
                    "bcdedit /set {default} bootstatuspolicy ignoreallfailures",
                    "wbadmin delete catalog",
                    "shadow copy",
                    "vssadmin delete shadowstorage",
                    "invoke-expression",
                    "iex",
                    "downloadstring",
                    "webclient",
                    "net.webclient",
                    "invoke-webrequest",
                    "powershell -e",
                    "powershell -enc",
                    "powershell -encodedcommand",
                    "certutil -decode",
                    "reg add hklm\\software\\microsoft\\windows\\currentversion\\run",
                    "schtasks /create",
                    "schtasks /change",
                    "net user administrator",
                    "net localgroup administrators",
                    "wmic /node",
                    "psexec",
                    "invoke-command",
                    "enter-pssession"
                };

                // Any finds the first pattern that matches and stops there; which pattern matched
                // is not logged.
                if (maliciousPatterns.Any(content.Contains))
                {
                    // The quarantine call is not awaited here, so the method logs and returns true
                    // without waiting for the quarantine to finish.
                    QuarantineFileAsync(path);
                    AddProtectLog(
                        $"Blocked malicious script | File: {Path.GetFileName(path)} | Type: {ext}", 
                        LogLevel.Critical
                    );
                    return true;
                }

                AddProtectLog(
                    $"Skipped benign script: {Path.GetFileName(path)}", 
                    LogLevel.Info
                );
                return false;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above lands here and the script is treated as not
                // blocked.
                AddProtectLog(
                    $"DetectBlockHighRiskScripts error: {ex.Message}", 
                    LogLevel.Error
                );
            }
            return false;
        }
        private bool IsBatchFileMalicious(string path)
        {
            try
            {
                // Unlike the script scan above, this reads the whole file. Lowercasing makes the
                // command match case-insensitive.
                string content = File.ReadAllText(path).ToLower();

                string[] highRiskCommands = {
                    "vssadmin delete shadows",
                    "bcdedit /set {default} recoveryenabled no",
                    "bcdedit /set {default} bootstatuspolicy ignoreallfailures",
                    "wbadmin delete catalog",
                    "wmic process call create",
                    "powershell -e",
                    "powershell -enc",
                    "certutil -decode",
                    "bitsadmin /transfer",
                    "reg add hklm\\software\\microsoft\\windows\\currentversion\\run",
                    "schtasks /create",
                    "net user administrator",
                    "net localgroup administrators"
                };

                // The first matching command is logged as a warning and ends the check.
                foreach (string cmd in highRiskCommands)
                {
                    if (content.Contains(cmd))
                    {
                        AddProtectLog($"Batch file contains malicious command: {cmd}", LogLevel.Warning);
                        return true;
                    }
                }

                // Counts runs of 20 or more base64-alphabet characters followed by "=". Because
                // the text is lowercased, only the lowercase letters, digits, "+" and "/" actually
                // occur. Three such runs pass; a fourth flags the file.
                int base64Matches = Regex.Matches(content, @"[a-zA-Z0-9+/]{20,}=").Count;
                if (base64Matches > 3)
                {
                    AddProtectLog($"Batch file contains suspicious base64 content: {base64Matches} matches", LogLevel.Warning);
                    return true;
                }

                // Points: "%random%" adds 2, more than 20 "set" adds 2, more than 10 "call" adds
                // 1, more than 5 "goto" adds 1, for a maximum of 6. For example, "%random%" with
                // 21 sets scores 4 and is flagged. 11 calls with 6 gotos scores only 2, so it
                // needs "%random%" or the set count as well to reach 4.
                int obfuscationScore = 0;
                if (content.Contains("%random%")) obfuscationScore += 2;
                // The word boundaries keep tokens such as "setlocal" from being counted as "set".
                if (Regex.Matches(content, @"\bset\b").Count > 20) obfuscationScore += 2;
                if (Regex.Matches(content, @"\bcall\b").Count > 10) obfuscationScore += 1;
                if (Regex.Matches(content, @"\bgoto\b").Count > 5) obfuscationScore += 1;

                if (obfuscationScore >= 4)
                {
                    AddProtectLog($"Batch file has high obfuscation score: {obfuscationScore}", LogLevel.Warning);
                    return true;
                }

                return false;
            }
            catch
            {
                // A read or regex failure returns false instead of throwing to the caller.
                return false;
            }
        }

        /// <summary>
        /// Counts writes of protected document types under Desktop, Documents and Downloads per
        /// process name and fires when a burst is too fast. Known application names and trusted
        /// processes are let through before counting. The threshold depends on the kind of process
        /// and the current plan. A known process is stopped only under the Enhanced plan, while an
        /// unidentified writer has recent files quarantined under either plan.
        /// </summary>
        private bool DetectProtectedDirectories(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Priority protect Desktop/Documents/Downloads directories"])
                return false;

            try
            {
                // Personal is the Documents folder. All three roots are lowercased for a
                // case-insensitive prefix test.
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToLower();
                // Downloads is built by joining the user profile folder with "Downloads", not by a
                // known-folder lookup.
                string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();

                string lowerPath = path.ToLower();
                bool isInProtectedDir = lowerPath.StartsWith(desktopPath) || lowerPath.StartsWith(documentsPath) || lowerPath.StartsWith(downloadsPath);
                if (!isInProtectedDir)
                    return false;

                string ext = Path.GetExtension(path).ToLower();
                // Only extensions in PROTECTED_DOCUMENT_EXTS are counted; other file types written
                // in these folders are ignored.
                if (!PROTECTED_DOCUMENT_EXTS.Contains(ext))
                    return false;

                // With no process name there is no key to count under, so the event is dropped.
                string processName = GetFileProcessName(path);
                if (string.IsNullOrEmpty(processName))
                    return false;

                // The two sentinel names mark a writer that could not be identified. Such a writer
                // skips the allow-lists, gets the strictest window, and on a hit has files
                // quarantined instead of a process stopped.
                bool isUnknownProcess = processName == "unknown" || processName == "locked_process";

                if (isUnknownProcess)
                {
                    AddProtectLog($"Unknown process writing to protected directory: {Path.GetFileName(path)}", LogLevel.Debug);
                }
                else
                {
                    // Names are compared lowercased and in full, so a name matches only if it
                    // equals a list entry exactly.
                    string pName = processName.ToLower();

                    // Each list below returns false on a match, so these office, browser, archive,
                    // version-control, developer, cloud-sync, chat and design processes are never
                    // counted here. Only the membership matters, not which list holds a name.
                    string[] criticalSystemProcesses = {
                        "explorer", "svchost", "services", "lsass", "winlogon", "csrss", 
                        "dwm", "spoolsv", "ctfmon", "sogouime", "taskmgr", "notepad",
                        "mspaint", "calc", "conhost"
                    };
                    if (criticalSystemProcesses.Contains(pName))
                    {
                        return false;
                    }

                    string[] officeProcesses = {
                        "winword", "excel", "powerpnt", "outlook", "onenote"
                    };
                    if (officeProcesses.Contains(pName))
                    {
                        return false;
                    }

                    string[] wpsProcesses = {
                        "wps", "et", "wpp", "wpspdf", "kswebview"
                    };
                    if (wpsProcesses.Contains(pName))
                    {
                        return false;
                    }

                    string[] browserProcesses = {
                        "chrome", "firefox", "msedge", "opera", "brave", 
                        "qqbrowser", "360se", "sogouexplorer"
                    };
                    if (browserProcesses.Contains(pName))
                    {
                        return false;
                    }

                    string[] compressionProcesses = {
                        "winrar", "winzip", "7z", "7zfm", "bandizip", "haozip"
                    };
                    if (compressionProcesses.Contains(pName))
                    {
                        return false;
                    }

                    string[] versionControl = {
                        "git", "svn", "hg", "tortoisegit", "tortoisesvn"
                    };
                    if (versionControl.Contains(pName))
                    {
                        return false;
                    }

                    string[] devTools = {
                        "devenv", "code", "idea64", "rider64", "pycharm64",
                        "webstorm64", "dotnet", "msbuild", "nuget", "npm",
                        "yarn", "node"
                    };
                    if (devTools.Contains(pName))
                    {
                        return false;
                    }

                    string[] cloudSync = {
                        "onedrive", "baidunetdisk", "nutstore", "yundisk", "icloud"
                    };
                    if (cloudSync.Contains(pName))
                    {
                        return false;
                    }

                    string[] communication = {
                        "teams", "slack", "zoom", "wechat", "wxwork", "dingtalk",
                        "feishu", "lark"
                    };
                    if (communication.Contains(pName))
                    {
                        return false;
                    }

                    string[] designTools = {
                        "photoshop", "illustrator", "coreldrw", "autocad",
                        "sketchup", "blender", "figma", "xd", "sketch"
                    };
                    if (designTools.Contains(pName))
                    {
                        return false;
                    }

                    // The trusted check gets the name in its original case, unlike the lists
                    // above.
                    if (IsProcessTrusted(processName))
                    {
                        return false;
                    }
                }

                // Window sizes: an unidentified writer needs 25 files in 20 s, a script host 25 in
                // 25 s, and any other process 35 in 35 s.
                int thresholdCount;
                TimeSpan thresholdTime;

                if (isUnknownProcess)
                {
                    thresholdCount = 25;
                    thresholdTime = TimeSpan.FromSeconds(20);
                }
                else
                {
                    string lowerProcessName = processName.ToLower();
                    // These are the command and script host processes, which get a tighter window
                    // than ordinary programs.
                    if (lowerProcessName == "powershell" || lowerProcessName == "cmd" ||
                        lowerProcessName == "wscript" || lowerProcessName == "cscript" ||
                        lowerProcessName == "mshta")
                    {
                        thresholdCount = 25;
                        thresholdTime = TimeSpan.FromSeconds(25);
                    }
                    else
                    {
                        thresholdCount = 35;
                        thresholdTime = TimeSpan.FromSeconds(35);
                    }
                }

                // Reading the plan may block this thread for up to 500 ms when called off the UI
                // thread. The comparison is an exact, case-sensitive string match.
                bool isEnhancedPlan = GetCurrentProtectPlanSafe() == "Enhanced Protection";

                // Enhanced protection lowers the count to 60 percent, rounded down by the cast.
                // For example, 25 becomes 15 and 35 becomes 21. The result is then held at 10 or
                // above.
                if (isEnhancedPlan)
                {
                    thresholdCount = (int)(thresholdCount * 0.6);
                    if (thresholdCount < 10) thresholdCount = 10;
                }

                // The key uses the name in its original case, so names that differ only in case
                // count separately. All unidentified writes share just two keys, one per sentinel
                // name.
                string batchKey = processName + "_protected";

                // Every read and write of _fileBatchBehavior in this method happens inside this
                // lock, which keeps the read, increment and write-back of the tuple together.
                lock (_fileBatchBehavior)
                {
                    if (!_fileBatchBehavior.ContainsKey(batchKey))
                    {
                        // A new key starts its window now with count 0, so the increment below
                        // makes this first write count 1.
                        _fileBatchBehavior[batchKey] = (0, DateTime.Now);
                    }

                    var (count, firstWrite) = _fileBatchBehavior[batchKey];
                    count++;
                    _fileBatchBehavior[batchKey] = (count, firstWrite);

                    TimeSpan elapsed = DateTime.Now - firstWrite;

                    // Example: an ordinary process under the Standard plan fires on its 35th write
                    // if that write comes less than 35 s after the first. Under Enhanced the same
                    // process fires on its 21st.
                    if (elapsed < thresholdTime && count >= thresholdCount)
                    {
                        string log = $"Abnormal batch write to protected directory | Process: {processName} | Files: {count}/{thresholdTime.TotalSeconds}s | Threshold: {thresholdCount}";

                        // A known process under the Standard plan still reaches the reset and
                        // return true below, but nothing is stopped, logged, counted or shown.
                        if (isEnhancedPlan || isUnknownProcess)
                        {
                            if (!isUnknownProcess)
                            {
                                // A known process is stopped by name, which may end every process
                                // of that name and not just the writer.
                                KillProcessByName(processName);
                            }
                            else
                            {
                                try
                                {
                                    // With no process to stop, the detector instead sweeps the top
                                    // level of the folder that holds the triggering file and
                                    // quarantines protected-type files created during the burst.
                                    string batchDir = Path.GetDirectoryName(path);
                                    if (!string.IsNullOrEmpty(batchDir) && Directory.Exists(batchDir))
                                    {
                                        DateTime batchStart = firstWrite;
                                        DateTime batchEnd = DateTime.Now;

                                        string[] files = Directory.GetFiles(batchDir, "*.*", SearchOption.TopDirectoryOnly);
                                        int quarantined = 0;
                                        foreach (var f in files)
                                        {
                                            try
                                            {
                                                FileInfo info = new FileInfo(f);
                                                string fileExt = info.Extension.ToLower();
                                                if (!PROTECTED_DOCUMENT_EXTS.Contains(fileExt))
                                                    continue;
                                                
                                                // The test uses creation time, so existing files
                                                // that were only overwritten during the burst are
                                                // not picked up by the sweep.
                                                if (info.CreationTime >= batchStart && info.CreationTime <= batchEnd)
                                                {
                                                    QuarantineFileAsync(f);
                                                    quarantined++;
                                                }
                                            }
                                            catch { }
                                        }

                                        if (quarantined > 0)
                                        {
                                            AddProtectLog($"Batch quarantined {quarantined} suspicious files in: {Path.GetFileName(batchDir)}", LogLevel.Info);
                                        }
                                        else
                                        {
                                            // If the sweep found nothing in the burst window, at
                                            // least the file that triggered the detection is
                                            // quarantined.
                                            QuarantineFileAsync(path);
                                        }
                                    }
                                    else
                                    {
                                        QuarantineFileAsync(path);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddProtectLog($"Batch quarantine failed: {ex.Message}", LogLevel.Warning);
                                    // The fallback quarantine has its own empty catch, so a second
                                    // failure cannot escape from this catch block.
                                    try { QuarantineFileAsync(path); } catch { }
                                }
                            }

                            AddProtectLog(log, LogLevel.Critical);
                            // The block counters are raised with Interlocked here, which keeps
                            // each increment atomic across threads.
                            Interlocked.Increment(ref _todayBlockCount);
                            Interlocked.Increment(ref _totalBlockCount);
                            UpdateGlobalStatus();

                            ShowAlertPopup($"Ransomware behavior blocked: {processName}", false);
                        }

                        // Removing the key after a hit means the next write from this process
                        // starts a new window at count 1.
                        _fileBatchBehavior.Remove(batchKey);
                        return true;
                    }

                    // An entry that did not fire is dropped only after twice its window has
                    // passed. Example: with a 35 s window, writes between 35 s and 70 s are still
                    // counted but can no longer fire because elapsed is too large. The first write
                    // after 70 s removes the entry.
                    if (elapsed > TimeSpan.FromSeconds(thresholdTime.TotalSeconds * 2))
                    {
                        _fileBatchBehavior.Remove(batchKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the event is treated as not blocked.
                AddProtectLog($"DetectProtectedDirectories 异常: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Reads the current plan name from the cboProtectPlan combo box, which lives on the UI
        /// thread. Off that thread it queues the read with BeginInvoke and waits up to 500 ms. It
        /// returns "Standard Protection" on timeout, when the panel or control is missing, or on
        /// any exception.
        /// </summary>
        private string GetCurrentProtectPlanSafe()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    string result = "Standard Protection";
                    // The event lets this worker thread know when the queued UI read has finished.
                    var done = new ManualResetEventSlim(false);
                    this.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Controls[...] looks the control up by its Name key and gives null
                            // when there is none, which the null-conditional chain turns into the
                            // default plan.
                            var combo = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                            result = combo?.Text ?? "Standard Protection";
                        }
                        finally
                        {
                            // Setting the event in finally releases the waiting thread even if the
                            // lookup throws, so it does not sit out the full timeout.
                            done.Set();
                        }
                    }));
                    // If the UI thread does not run the delegate within 500 ms, the default is
                    // returned. A delegate that runs later only writes to a result that is no
                    // longer read.
                    if (done.Wait(500))
                        return result;
                    return "Standard Protection";
                }

                // Already on the UI thread, so the control is read directly without marshalling.
                var combo2 = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                return combo2?.Text ?? "Standard Protection";
            }
            catch
            {
                return "Standard Protection";
            }
        }

        /// <summary>
        /// Counts events per process and fires when 25 document-type or 50 other files are seen
        /// within 10 s. On a hit it only logs, raises the block counters and may show a popup; it
        /// does not stop the process. Writers that cannot be identified are grouped per folder
        /// under a synthetic key.
        /// </summary>
        private bool DetectProgramLockingManyFiles(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Block programs locking a large number of files (may cause false positives, enable cautiously)"])
                return false;

            try
            {
                string processName = GetFileProcessName(path);

                if (string.IsNullOrEmpty(processName) || processName == "unknown" || processName == "locked_process")
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // The synthetic key depends on string.GetHashCode, which is not guaranteed
                        // to be the same from one run to the next. Keys therefore group events
                        // only within a single run.
                        processName = $"unknown_{dir.GetHashCode()}";
                    }
                    else
                    {
                        return false;
                    }
                }

                // For an unidentified writer, the trusted check sees the synthetic
                // "unknown_<hash>" name and not a real process name.
                if (IsProcessTrusted(processName))
                    return false;

                // After the trusted check, an unidentified writer's key is rebuilt as
                // "unknown_dir_<hash>", so the counter key differs from the name that was checked.
                if (processName.StartsWith("unknown_"))
                {
                    string dir = Path.GetDirectoryName(path) ?? "";
                    if (string.IsNullOrEmpty(dir)) return false;
                    processName = $"unknown_dir_{dir.GetHashCode()}";
                }

                string fileExt = Path.GetExtension(path).ToLower();
                // This fixed list is separate from PROTECTED_DOCUMENT_EXTS. The threshold follows
                // the type of the current file, so one counter can be judged against 25 or 50.
                // Example: if the 30th event within 8 s is a .docx it fires, but if it is an .exe
                // it does not.
                bool isDocFile = new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".jpg", ".png", ".txt", ".bak", ".backup" }.Contains(fileExt);

                lock (_fileLockBehavior)
                {
                    if (!_fileLockBehavior.ContainsKey(processName))
                    {
                        _fileLockBehavior[processName] = (0, DateTime.Now);
                    }

                    var (count, firstLock) = _fileLockBehavior[processName];
                    count++;
                    _fileLockBehavior[processName] = (count, firstLock);
                    // Document targets need half as many events as other files before the detector
                    // fires.
                    int threshold = isDocFile ? 25 : 50;

                    // Both conditions must hold: the window is still open and the count has
                    // reached the threshold for this file's type.
                    if (DateTime.Now - firstLock < TimeSpan.FromSeconds(10) && count >= threshold)
                    {
                        AddProtectLog($"Blocked program locking many files | Process: {processName} | Files locked: {count} | Target type: {(isDocFile ? "Documents" : "Other")}", LogLevel.Critical);
                        _todayBlockCount++;
                        _totalBlockCount++;
                        UpdateGlobalStatus();

                        // The popup depends on Config.ShowAlert here, while
                        // DetectProtectedDirectories shows its popup without that check.
                        if (Config.ShowAlert)
                        {
                            ShowAlertPopup($"Program locking many files blocked: {processName}", false);
                        }

                        // After a hit the counter restarts at 0 with a new window start, ready for
                        // the next burst.
                        _fileLockBehavior[processName] = (0, DateTime.Now);
                        return true;
                    }
                    else if (DateTime.Now - firstLock >= TimeSpan.FromSeconds(10))
                    {
                        // Once the 10-second window has run out, this lock starts the next window
                        // with a count of 1.
                        _fileLockBehavior[processName] = (1, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the event is treated as not blocked.
                AddProtectLog("2.8 error: " + ex.Message, LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Counts every event passed in per folder and fires on the 15th inside 10 s. It applies no
        /// extension filter of its own. On a hit it only logs at Critical and returns true; it
        /// raises no counters, stops nothing and shows no popup.
        /// </summary>
        private bool DetectBatchRenameDeleteDocuments(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Block batch rename and batch delete of documents"])
                return false;

            // Trusted paths are skipped before any counting, so they never add to a folder's
            // total.
            if (IsPathTrusted(path))
                return false;

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return false;

                // The process name is used only in the log text; counting is per folder regardless
                // of which process did the work.
                string processName = GetFileProcessName(path);

                lock (_fileRenameBehavior)
                {
                    // The key is the folder string exactly as returned, so two spellings of the
                    // same folder that differ in case count separately.
                    if (!_fileRenameBehavior.ContainsKey(dir))
                    {
                        _fileRenameBehavior[dir] = (0, DateTime.Now);
                        AddProtectLog($"New rename tracking started for: {Path.GetFileName(dir)}", LogLevel.Debug);
                    }

                    var (count, firstRename) = _fileRenameBehavior[dir];
                    count++;
                    _fileRenameBehavior[dir] = (count, firstRename);

                    TimeSpan elapsed = DateTime.Now - firstRename;

                    // Progress is logged every fifth event, and on every event once the count
                    // reaches 10.
                    if (count % 5 == 0 || count >= 10)
                    {
                        AddProtectLog($"Rename progress: {count} files in {elapsed.TotalSeconds:F1}s | Dir: {Path.GetFileName(dir)}", LogLevel.Debug);
                    }

                    // Example: if the 15th event comes 6 s after the first it fires. If it comes
                    // at 12 s nothing fires, and the count keeps growing until an event after 20 s
                    // restarts the window.
                    if (elapsed < TimeSpan.FromSeconds(10) && count >= 15)
                    {
                        AddProtectLog($"Blocked batch document rename/delete | Directory: {Path.GetFileName(dir)} | " +
                                     $"Files affected: {count} in {elapsed.TotalSeconds:F1}s | Process: {processName}", LogLevel.Critical);

                        // After a hit the folder's counter restarts at 0 with a new start time.
                        _fileRenameBehavior[dir] = (0, DateTime.Now);
                        return true;
                    }
                    else if (elapsed > TimeSpan.FromSeconds(20))
                    {
                        AddProtectLog($"Rename tracking reset (timeout) for: {Path.GetFileName(dir)}", LogLevel.Debug);
                        _fileRenameBehavior[dir] = (1, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"DetectBatchRenameDeleteDocuments error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Counts newly seen hidden files per folder, excluding protected document types, and fires
        /// on the 15th within 10 s. On a hit it logs, raises the block counters and always shows a
        /// popup, without checking Config.ShowAlert.
        /// </summary>
        private bool DetectBatchHiddenFileGeneration(string path)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch hidden file generation"])
                return false;

            if (IsPathTrusted(path))
                return false;

            try
            {
                FileInfo info = new FileInfo(path);
                // Only files that carry the Hidden attribute are counted; all other files return
                // at once.
                if ((info.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    return false;

                string ext = Path.GetExtension(path).ToLower();
                // Hidden files of protected document types are excluded, so this counts other
                // hidden files written alongside them.
                if (PROTECTED_DOCUMENT_EXTS.Contains(ext))
                    return false;

                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return false;

                // The read, increment and write-back of the tuple happen under one lock on
                // _fileHiddenBehavior.
                lock (_fileHiddenBehavior)
                {
                    if (!_fileHiddenBehavior.ContainsKey(dir))
                    {
                        _fileHiddenBehavior[dir] = (0, DateTime.Now);
                    }

                    var (count, firstHidden) = _fileHiddenBehavior[dir];
                    count++;
                    _fileHiddenBehavior[dir] = (count, firstHidden);

                    // The same 10 s window and 15-event threshold as the rename detector, counted
                    // per folder.
                    if (DateTime.Now - firstHidden < TimeSpan.FromSeconds(10) && count >= 15)
                    {
                        AddProtectLog($"Blocked batch hidden file generation | Directory: {Path.GetFileName(dir)} | Hidden files: {count}", LogLevel.Critical);
                        _todayBlockCount++;
                        _totalBlockCount++;
                        UpdateGlobalStatus();

                        ShowAlertPopup($"Batch hidden file generation blocked: {Path.GetFileName(dir)}", false);

                        // After a hit the folder's counter restarts at 0 with a new start time.
                        _fileHiddenBehavior[dir] = (0, DateTime.Now);
                        return true;
                    }
                    else if (DateTime.Now - firstHidden > TimeSpan.FromSeconds(20))
                    {
                        // Between 10 s and 20 s events are counted but cannot fire; after 20 s the
                        // window restarts at count 1.
                        _fileHiddenBehavior[dir] = (1, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                AddProtectLog($"DetectBatchHiddenFileGeneration error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Samples a process's "IO Write Bytes/sec" counter and stops the process after five
        /// samples above 10 MiB/s within 10 s. Only processes whose name contains a suspicious
        /// word, or whose ID already has an entry in _processIOMonitor, are sampled. Trusted, core
        /// system and common application names are skipped first.
        /// </summary>
        private bool DetectHighFrequencyDiskWrites(Process p)
        {
            if (!ProtectItems["File Encryption Behavior Protection"]["Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)"])
                return false;

            try
            {
                // The trusted check uses the name in its original case; the lists below compare it
                // lowercased.
                if (IsProcessTrusted(p.ProcessName))
                    return false;

                string processName = p.ProcessName.ToLower();

                string[] criticalSystemProcesses = {
                    "svchost", "services", "lsass", "winlogon", "csrss", "dwm", "spoolsv"
                };
                if (criticalSystemProcesses.Contains(processName))
                {
                    return false;
                }

                string[] commonLegitimateProcesses = {
                    "explorer", "chrome", "firefox", "msedge", "opera", "brave",
                    "code", "devenv", "idea64", "rider64", "sqlservr", "mysqld",
                    "postgres", "winword", "excel", "powerpnt", "outlook",
                    "wps", "qq", "wechat", "wxwork", "dingtalk", "winrar",
                    "7z", "7zfm", "bandizip", "haozip", "potplayer", "kmplayer"
                };
                if (commonLegitimateProcesses.Contains(processName))
                {
                    return false;
                }

                // These are substring tests, so any name that merely contains a word such as
                // "lock" or "crypt" counts as suspicious.
                bool isSuspiciousName = new[] { "encrypt", "crypt", "ransom", "lock", "steal", "miner", "hack", "payload", "backdoor", "trojan", "worm" }
                    .Any(k => processName.Contains(k));

                // Once a process ID has an entry, it keeps being sampled on later calls whatever
                // its name.
                bool isCurrentlyMonitored = _processIOMonitor.ContainsKey(p.Id);

                if (!isSuspiciousName && !isCurrentlyMonitored)
                {
                    return false;
                }

                int pid = p.Id;
                try
                {
                    float currentBytesWritten = 0;
                    bool counterSuccess = false;

                    for (int retry = 0; retry < 3; retry++)
                    {
                        try
                        {
                            // The counter instance is chosen by process name, so the sample is for
                            // the instance of that name and not looked up by ID.
                            using (var ioCounter = new PerformanceCounter("Process", "IO Write Bytes/sec", p.ProcessName, true))
                            {
                                // A rate counter's first NextValue usually reads 0 because it has
                                // no earlier sample to compare with, so a zero is re-read after
                                // 100 ms to get a real rate.
                                currentBytesWritten = ioCounter.NextValue();
                                if (currentBytesWritten == 0)
                                {
                                    Thread.Sleep(100);
                                    currentBytesWritten = ioCounter.NextValue();
                                }
                                counterSuccess = true;
                                break;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // This exception is raised when the instance or category cannot be
                            // read, for example after the process has exited. The read is retried
                            // after 200 ms, up to three tries in all.
                            Thread.Sleep(200);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Access denied will not change on a retry, so sampling stops at once.
                            break;
                        }
                    }

                    if (!counterSuccess)
                    {
                        // Without a sample there is nothing to count, and the stored state is left
                        // as it was.
                        return false;
                    }

                    // The value is a per-second rate, not a running total; each sample is
                    // compared with the floor below.
                    long currentBytes = (long)currentBytesWritten;

                    lock (_processIOMonitor)
                    {
                        if (!_processIOMonitor.ContainsKey(pid))
                        {
                            // The first sample only seeds the entry with count 1, however fast the
                            // process is writing.
                            _processIOMonitor[pid] = (1, DateTime.Now, currentBytes);
                            return false;
                        }

                        // The stored byte value is ignored; only the count and the window start
                        // are used.
                        var (writeCount, firstWrite, _) = _processIOMonitor[pid];

                        const long MIN_WRITE_BYTES = 10 * 1024 * 1024;
                        const int REQUIRED_WRITES = 5;
                        const int MONITOR_SECONDS = 10;

                        // Only a sample above 10 MiB/s counts, so a steady heavy writer adds a step
                        // on every sample. A slower sample resets the run to 1 with a new start
                        // time.
                        if (currentBytes > MIN_WRITE_BYTES)
                        {
                            int newCount = writeCount + 1;
                            _processIOMonitor[pid] = (newCount, firstWrite, currentBytes);

                            // Example: seeded at t0 with count 1, four more samples above 10 MiB/s
                            // before t0+10 s bring the count to 5, and the process is stopped.
                            if (DateTime.Now - firstWrite < TimeSpan.FromSeconds(MONITOR_SECONDS) && newCount >= REQUIRED_WRITES)
                            {
                                // The process is stopped through KillProcessByCmd using its name,
                                // then its entry is removed so it is not counted again.
                                KillProcessByCmd(p.ProcessName);
                                AddProtectLog($"Blocked high-frequency continuous disk writes | Process: {p.ProcessName} (PID:{pid}) | Write count: {newCount}/{REQUIRED_WRITES} in {MONITOR_SECONDS}s", LogLevel.Info);
                                _processIOMonitor.Remove(pid);
                                return true;
                            }
                        }
                        else
                        {
                            _processIOMonitor[pid] = (1, DateTime.Now, currentBytes);
                        }

                        // This check uses the start time read before this sample's update, so an
                        // entry just reset by a slow sample can still be removed once 30 s have
                        // passed since the old start.
                        if (DateTime.Now - firstWrite > TimeSpan.FromSeconds(30))
                        {
                            _processIOMonitor.Remove(pid);
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Only errors from the name checks before sampling reach this handler.
                AddProtectLog($"Disk monitoring exception: {ex.Message}", LogLevel.Info);
            }
            return false;
        }

        /// <summary>
        /// Counts large files written per process and folder and fires when five arrive inside the
        /// window. On a hit it stops the writer, raises the block counters and shows a popup if
        /// Config.ShowAlert is set. It uses the same _processIOMonitor dictionary as the
        /// per-process sampler, but its keys are int hashes built from the process name and folder.
        /// </summary>
        private bool DetectHighFrequencyDiskWritesByFile(string filePath, string processName)
        {
            try
            {
                if (string.IsNullOrEmpty(processName)) return false;

                // Both sentinel names collapse into one name, so all unidentified writers in a
                // folder share a single counter.
                bool isUnknownProcess = processName == "unknown" || processName == "locked_process";

                if (isUnknownProcess)
                {
                    processName = "unknown_process";
                }

                string dir = Path.GetDirectoryName(filePath) ?? "";
                // The folder's hash is folded into the name, and the combined string is hashed
                // again below to form the int dictionary key.
                string processKey = $"{processName}_{dir.GetHashCode()}";

                lock (_processIOMonitor)
                {
                    // Length is read inside the lock. If the file is already gone it throws, and
                    // the outer handler logs the error.
                    FileInfo fileInfo = new FileInfo(filePath);
                    long fileSize = fileInfo.Length;

                    int requiredWrites, monitorSeconds;
                    long minFileSize;

                    // Unidentified writers are held to a stricter rule: 5 files of at least 1 MiB
                    // within 5 seconds. Named processes need files of at least 10 MiB within 10
                    // seconds.
                    if (isUnknownProcess)
                    {
                        requiredWrites = 5;
                        monitorSeconds = 5;
                        minFileSize = 1 * 1024 * 1024;
                    }
                    else
                    {
                        requiredWrites = 5;
                        monitorSeconds = 10;
                        minFileSize = 10 * 1024 * 1024;
                    }

                    // Files under the size floor return before touching the counter, so they
                    // neither count toward a hit nor reset the window.
                    if (fileSize < minFileSize)
                    {
                        return false;
                    }

                    // The key is an int hash of the string, so different process and folder pairs
                    // can share one entry, and it lives alongside the process-ID keys of the
                    // sampler.
                    int monitorKey = processKey.GetHashCode();

                    if (!_processIOMonitor.ContainsKey(monitorKey))
                    {
                        // The first large file seeds the entry with count 1 and never fires by
                        // itself.
                        _processIOMonitor[monitorKey] = (1, DateTime.Now, fileSize);
                        return false;
                    }

                    var (count, firstWrite, _) = _processIOMonitor[monitorKey];
                    int newCount = count + 1;
                    _processIOMonitor[monitorKey] = (newCount, firstWrite, fileSize);

                    TimeSpan elapsed = DateTime.Now - firstWrite;

                    // Example: an unidentified writer whose 5th file of 1 MiB or more lands 4 s
                    // after the first fires. A named process needs five files of 10 MiB or more
                    // within 10 s.
                    if (elapsed < TimeSpan.FromSeconds(monitorSeconds) && newCount >= requiredWrites)
                    {
                        string logProcessName = isUnknownProcess ? processName + " (unidentified)" : processName;
                        AddProtectLog($"Blocked high-frequency disk writes | Process: {logProcessName} | " +
                                     $"Files: {newCount} in {elapsed.TotalSeconds:F1}s | " +
                                     $"Threshold: {requiredWrites}/{monitorSeconds}s", LogLevel.Critical);

                        if (isUnknownProcess)
                        {
                            // With no name to stop by, the process that holds the triggering file
                            // is targeted instead.
                            KillFileOwnerProcess(filePath);
                        }
                        else
                        {
                            // A named process is stopped by name, which may end every process of
                            // that name.
                            KillProcessByName(processName);
                        }

                        _todayBlockCount++;
                        _totalBlockCount++;
                        UpdateGlobalStatus();

                        if (Config.ShowAlert)
                        {
                            ShowAlertPopup($"High-frequency disk writes blocked: {logProcessName}", false);
                        }

                        // Removing the entry after a hit means the next large file starts a fresh
                        // count.
                        _processIOMonitor.Remove(monitorKey);
                        return true;
                    }

                    // Between the end of the window and 30 s, large files are still counted but
                    // cannot fire. The first large file after 30 s removes the entry, and the one
                    // after that seeds a new count.
                    if (elapsed > TimeSpan.FromSeconds(30))
                    {
                        _processIOMonitor.Remove(monitorKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the event is treated as not blocked.
                AddProtectLog($"2.7 detection error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }
    }
}
