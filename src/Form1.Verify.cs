/*
 * Detects file encryption by measuring the byte entropy of file contents, watches command lines
 * and child processes for disk, service and script tools, and writes registry values and ACLs that
 * harden system settings. Every entry point first checks its switch under ProtectItems["System
 * Runtime Control"] and returns at once when that switch is off. A flagged file goes from
 * DetectHighEntropyEncryptedFile to QuarantineFileAsync, which filters system paths, to
 * QuarantineFile on a pool thread, which copies the file into Config.QuarantinePath and then
 * deletes the original in another task. A flagged command or child process goes to
 * SafeKillProcess, which escalates from closing the window to taskkill to Process.Kill. Blocks
 * raise the shared counters _todayBlockCount and _totalBlockCount and then call
 * UpdateGlobalStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;

namespace WinRansomProtect
{
    public partial class Form1
    {
        /// <summary>
        /// Returns Shannon entropy in bits per byte over data[0..len), so the result lies between 0
        /// and 8. It counts each byte value, then sums -p·log2(p) over the values that occur.
        /// Example: 8192 bytes of a single value give 0, and 8192 bytes holding each of the 256
        /// values 32 times give p = 1/256 per value and 8.0. With len 0 every count stays zero, so
        /// the second loop skips all values and 0 is returned without dividing. len must not exceed
        /// data.Length.
        /// </summary>
        private double CalculateEntropy(byte[] data, int len)
        {
            int[] freq = new int[256];
            for (int i = 0; i < len; i++)
                freq[data[i]]++;
            double entropy = 0;
            for (int i = 0; i < 256; i++)
            {
                // Values that never occur are skipped because log2(0) is negative infinity, and 0
                // times infinity would turn the whole sum into NaN.
                if (freq[i] == 0) continue;
                double p = (double)freq[i] / len;
                entropy -= p * Math.Log(p, 2);
            }
            return entropy;
        }
       
        private void ProtectHostsFileTampering()
        {
            /* 
             * 恶意篡改：防止篡改hosts
             * 作用：只读+系统+锁定权限
             */
            if (!ProtectItems["System Runtime Control"]["Prevent malicious Hosts file tampering"]) return;

            // Failures are swallowed, such as a missing hosts file or a process without rights to
            // change it, so the setting is then left as it was without any log entry.
            try
            {
                // 直接修改hosts文件属性 + 权限锁定，无需注册表
                string hostsPath = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");
                File.SetAttributes(hostsPath, FileAttributes.ReadOnly | FileAttributes.System);
                // /inheritance:r drops inherited entries, /grant:r replaces the grants with full
                // control for Administrators and SYSTEM, and /deny adds an explicit write deny for
                // Everyone. Windows checks explicit deny entries before grants, so later edits to
                // hosts need this deny entry removed first.
                RunCmd($@"icacls ""{hostsPath}"" /inheritance:r /grant:r Administrators:(F) SYSTEM:(F) /deny everyone:(W)", 60, true);
            }
            catch { }
        }
        /// <summary>
        /// Both registry writes go through RunCmd with the same arguments as the hosts lock. Any
        /// exception is swallowed.
        /// </summary>
        private void ProtectSystemTimeTampering()
        {
            if (!ProtectItems["System Runtime Control"]["Prevent malicious system time modification"]) return;

            try
            {
                // 将W32Time服务设为自动启动，并写入时区配置项
                RunCmd(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\W32Time"" /v Start /t REG_DWORD /d 2 /f", 60, true);
                // In the service Start value, 2 means automatic start. This second line writes a
                // fixed DWORD of 1 under the time zone key.
                RunCmd(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\TimeZoneInformation"" /v DisableDynamicDaylightTimeDisabled /t REG_DWORD /d 1 /f", 60, true);
            }
            catch { }

        }
        /// <summary>
        /// Writes 0 to both policy values under HKLM. Writing to HKLM needs an elevated process,
        /// and without it the exception is swallowed and nothing changes.
        /// </summary>
        private void ProtectSystemConfigTampering()
        {
            if (!ProtectItems["System Runtime Control"]["Protect critical system configuration from tampering"]) return;

            try
            {
                // 写入任务管理器、注册表工具的策略值（0 = 不禁用）
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                    "DisableTaskMgr", 0, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                    "DisableRegistryTools", 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }
        /// <summary>
        /// Returns true only after it has handed the file to QuarantineFileAsync. The checks run in
        /// order, cheapest first: the feature switch, IsPathTrusted, the extension list, the size
        /// range, the header signatures, an all-zero or all-0xFF header, and finally entropy above
        /// 7.2 over the first 8 KB. Any earlier filter ends the check with false.
        /// </summary>
        private bool DetectHighEntropyEncryptedFile(string path)
        {
            // 兜底检测：无规则匹配的加密/新型勒索检测
            if (!ProtectItems["System Runtime Control"]["Real-time intercept high-entropy encrypted suspicious files"]) return false;
            if (IsPathTrusted(path)) return false;

            try
            {
                // 1. 白名单：跳过常见媒体/压缩格式
                string ext = Path.GetExtension(path).ToLower();
                string[] normalExts = {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".ico", ".webp", ".svg",
            ".mp3", ".mp4", ".wav", ".avi", ".mkv", ".mov", ".flv", ".webm", ".wmv",
            ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz"
        };
                if (normalExts.Contains(ext)) return false;

                // 2. 大小过滤：跳过极小/超大文件
                FileInfo fi = new FileInfo(path);
                // The range is 4096 through 104,857,600 bytes (100 × 1024 × 1024) inclusive. A
                // file of exactly 4096 bytes is checked, and one byte under is not.
                if (fi.Length < 4096 || fi.Length > 100 * 1024 * 1024) return false;

                // 3. 文件头校验：跳过已知格式及全0/全FF文件
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] header = new byte[8];
                    // Read may return fewer than 8 bytes, so headerLength, not 8, bounds every
                    // test below.
                    int headerLength = fs.Read(header, 0, 8);
                    // With fewer than 4 bytes read, all signature and fill tests are skipped and
                    // the file goes straight to the entropy step.
                    if (headerLength >= 4)
                    {
                        // PNG/JPG/GIF/BMP/PDF/ZIP/RAR/Office/MP3/MP4 合法头
                        bool validHeader =
                            (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) || // PNG
                            (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF) || // JPG
                            (header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38) || // GIF
                            (header[0] == 0x42 && header[1] == 0x4D) || // BMP
                            (header[0] == 0x25 && header[1] == 0x50 && header[2] == 0x44 && header[3] == 0x46) || // PDF
                            (header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04) || // ZIP/Office/Docx
                            (header[0] == 0x52 && header[1] == 0x61 && header[2] == 0x72 && header[3] == 0x21) || // RAR
                            (header[0] == 0x37 && header[1] == 0x7A && header[2] == 0xBC && header[3] == 0xAF) || // 7Z
                            (header[0] == 0x49 && header[1] == 0x44 && header[2] == 0x33) || // MP3
                            (header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01 && header[3] == 0xBA) || // MPEG
                            (headerLength >= 8 && header[4] == 0x66 && header[5] == 0x74 && header[6] == 0x79 && header[7] == 0x70);    // MP4 ("ftyp" after the box size)
                        // A match on any one signature ends the check, whatever the rest of the
                        // file holds. The MP4 test alone needs all 8 bytes.
                        if (validHeader)
                        {
                            // This logs at Info level for every file with a known header, so each
                            // file passing the size filter with such a header adds one log line.
                            AddProtectLog($"Skipped entropy check for known file format: {Path.GetFileName(path)}", LogLevel.Info);
                            return false;
                        }
                        // 跳过全0/全FF的空文件/填充文件
                        bool allZero = true;
                        // Only the first headerLength bytes are tested, so a file whose first 8
                        // bytes are zero is skipped even if later bytes differ.
                        for (int i = 0; i < headerLength; i++) if (header[i] != 0x00) { allZero = false; break; }
                        if (allZero) return false;
                        bool allFF = true;
                        for (int i = 0; i < headerLength; i++) if (header[i] != 0xFF) { allFF = false; break; }
                        if (allFF) return false;
                    }
                }

                // 4. 读取前8KB做高熵检测
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The file is opened a second time, and the read starts again at offset 0, so
                    // the 8 header bytes are part of the entropy sample.
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    // Entropy is taken over the bytes actually read. A file at the 4096-byte
                    // minimum fills only half the buffer, and the unused tail is left out.
                    double entropy = CalculateEntropy(buffer, read);

                    // 7.2 bits out of a maximum of 8 is the cut-off. Example: bytes spread evenly
                    // over 128 values give exactly 7.0 and are not flagged, while well-encrypted
                    // output sits close to 8.0.
                    if (entropy > 7.2)
                    {
                        // QuarantineFileAsync returns at once and may still decline paths under
                        // the system or program folders, so true here means the file was flagged,
                        // not that it was moved.
                        QuarantineFileAsync(path);
                        AddProtectLog($"Blocked high-entropy encrypted file | File: {Path.GetFileName(path)} | Entropy: {entropy:F2}", LogLevel.Info);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step, such as the file vanishing between the two opens or
                // access being denied, is logged at Error and the method returns false.
                AddProtectLog($"DetectHighEntropyEncryptedFile error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }
        
        /// <summary>
        /// Returns true after killing every process whose command line contains cmd. format must
        /// appear as a whole word followed by a drive letter, or as Format-Volume. diskpart and
        /// fsutil match as plain substrings anywhere in cmd.
        /// </summary>
        private bool DetectDiskFormattingUnmounting(string cmd)
        {
            if (!ProtectItems["System Runtime Control"]["Block abnormal disk unmounting and formatting"]) return false;
            try
            {
                // The match uses a lowercased copy, but KillProcessByCmd is passed the original
                // cmd, so the process search uses the original casing.
                string lower = cmd.ToLower();
                // 检测格式化、卸载、diskpart、fsutil等破坏命令
                // format counts as the command run on a drive (or Format-Volume), not as part of a word;
                // chkdsk counts only with a switch that fixes or dismounts, not as a read-only check
                if (System.Text.RegularExpressions.Regex.IsMatch(lower, @"\bformat(\.com|\.exe)?""?\s+[a-z]:|\bformat-volume\b") ||
                    lower.Contains("diskpart") || lower.Contains("fsutil") ||
                    (lower.Contains("chkdsk") && System.Text.RegularExpressions.Regex.IsMatch(lower, @"\s/[frxb]\b")))
                {
                    // Examples traced through the test: "format d: /q" and "\"format.com\" e:"
                    // match, "reformat d:" does not because \b needs a non-word character before
                    // "format", "chkdsk c: /f" matches, and "chkdsk c:" does not.
                    KillProcessByCmd(cmd);
                    AddProtectLog("Blocked disk formatting/unmounting | Command: " + cmd, LogLevel.Critical);
                    // The counters are raised with plain increments here, while QuarantineFile
                    // uses Interlocked on the same fields.
                    _todayBlockCount++;
                    _totalBlockCount++;
                    UpdateGlobalStatus();
                    if (Config.ShowAlert) ShowAlertPopup("Disk formatting/unmounting blocked", false);
                    return true;
                }
            }
            catch (Exception ex) { AddProtectLog("4.6 detection error: " + ex.Message, LogLevel.Error); }
            return false;
        }

        /// <summary>
        /// Matches literal substrings of the lowercased command. "net stop spooler" matches, while
        /// "net  stop spooler" with two spaces does not. Any match kills the processes whose
        /// command lines contain cmd, counts the block and shows the alert if Config.ShowAlert is
        /// set.
        /// </summary>
        private bool DetectServiceDisabling(string cmd)
        {
            if (!ProtectItems["System Runtime Control"]["Real-time block malicious system service disabling"]) return false;
            try
            {
                string lower = cmd.ToLower();
                // 检测禁用关键系统服务的命令
                if (lower.Contains("sc stop") || lower.Contains("net stop") || lower.Contains("service disable"))
                {
                    KillProcessByCmd(cmd);
                    AddProtectLog("Blocked system service disabling | Command: " + cmd, LogLevel.Critical);
                    _todayBlockCount++;
                    _totalBlockCount++;
                    UpdateGlobalStatus();
                    if (Config.ShowAlert) ShowAlertPopup("System service disabling blocked", false);
                    return true;
                }
            }
            catch (Exception ex) { AddProtectLog("4.7 detection error: " + ex.Message, LogLevel.Error); }
            return false;
        }
        /// <summary>
        /// Writes DisableSR = 0 and DisableConfig = 1 under the SystemRestore key.
        /// Registry.SetValue creates the key if it is missing. The pair is written in order, so a
        /// failure on the first write skips the second.
        /// </summary>
        private void BlockSystemRestorePointDeletion()
        {
            if (!ProtectItems["System Runtime Control"]["Block malicious system restore point deletion"]) return;
            try
            {
                // 保持系统还原开启，禁止修改其配置
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore",
                    "DisableSR", 0, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore",
                    "DisableConfig", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }
        /// <summary>
        /// Three separate inner try blocks let each group run even when an earlier one throws. The
        /// outer catch only guards against anything that escapes them.
        /// </summary>
        private void ProtectDriveLetterPartitionPermissions()
        {
            if (!ProtectItems["System Runtime Control"]["Prevent drive letter and partition permission malicious modification"]) return;
            try
            {
                // 锁定系统盘盘符
                try
                {
                    // The root keeps its backslash ("C:" alone would name the current folder of C:),
                    // and only Everyone's grants are removed, not the deny just added
                    string systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
                    // Example: a SystemDirectory of C:\Windows\System32 gives a root of "C:\",
                    // which is trimmed to "C:" and then rebuilt as "C:\" in the commands.
                    string driveStr = systemDrive.TrimEnd('\\');
                    RunCmd($@"icacls {driveStr}\ /deny Everyone:(W)", 60, true);
                    RunCmd($@"icacls {driveStr}\ /remove:g Everyone", 60, true);
                }
                catch { }

                // 禁止普通用户格式化磁盘
                try
                {
                    // Values under HKCU affect only the account this process runs as, and values
                    // under HKLM need elevation. One failed write skips every later write in this
                    // block.
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "NoFormatTask", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "NoFormatTask", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "NoManageMyComputerVerb", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "NoManageMyComputerVerb", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System",
                        "DisableDiskManagement", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "NoDiskManagement", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\DiskQuota",
                        "Enable", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\BackupRestore",
                        "DisableDelete", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
                catch { }

                // 锁定磁盘管理与分区工具权限
                try
                {
                    // The .msc entries are console files, not programs, and icacls and
                    // SetAttributes apply to them all the same.
                    string[] toolList = {
                "diskpart.exe", "format.com", "fsutil.exe", "chkdsk.exe", "defrag.exe",
                "cleanmgr.exe", "diskmgmt.msc", "compmgmt.msc"
            };
                    string sys64 = Environment.SystemDirectory;
                    // On 64-bit Windows SystemX86 is the SysWOW64 folder. On 32-bit Windows it is
                    // the same folder as SystemDirectory, so each tool there is processed twice.
                    string sys32 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86);
                    foreach (string tool in toolList)
                    {
                        string file64 = Path.Combine(sys64, tool);
                        if (File.Exists(file64))
                        {
                            // "2>nul" discards icacls error output. The attribute change is
                            // wrapped on its own so that a failure on one file does not stop the
                            // loop.
                            RunCmd($@"icacls ""{file64}"" /deny Everyone:(W) 2>nul", 60, true);
                            try { File.SetAttributes(file64, FileAttributes.ReadOnly | FileAttributes.System); } catch { }
                        }
                        if (Directory.Exists(sys32))
                        {
                            string file32 = Path.Combine(sys32, tool);
                            if (File.Exists(file32))
                            {
                                RunCmd($@"icacls ""{file32}"" /deny Everyone:(W) 2>nul", 60, true);
                                try { File.SetAttributes(file32, FileAttributes.ReadOnly | FileAttributes.System); } catch { }
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }

        }
        /// <summary>
        /// Writes RestrictAuthorMode = 1 and DisableGroupPolicy = 1 under HKCU, so they apply to
        /// the current account only. Any failure is swallowed.
        /// </summary>
        private void ProtectGroupPolicyTampering()
        {
            if (!ProtectItems["System Runtime Control"]["Prevent Group Policy critical configuration tampering"]) return;

            try
            {
                // 限制MMC作者模式，并写入组策略限制项
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\MMC", "RestrictAuthorMode", 1, Microsoft.Win32.RegistryValueKind.DWord);
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\Group Policy", "DisableGroupPolicy", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        // 隔离文件
        private void QuarantineFile(string path)
        {
            // Runs on a pool thread started by QuarantineFileAsync. It copies the file into
            // Config.QuarantinePath, and only after a complete copy does it delete the original in
            // a second task. Only the missing-file exit and the outer catch remove path from
            // _processingFiles here, under _fileProcessLock.
            try
            {
                if (!File.Exists(path))
                {
                    lock (_fileProcessLock) { _processingFiles.Remove(path); }
                    return;
                }

                // 拦截计数统计
                System.Threading.Interlocked.Increment(ref _todayBlockCount);
                System.Threading.Interlocked.Increment(ref _totalBlockCount);
                UpdateGlobalStatus();
                SaveStats();

                string fileName = Path.GetFileName(path);
                string quarantineDir = Config.QuarantinePath;
                if (!Directory.Exists(quarantineDir)) Directory.CreateDirectory(quarantineDir);

                // The prefix is the current local time down to milliseconds, so files with the
                // same name from different folders get distinct names unless they arrive in the
                // same millisecond. FileMode.Create would overwrite an existing name.
                string uniqueName = $"{DateTime.Now:yyyyMMddHHmmssfff}_{fileName}";
                string quarantinePath = Path.Combine(quarantineDir, uniqueName);

                // This fixed half-second delay blocks the pool thread before the first copy
                // attempt.
                System.Threading.Thread.Sleep(500);

                bool copySuccess = false;
                // Up to 5 attempts, with a 200 ms pause after each IOException or
                // UnauthorizedAccessException. Worst case is about 0.5 + 5 × 0.2 = 1.5 s. Any
                // other exception type goes to the outer catch, and the retries stop there.
                for (int retry = 0; retry < 5; retry++)
                {
                    try
                    {
                        // FileShare.ReadWrite lets the copy open a file that another process still
                        // has open for writing. FileMode.Create lets a retry overwrite a partial
                        // copy left by a failed attempt.
                        using (FileStream inStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (FileStream outStream = new FileStream(quarantinePath, FileMode.Create, FileAccess.Write))
                        {
                            inStream.CopyTo(outStream);
                        }
                        copySuccess = true;
                        break;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }

                if (copySuccess)
                {
                    string deletePath = path;
                    // Deletion runs in its own task so that the alert and log below do not wait
                    // for it. They are issued before the delete has finished or even been tried.
                    Task.Run(() =>
                    {
                        try
                        {
                            bool deleted = false;
                            try
                            {
                                // The first try sends the file to the Recycle Bin, which leaves it
                                // restorable from there. OnlyErrorDialogs may show an error dialog
                                // if that fails.
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(deletePath,
                                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                                deleted = true;
                            }
                            catch { }
                            if (!deleted)
                            {
                                // The fallback clears attributes such as read-only before each of
                                // 3 direct deletes, pausing 200 ms after each failure.
                                for (int j = 0; j < 3; j++)
                                {
                                    try
                                    {
                                        File.SetAttributes(deletePath, FileAttributes.Normal);
                                        File.Delete(deletePath);
                                        deleted = true;
                                        break;
                                    }
                                    catch { System.Threading.Thread.Sleep(200); }
                                }
                            }
                            if (!deleted)
                            {
                                try
                                {
                                    // 路径经环境变量传入，避免文件名中的%等字符被cmd再次解析
                                    var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c del /f /q \"%RP_DELETE_TARGET%\"")
                                    {
                                        CreateNoWindow = true,
                                        UseShellExecute = false
                                    };
                                    psi.EnvironmentVariables["RP_DELETE_TARGET"] = deletePath;
                                    using (var p = System.Diagnostics.Process.Start(psi))
                                    {
                                        // Waits at most 3 s for cmd to finish, and the result is
                                        // not checked.
                                        p.WaitForExit(3000);
                                    }
                                }
                                catch { }
                            }
                            // The shell refresh runs whether or not any delete step succeeded.
                            RefreshExplorer();
                        }
                        catch { }
                    });

                    if (Config.ShowAlert) ShowAlertPopup("Ransomware - Blocked: " + fileName, false);
                    AddProtectLog("Ransomware - Blocked: " + fileName + " (quarantined)", LogLevel.Critical);
                }
                else
                {
                    AddProtectLog("File could not be quarantined (in use): " + fileName, LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                // This path logs at Info level and frees path in _processingFiles so the file can
                // be handled again.
                AddProtectLog("QuarantineFile error: " + ex.Message, LogLevel.Info);
                lock (_fileProcessLock) { _processingFiles.Remove(path); }
            }
        }
        /// <summary>
        /// Returns right away. Files under the system, Windows or Program Files folders are skipped
        /// with a log entry, and anything else is quarantined on a pool thread. If the folder
        /// lookup throws, the file is skipped instead of quarantined.
        /// </summary>
        private void QuarantineFileAsync(string path)
        {
            try
            {
                string sysDir = Environment.SystemDirectory.ToLower();
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower();
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower();
                string normalized = path.ToLower();
                // The comparison is a lowercased prefix test. Example: "C:\Windows\Temp\a.docx"
                // starts with "c:\windows" and is skipped. The d != "" guard matters because
                // GetFolderPath returns an empty string for a folder that does not exist, and
                // every path starts with "".
                if (new[] { sysDir, winDir, pf, pf86 }.Any(d => d != "" && normalized.StartsWith(d)))
                {
                    AddProtectLog($"[Quarantine-DEBUG] Skipped system file: {Path.GetFileName(path)}", LogLevel.Info);
                    return;
                }
            }
            catch { AddProtectLog($"Skipped quarantining file (path check failed)", LogLevel.Warning); return; }

            AddProtectLog($"[Quarantine-DEBUG] Starting quarantine: {path}", LogLevel.Info);
            // Nothing waits on this task, and QuarantineFile handles its own exceptions.
            Task.Run(() => QuarantineFile(path));
        }
        /// <summary>
        /// Asks the shell to refresh so that a deleted original disappears from the desktop and
        /// open folders. FindWindow returns only the first window of a class, so only one Explorer
        /// window receives the refresh command.
        /// </summary>
        private void RefreshExplorer()
        {
            try
            {
                // 通知Shell刷新文件关联
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);

                // 刷新桌面
                IntPtr desktop = FindWindow("Progman", null);
                if (desktop != IntPtr.Zero)
                {
                    SendMessage(desktop, 0x0111, (IntPtr)29698, IntPtr.Zero); // WM_COMMAND, refresh
                }

                // 刷新资源管理器窗口
                IntPtr explorer = FindWindow("CabinetWClass", null);
                if (explorer != IntPtr.Zero)
                {
                    SendMessage(explorer, 0x0111, (IntPtr)29698, IntPtr.Zero);
                }
            }
            catch { }
        }

        /// <summary>
        /// Scans every running process and kills, with its direct children, each one whose command
        /// line contains cmd as an exact, case-sensitive substring. Processes named in the skip
        /// list are never touched. A failure on one process is swallowed and the scan moves on.
        /// </summary>
        private void KillProcessByCmd(string cmd)
        {
            try
            {
                var processes = System.Diagnostics.Process.GetProcesses();
                foreach (var p in processes)
                {
                    try
                    {
                        // ProcessName has no ".exe", which is why the skip list holds bare names.
                        string name = p.ProcessName.ToLower();
                        // 跳过系统关键进程和UI进程
                        if (new[] { "explorer", "svchost", "services", "lsass", "winlogon", "csrss", "dwm", "spoolsv", "ctfmon", "sogouime", "taskmgr", "notepad", "mspaint", "calc", "conhost" }.Contains(name))
                            continue;

                        string commandLine = GetProcessCommandLine(p.Id);
                        // 如果进程命令行包含触发检测的关键命令，则杀死
                        if (!string.IsNullOrEmpty(commandLine) && commandLine.Contains(cmd))
                        {
                            // 传入true，递归杀死进程树
                            SafeKillProcess(p, killTree: true);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Ends a process in escalating steps: WM_CLOSE to the main window with a 5 s wait, then
        /// CloseMainWindow with a 3 s wait, then taskkill /F with a 1 s pause, then Process.Kill.
        /// It returns as soon as a step sees the process exit. Nothing happens while _isRunning is
        /// false.
        /// </summary>
        private void SafeKillProcess(System.Diagnostics.Process process, bool killTree = true)
        {
            if (!_isRunning) return;
            if (process == null || process.HasExited) return;
            try
            {
                if (process == null || process.HasExited) return;

                string processName = process.ProcessName;
                int pid = process.Id;

                // 第一步：递归杀死所有子进程
                if (killTree)
                {
                    // Children are killed with killTree false, so only direct children are reached
                    // and grandchildren are left alone. This happens before the system-process
                    // test below, so children of a protected core process are still ended.
                    var childPids = GetChildProcessIds(pid);
                    foreach (var childPid in childPids)
                    {
                        try
                        {
                            using var child = System.Diagnostics.Process.GetProcessById(childPid);
                            if (child != null && !child.HasExited)
                                SafeKillProcess(child, false);
                        }
                        catch (ArgumentException) { }
                        catch (Exception) { }
                    }
                }

                // 第二步：检查是否是系统核心进程，跳过它们
                try
                {
                    // Reading MainModule can throw, for example on a protected process. The catch
                    // then skips this test and termination goes on.
                    string path = process.MainModule?.FileName?.ToLower() ?? "";
                    string sysDir = Environment.SystemDirectory.ToLower();
                    // A process is spared only when its file lies under the system directory and
                    // its name is also in IsSystemCoreProcess's list.
                    if (!string.IsNullOrEmpty(path) && sysDir.Length > 0 && path.StartsWith(sysDir) && IsSystemCoreProcess(processName))
                    {
                        AddProtectLog($"Skipped system process: {processName} (PID:{pid})", LogLevel.Debug);
                        return;
                    }
                }
                catch { }

                // 第三步：最优雅关闭（发送退出消息）
                try
                {
                    // Processes without a main window skip both window steps and go straight to
                    // taskkill.
                    if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                    {
                        SendMessage(process.MainWindowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        // SendMessage waits for the window to handle WM_CLOSE, and then up to 5 s
                        // are allowed for the process to exit.
                        if (process.WaitForExit(5000))
                        {
                            AddProtectLog($"Process safely closed: {processName} (PID:{pid})", LogLevel.Critical);
                            return;
                        }
                    }
                }
                catch { }

                // 第四步：优雅关闭窗口
                try
                {
                    if (!process.HasExited && process.CloseMainWindow() && process.WaitForExit(3000))
                    {
                        AddProtectLog($"Process closed: {processName} (PID:{pid})", LogLevel.Critical);
                        return;
                    }
                }
                catch { }

                // 第五步：taskkill（温和强制）
                try
                {
                    if (!process.HasExited)
                    {
                        // 使用 /PID 避免误杀, 但不用 /T 除非确实需要子进程树
                        RunCmd($"taskkill /F /PID {pid}", 60, false);
                        System.Threading.Thread.Sleep(1000);
                        // taskkill runs as a separate process, so exit is checked once after a
                        // fixed 1 s pause.
                        if (process.HasExited)
                        {
                            AddProtectLog($"Process terminated: {processName} (PID:{pid})", LogLevel.Critical);
                            return;
                        }
                    }
                }
                catch { }

                // 第六步：最后手段
                if (!process.HasExited)
                {
                    process.Kill();
                    AddProtectLog($"Process forcibly terminated: {processName} (PID:{pid})", LogLevel.Critical);
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape the steps, such as HasExited throwing on a process that
                // cannot be opened, are logged at Info and the process may keep running.
                AddProtectLog($"Process termination exception: {ex.Message}", LogLevel.Info);
            }
        }
        // 获取直接子进程ID
        private List<int> GetChildProcessIds(int parentPid)
        {
            // Returns the IDs of direct children found through a WMI query on ParentProcessId. Any
            // query failure yields an empty list, so the caller then kills only the parent.
            var childPids = new List<int>();
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId={parentPid}"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        int pid = Convert.ToInt32(obj["ProcessId"]);
                        childPids.Add(pid);
                    }
                }
            }
            catch (Exception)
            {

            }
            return childPids;
        }

        /// <summary>
        /// Compares against bare names as Process.ProcessName gives them, ignoring case. A null or
        /// empty name is never treated as core.
        /// </summary>
        private bool IsSystemCoreProcess(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return new[] { "smss", "csrss", "wininit", "services", "lsass", "winlogon", "system", "idle" }
                .Contains(name.ToLower());
        }
        /// <summary>
        /// Returns true at once for any executable under the system directory. Otherwise the file
        /// name must be in the list, and its Authenticode certificate must build a trusted chain
        /// and name the platform vendor in its issuer. An unsigned file throws in
        /// CreateFromSignedFile and falls to the catch.
        /// </summary>
        private bool IsMicrosoftSignedProcess(int pid)
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    string path = process.MainModule?.FileName ?? "";
                    if (string.IsNullOrEmpty(path)) return false;
                    string sysDir = Environment.SystemDirectory;
                    if (sysDir.Length > 0 && path.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase)) return true;
                    string name = Path.GetFileNameWithoutExtension(path).ToLower();
                    string[] criticalSystemProcesses = {
                "svchost", "explorer", "powershell", "cmd", "wscript", "cscript",
                "mshta", "rundll32", "regsvr32", "taskkill", "net", "sc", "wmic",
                "taskmgr", "notepad", "mspaint", "calc", "conhost", "ctfmon", "dwm", "spoolsv"
            };
                    if (criticalSystemProcesses.Contains(name))
                    {
                        try
                        {
                            var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                            // The certificate must chain up to a trusted root before its issuer counts
                            using var certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
                            using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                            // X509Chain checks revocation online by default, so this call may wait
                            // on network access. A chain that fails to build returns false before
                            // the issuer is read.
                            if (!chain.Build(certificate2)) return false;
                            string issuer = cert.Issuer.ToLower();
                            return issuer.Contains("microsoft") || issuer.Contains("microsoft corporation");
                        }
                        catch
                        {
                            return sysDir.Length > 0 && path.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Needs the process's executable to carry an Authenticode certificate whose chain builds.
        /// Then either its file name is in the list or its issuer contains one of the listed names.
        /// An unsigned file or a failed chain returns false even for a listed name.
        /// </summary>
        private bool IsTrustedVendorProcess(int pid)
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    string path = process.MainModule?.FileName ?? "";
                    if (string.IsNullOrEmpty(path)) return false;
                    // Example: "C:\Apps\Code.exe" becomes "code". Repeated names in the list do
                    // not change the Contains result.
                    string name = Path.GetFileNameWithoutExtension(path).ToLower();
                    string[] trustedVendors = {
                "chrome", "firefox", "msedge", "opera", "brave", "qqbrowser", "360se", "sogouexplorer",
                "winword", "excel", "powerpnt", "outlook", "onenote", "wps", "et", "wpp", "wpspdf", "kswebview",
                "code", "devenv", "idea64", "rider64", "pycharm64", "webstorm64", "clion64", "goland64",
                "photoshop", "illustrator", "coreldrw", "autocad", "sketchup", "blender", "figma", "xd",
                "vmware", "virtualbox", "docker", "docker desktop",
                "teams", "slack", "zoom", "discord", "wechat", "wxwork", "dingtalk", "feishu", "lark",
                "git", "node", "npm", "yarn", "python", "java", "javaw",
                "steam", "steamwebhelper", "epicgames", "egl", "battle.net",
                "discord", "slack", "teams", "zoom", "skype", "onedrive", "googledrive", "dropbox", "icloud", "qbittorrent",
                "utorrent", "transmission", "obs64", "obs32", "blender", "davinciresolve",
                "vscode", "pycharm", "webstorm", "intellij", "androidstudio"
            };
                    // A listed name is trusted only with a valid signature, as a listed issuer is
                    bool trustedName = trustedVendors.Contains(name);
                    try
                    {
                        var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                        // The certificate must chain up to a trusted root before its issuer counts
                        using var certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
                        using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                        if (!chain.Build(certificate2)) return false;
                        string issuer = cert.Issuer.ToLower();

                        // 常见正规发行商
                        string[] trustedIssuers = { "google", "mozilla", "adobe", "oracle", "vmware", "intel",
                "nvidia", "amd", "github", "jetbrains", "autodesk", "apache", "mysql", "postgresql",
                "tencent", "alibaba", "baidu", "sogou", "kingsoft" };
                        // The issuer test is a substring match on the lowercased issuer
                        // distinguished name.
                        return trustedName || trustedIssuers.Any(i => issuer.Contains(i));
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Looks at every direct child of parentPid. Each child whose WMI Name is one of the listed
        /// script, shell or system tools is logged as critical, then killed together with its own
        /// direct children. The counters go up once per child that was still running, and query
        /// failures are swallowed.
        /// </summary>
        private void CheckForSuspiciousChildProcess(int parentPid)
        {
            /* 
             * 恶意篡改：监控进程
             * 作用：检查指定进程的子进程，若派生出 cmd/powershell/wscript 等可疑进程则终止并计数。
             */
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT ProcessId, Name, CommandLine FROM Win32_Process WHERE ParentProcessId={parentPid}"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        // WMI's Name keeps the ".exe" suffix, unlike Process.ProcessName, which is
                        // why this list differs in form from the others.
                        string childName = obj["Name"]?.ToString()?.ToLower() ?? "";
                        string childCmd = obj["CommandLine"]?.ToString() ?? "";

                        if (new[] { "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
                            "mshta.exe", "rundll32.exe", "regsvr32.exe", "vssadmin.exe", "bcdedit.exe", "wmic.exe" }
                            .Contains(childName))
                        {
                            int childPid = Convert.ToInt32(obj["ProcessId"]);
                            AddProtectLog($"🔴 CRITICAL: System process (PID:{parentPid}) created suspicious child: {childName} | Command: {childCmd}", LogLevel.Critical);
                            try
                            {
                                var childProc = System.Diagnostics.Process.GetProcessById(childPid);
                                // A child that has already exited is logged above but neither
                                // killed nor counted.
                                if (childProc != null && !childProc.HasExited)
                                {
                                    SafeKillProcess(childProc, true);
                                    _todayBlockCount++;
                                    _totalBlockCount++;
                                    UpdateGlobalStatus();
                                    if (Config.ShowAlert) ShowAlertPopup("Malicious child process blocked: " + childName, false);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
