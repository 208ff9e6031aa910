/*
 * Sets up the form's data and its startup sequence. It holds the two rule tables, the shared
 * per-behaviour collections and their lock objects, and the UI colours. The constructor settles
 * the data folder and file paths first, then loads config, license, stats, history and logs, and
 * only then builds the pages, so every page can read the loaded settings. The rest is a set of
 * helpers used across the form: XML and stats persistence, the run-time and status refresh, the
 * trial-license display, Trusted Zone matching, feeding one file through both file-event chains,
 * and the critical-process flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        #region 数据、集合与锁
        /// <summary>
        /// Each group name and rule text is a dictionary key, so a detector must spell it exactly
        /// or the lookup throws KeyNotFoundException. The four groups hold 6, 8, 8 and 10 rules,
        /// and Items starts every one unchecked.
        /// </summary>
        private Dictionary<string, Dictionary<string, bool>> _protectItems = new Dictionary<string, Dictionary<string, bool>>
        {
            ["Ransomware Signature Detection"] = Items("Block common ransomware encryption extensions", "Identify malicious signature strings in ransomware",
                "Block ransomware ransom notes", "Identify malware disguised as system programs", "Detect bundled malicious compressed packages",
                "Block high-risk malicious scripts (PS1/VBS/JS)"),
            ["File Encryption Behavior Protection"] = Items("Block cross-host batch file encryption in shared directories",
                "Priority protect Desktop/Documents/Downloads directories", "Block mass file encryption in short time",
                "Block batch rename and batch delete of documents", "Monitor abnormal batch hidden file generation",
                "Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)",
                "Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)",
                "Block programs locking a large number of files (may cause false positives, enable cautiously)"),
            ["Malicious Process Behavior Blocking"] = Items("Block malicious system backup deletion commands", "Block suspicious script file execution",
                "Block WMIC remote command lateral movement", "Block malicious invocation of system tools",
                "Block PowerShell/CMD malicious parameter execution", "Block malicious creation/modification of scheduled tasks",
                "Block suspicious DLL injection into process memory (may cause false positives, enable cautiously)",
                "Block remote injection and process parasitism (may cause false positives, enable cautiously)"),
            ["System Runtime Control"] = Items("Protect volume shadow copies from malicious deletion", "Real-time intercept high-entropy encrypted suspicious files",
                "Prevent malicious Hosts file tampering", "Prevent malicious system time modification", "Protect critical system configuration from tampering",
                "Block abnormal disk unmounting and formatting", "Real-time block malicious system service disabling",
                "Block malicious system restore point deletion", "Prevent drive letter and partition permission malicious modification",
                "Prevent Group Policy critical configuration tampering")
        };
        /// <summary>
        /// The hardening list uses the same layout as the protection list: five groups (7, 6, 10, 5
        /// and 4 items), all starting unchecked until settings or the UI turn them on.
        /// </summary>
        private Dictionary<string, Dictionary<string, bool>> _hardenItems = new Dictionary<string, Dictionary<string, bool>>
        {
            ["Network Security"] = Items("Block high-risk port 445 (SMB ransomware entry)", "Block high-risk ports 135/139 (network vulnerabilities)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", "Disable LLMNR protocol (prevent internal network hijacking)",
                "Disable anonymous access to network shared folders", "Disable NetBIOS over TCP/IP", "Disable default system shares C$/ADMIN$"),
            ["Service Hardening"] = Items("Disable Remote Registry (prevent remote tampering)", "Disable Telnet Service (high-risk remote tool)",
                "Disable Windows Remote Assistance", "Disable Windows Script Host (WSH)", "Disable UPnP (prevent internal network scanning)",
                "Disable System Diagnostic Tracking Service"),
            ["System Hardening"] = Items("Harden critical registry key permissions", "Lock system time (prevent time tampering attacks)",
                "Disable Guest account", "Enable security audit policy", "Disable USB/CD-ROM AutoRun", "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization", "Enable Control Flow Guard (CFG)", "Enable SEHOP structured exception handling protection",
                "Disable anonymous SAM account enumeration"),
            ["Account Policy"] = Items("Enable UAC (prevent privilege escalation)", "Restrict PowerShell execution policy (RemoteSigned)",
                "Restrict anonymous CMD command line invocation", "Enable password complexity security policy",
                "Enable 5-minute auto lock screen (prevent unattended access)"),
            ["Permission Management"] = Items("Prevent regular users from modifying Hosts file", "Prevent writing to startup directory",
                "Lock critical system files against tampering", "Lock backup directory against deletion")
        };
        /// <summary>
        /// Expand state covers all nine group names from both tables, and every group starts
        /// expanded. A new group added to either table needs its name here, or a lookup by that
        /// name fails.
        /// </summary>
        private Dictionary<string, bool> _menuExpandState = new[] { "Ransomware Signature Detection", "File Encryption Behavior Protection",
            "Malicious Process Behavior Blocking", "System Runtime Control", "Network Security", "Service Hardening", "System Hardening",
            "Account Policy", "Permission Management" }.ToDictionary(g => g, g => true);

        private List<CheckBox> _protectChecks = new List<CheckBox>();
        private List<CheckBox> _hardenChecks = new List<CheckBox>();
        private List<FileSystemWatcher> _fileWatchers = new List<FileSystemWatcher>();
        private List<HardenRecord> _hardenHistory = new List<HardenRecord>();
        private Dictionary<string, HardenRecord> _pendingRecords = new Dictionary<string, HardenRecord>();
        private List<LogEntry> _logEntries = new List<LogEntry>();
        private Dictionary<string, (int Count, DateTime FirstOccurrence, LogLevel Level)> _logAggregationCache = new Dictionary<string, (int Count, DateTime FirstOccurrence, LogLevel Level)>();
        private Dictionary<string, (int, DateTime)> _fileBatchBehavior = new Dictionary<string, (int, DateTime)>();
        private Dictionary<string, (int, DateTime)> _fileRenameBehavior = new Dictionary<string, (int, DateTime)>();
        private Dictionary<string, (int, DateTime)> _fileHiddenBehavior = new Dictionary<string, (int, DateTime)>();
        private Dictionary<string, (int, DateTime)> _fileLockBehavior = new Dictionary<string, (int, DateTime)>();
        private Dictionary<string, (int, DateTime)> _cloudBatchBehavior = new Dictionary<string, (int, DateTime)>();
        /// <summary>
        /// Keyed by PID. CheckForAbnormalFileAccess seeds a missing PID with (1, now, 0) while
        /// holding a lock on this dictionary itself, so any other writer has to lock the same
        /// object.
        /// </summary>
        private Dictionary<int, (int, DateTime, long)> _processIOMonitor = new Dictionary<int, (int, DateTime, long)>();
        private Dictionary<string, (int, DateTime)> _encryptBehavior = new Dictionary<string, (int, DateTime)>();
        private HashSet<string> _processingFiles = new HashSet<string>();
        private Dictionary<string, DateTime> _fileQueryCache = new Dictionary<string, DateTime>();
        /// <summary>
        /// All entries are lowercase with a leading dot, and HashSet's default comparer is
        /// case-sensitive. A caller has to lowercase an extension before testing it, or ".LOCKY" is
        /// missed.
        /// </summary>
        private HashSet<string> _ransomExts = new HashSet<string> { ".locky", ".zepto", ".cerber", ".crypt", ".crypted", ".encrypted", ".enc",
            ".locked", ".wncry", ".wnry", ".wcry", ".crab", ".gdcb", ".ryk", ".ryuk", ".lockbit", ".conti", ".revil", ".sodinokibi",
            ".phobos", ".dharma", ".djvu", ".stop", ".cry", ".crysis", ".onion", ".petya", ".maze", ".hive", ".blackcat" };
        /// <summary>
        /// Starting at DateTime.MinValue makes any elapsed-time comparison against this field find
        /// it long past.
        /// </summary>
        private DateTime _lastNetworkDriveCheck = DateTime.MinValue;
        private readonly string _commonDataDir;
        /// <summary>
        /// Captured once at construction, so later comparisons against this process use a fixed
        /// name and path.
        /// </summary>
        private readonly string _selfProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        private readonly string _selfProcessPath = Application.ExecutablePath;
        /// <summary>
        /// Each shared collection has its own lock object, so log writing, debug writing, file
        /// processing, the query cache, file events and process creation do not block one another.
        /// </summary>
        private readonly object _logLock = new object();
        private readonly object _debugLock = new object();
        private readonly object _fileProcessLock = new object();
        private readonly object _queryCacheLock = new object();
        private readonly object _fileEventLock = new object();
        private readonly object _processCreationLock = new object();

        /// <summary>
        /// Lowercase like the ransom extensions, so the same lowercasing rule applies to lookups
        /// here.
        /// </summary>
        private static readonly HashSet<string> PROTECTED_DOCUMENT_EXTS = new HashSet<string> { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
            ".pdf", ".txt", ".rtf", ".csv", ".odt", ".ods", ".jpg", ".jpeg", ".png", ".bmp", ".psd", ".zip", ".rar", ".7z", ".bak", ".sql", ".mdb" };
        private static readonly Color COLOR_BG = Color.FromArgb(248, 249, 251);
        private static readonly Color COLOR_CARD = Color.White;
        private static readonly Color COLOR_NAV_NORMAL = Color.FromArgb(32, 42, 58);
        private static readonly Color COLOR_NAV_ACTIVE = Color.FromArgb(0, 120, 215);
        private static readonly Color COLOR_BTN_SUCCESS = Color.FromArgb(30, 180, 140);
        private static readonly Color COLOR_BTN_DANGER = Color.FromArgb(220, 80, 80);
        private static readonly Color COLOR_BTN_INFO = Color.FromArgb(0, 120, 215);

        /// <summary>
        /// Every rule maps to false. ToDictionary throws ArgumentException on a repeated name,
        /// which would fail construction of the form.
        /// </summary>
        private static Dictionary<string, bool> Items(params string[] names) => names.ToDictionary(n => n, n => false);
        #endregion

        public Form1()
        {
            // 数据目录：配置、授权、统计、历史与日志
            _commonDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_NAME);
            // Runs outside any try, so a folder that cannot be created stops the form from being
            // constructed. An existing folder is left as it is.
            Directory.CreateDirectory(_commonDataDir);
            _configFile = Path.Combine(_commonDataDir, "config.xml");
            _licenseFile = Path.Combine(_commonDataDir, "license.xml");
            _statFile = Path.Combine(_commonDataDir, "stats.dat");
            _historyFile = Path.Combine(_commonDataDir, "harden_history.xml");
            _protectLogFile = Path.Combine(_commonDataDir, "protect.log");
            _hardenLogFile = Path.Combine(_commonDataDir, "harden.log");
            // The handle is kept open with FileShare.None for the life of the form and released by
            // UnlockDataDirectory. If opening fails, the field stays null and startup continues.
            try { _directoryLockFile = new FileStream(Path.Combine(_commonDataDir, LOCK_FILE_NAME), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch { }

            // Settings load before the UI is built. A missing or unreadable file yields default
            // objects from LoadXml instead of an exception.
            Config = LoadXml<AppConfig>(_configFile);
            License = LoadXml<LicenseConfig>(_licenseFile);
            LoadStats();
            LoadHistory();
            LoadLogsFromFile();

            // Window chrome is fixed-size and centred, and MyInitializeComponent runs before the
            // Init* page builders that add controls to its panels.
            Text = $"{APP_NAME} {APP_VERSION} - {APP_SUBTITLE}";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            MyInitializeComponent();
            InitTopPanel();
            InitProtectPage();
            InitHardenPage();
            InitLogPage();
            InitSettingPage();
            InitAboutPage();
            InitTray();

            // A WinForms timer ticks on the UI thread, so LogBatchTimer_Tick runs once per second
            // on the UI thread.
            _logBatchTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _logBatchTimer.Tick += LogBatchTimer_Tick;
            _logBatchTimer.Start();

            // Shown handlers run in the order they were added, so Form1_Shown runs before the
            // auto-hide and auto-start handler.
            Shown += Form1_Shown;
            Shown += (s, e) =>
            {
                if (Config.AutoStartMinTray) Hide();
                // Auto-start goes through the same click handler as the button, with null sender
                // and args, and is skipped once the trial has expired.
                if (Config.AutoStartProtect && !_isLicenseExpired) btnStartProtect_Click(null, null);
            };
            FormClosing += Form1_FormClosing;
            Resize += Form1_Resize;
            // The UI is first put in the stopped state; auto-start, if enabled, switches it only
            // after the form is shown.
            UpdateUIForProtectStop();
            SwitchPage("Protection");
        }

        // 顶部状态栏
        private void InitTopPanel()
        {
            // The status bar sits to the right of the navigation column and takes the remaining
            // form width.
            panelTop = new Panel { Location = new Point(NAV_WIDTH, 0), Size = new Size(FORM_WIDTH - NAV_WIDTH, TOP_PANEL_HEIGHT), BackColor = COLOR_NAV_NORMAL };
            lblStatusGlobal = new Label { Location = new Point(CONTENT_PADDING, 10), AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            lblTodayBlock = new Label { Location = new Point(CONTENT_PADDING, 42), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9) };
            lblTotalBlock = new Label { Location = new Point(200, 42), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9) };
            lblScore = new Label { Location = new Point(380, 42), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9) };
            btnTopStart = new Button { Location = new Point(620, 15), Size = new Size(160, 40), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            btnTopStart.FlatAppearance.BorderSize = 0;
            // A single button starts and stops protection; its text and colour are set in
            // UpdateGlobalStatus.
            btnTopStart.Click += BtnTopStart_Toggle;
            panelTop.Controls.AddRange(new Control[] { lblStatusGlobal, lblTodayBlock, lblTotalBlock, lblScore, btnTopStart });
            Controls.Add(panelTop);
        }

        // 关于页面：版本信息与授权状态
        private void InitAboutPage()
        {
            var lblName = new Label { Text = $"{APP_NAME} {APP_VERSION}", Location = new Point(40, 40), AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
            var lblSub = new Label { Text = APP_SUBTITLE, UseMnemonic = false, Location = new Point(42, 85), AutoSize = true, Font = new Font("Segoe UI", 11) };
            lblAuthState = new TextBox { Location = new Point(42, 130), Width = 600, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = COLOR_BG, Font = new Font("Segoe UI", 10) };
            var lblKey = new Label { Text = "License key:", Location = new Point(42, 170), AutoSize = true, Font = new Font("Segoe UI", 10) };
            txtLicenseKey = new TextBox { Location = new Point(42, 195), Width = 600, Font = new Font("Segoe UI", 10) };
            pnlAbout.Controls.AddRange(new Control[] { lblName, lblSub, lblAuthState, lblKey, txtLicenseKey });
        }

        private void BtnTopStart_Toggle(object sender, EventArgs e)
        {
            // The choice depends only on _isRunning at the moment of the click, and the same stop
            // and start handlers are reused with null arguments.
            if (_isRunning) btnStopProtect_Click(null, null); else btnStartProtect_Click(null, null);
        }

        // 刷新顶部状态、拦截计数与评分（可在任意线程调用）
        private void UpdateGlobalStatus()
        {
            // The status label is touched here only for the paused-while-stopped case; while
            // running, RefreshRunTime rewrites it every second.
            Action update = () =>
            {
                if (_isPausedForHardening && !_isRunning) lblStatusGlobal.Text = "Protection Status: Paused for hardening";
                lblTodayBlock.Text = $"Today's Blocks: {_todayBlockCount}";
                lblTotalBlock.Text = $"Total Blocks: {_totalBlockCount}";
                lblScore.Text = $"Protection Score: {_protectScoreDouble:0}";
                btnTopStart.Text = _isRunning ? "⛔ Stop Protection" : "▶\uFE0F Start Protection";
                btnTopStart.BackColor = _isRunning ? COLOR_BTN_DANGER : COLOR_BTN_SUCCESS;
                // The tray menu is rebuilt on every status refresh, so its entries follow the
                // running state.
                RebuildTrayMenu();
            };
            // 窗口句柄创建前（构造期间）直接更新
            if (IsHandleCreated) SafeUpdateUI(update); else update();
        }

        // 评分 = 已启用规则占全部规则的百分比
        private void CalculateProtectScore()
        {
            // Example: with 32 rules and 8 enabled, the score is 100 × 8 / 32 = 25. The zero-count
            // guard avoids 0/0, which would give NaN in double arithmetic.
            var all = ProtectItems.Values.SelectMany(g => g.Values).ToList();
            _protectScoreDouble = all.Count == 0 ? 0 : 100.0 * all.Count(v => v) / all.Count;
        }

        // 运行时间刷新线程，防护停止后自行结束
        private void RefreshRunTime()
        {
            // Runs on its own thread and exits once protection stops or the form is disposed, at
            // most about one second later.
            while (_isRunning && !IsDisposed)
            {
                SafeUpdateUI(() =>
                {
                    // This is checked again inside the UI delegate, because stop may run between
                    // queueing the update and the update running.
                    if (!_isRunning) return;
                    TimeSpan runTime = DateTime.Now - _startTime;
                    // Hours is the 0–23 component after whole days, so 26 h 5 min prints as "1d
                    // 02:05:00".
                    lblStatusGlobal.Text = $"Protection Status: Active for {runTime.Days}d {runTime.Hours:D2}:{runTime.Minutes:D2}:{runTime.Seconds:D2}";
                });
                Thread.Sleep(1000);
            }
        }

        #region 持久化
        /// <summary>
        /// Any failure, including malformed XML, is swallowed and a new T() with default values is
        /// returned, so a damaged file loads as defaults.
        /// </summary>
        private static T LoadXml<T>(string file) where T : new()
        {
            try
            {
                if (File.Exists(file))
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                        return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
            catch { }
            return new T();
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. Errors go to the debug log instead of
        /// reaching the caller.
        /// </summary>
        private void SaveXml<T>(string file, T value)
        {
            try
            {
                using (var fs = new FileStream(file, FileMode.Create))
                    new XmlSerializer(typeof(T)).Serialize(fs, value);
            }
            catch (Exception ex) { WriteDebugLog($"Save {Path.GetFileName(file)} failed - {ex.Message}", "SaveXml"); }
        }

        private void SaveConfig() => SaveXml(_configFile, Config);

        private void SaveLicense() => SaveXml(_licenseFile, License);

        // 统计文件：第一行日期，第二行总数；.today 文件为当日拦截数
        private void SaveStats()
        {
            try
            {
                // Line one holds the save date and line two the total, e.g. "2024-01-01" then
                // "57". Today's count is written to a separate ".today" file.
                File.WriteAllLines(_statFile, new string[] { DateTime.Now.ToString("yyyy-MM-dd"), _totalBlockCount.ToString() });
                File.WriteAllText(_statFile + ".today", _todayBlockCount.ToString());
            }
            catch (Exception ex) { WriteDebugLog("SaveStats failed - " + ex.Message, "SaveStats"); }
        }

        private void LoadStats()
        {
            try
            {
                if (!File.Exists(_statFile)) return;
                // An empty file makes lines[0] throw; the catch logs it and leaves today's count
                // untouched.
                var lines = File.ReadAllLines(_statFile);
                // A missing second line gives null, TryParse fails, and the total becomes 0.
                int.TryParse(lines.ElementAtOrDefault(1), out _totalBlockCount);
                // 跨天后当日计数重新开始
                if (lines[0] == DateTime.Now.ToString("yyyy-MM-dd") && File.Exists(_statFile + ".today"))
                    int.TryParse(File.ReadAllText(_statFile + ".today").Trim(), out _todayBlockCount);
            }
            catch (Exception ex) { WriteDebugLog("LoadStats failed - " + ex.Message, "LoadStats"); }
        }

        /// <summary>
        /// The handle is disposed before deleting, because the FileShare.None handle would
        /// otherwise make the delete fail.
        /// </summary>
        private void UnlockDataDirectory()
        {
            try
            {
                _directoryLockFile?.Dispose();
                _directoryLockFile = null;
                File.Delete(Path.Combine(_commonDataDir, LOCK_FILE_NAME));
            }
            catch { }
        }

        // 开机自启：当前用户 Run 键
        private void SetAutoStart(bool enable)
        {
            try
            {
                // CreateSubKey opens the Run key or creates it if absent.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The path is quoted so a folder name with spaces survives. DeleteValue with
                    // false does not throw when the value is absent.
                    if (enable) key.SetValue(APP_NAME, $"\"{Application.ExecutablePath}\"");
                    else key.DeleteValue(APP_NAME, false);
                }
            }
            catch (Exception ex) { AddProtectLog($"Auto-start setting failed: {ex.Message}", LogLevel.Warning); }
        }
        #endregion

        #region 授权（试用期）
        /// <summary>
        /// The comparison is strict: the license is invalid from the exact expiry moment onward.
        /// </summary>
        private bool IsLicenseValid() => DateTime.Now < GetTrialExpireFromRegistry();

        private string GetLicenseExpireMessage() =>
            $"The trial period of {APP_NAME} ended on {GetTrialExpireFromRegistry():yyyy-MM-dd}. Real-time protection has been stopped and only the About page is available.";

        private string GetLicenseExpireTitle() => $"{APP_NAME} - Trial Expired";

        private void UpdateLicenseUI()
        {
            DateTime expire = GetTrialExpireFromRegistry();
            // DateTime.MaxValue from the registry reader is shown as a trial with no expiry date.
            lblAuthState.Text = !IsLicenseValid() ? $"License state: trial expired on {expire:yyyy-MM-dd}"
                : expire == DateTime.MaxValue ? "License state: trial (no expiry date)"
                : $"License state: trial, valid until {expire:yyyy-MM-dd}";
        }

        // 授权过期后只保留“关于”页面可用
        private void UpdateNavigationButtons(bool enabled)
        {
            // Every navigation button except About is enabled or disabled together.
            foreach (Control c in panelNav.Controls)
                if (c is Button btn && btn != btnAbout) btn.Enabled = enabled;
        }
        #endregion

        #region 信任区
        /// <summary>
        /// GetFullPath throws on an empty or invalid path, which is why DetectDLLInjection checks
        /// dllPath.Length before calling this. Example with trusted dir "C:\Tools\": it is trimmed
        /// to "C:\Tools", so C:\Tools\a.dll matches by parent folder, and C:\Tools\sub\a.dll
        /// matches only with DirSubInheritTrust. C:\ToolsX\a.dll never matches, because a separator
        /// is appended before the prefix test.
        /// </summary>
        private bool IsPathTrusted(string path)
        {
            string full = Path.GetFullPath(path);
            if (Config.TrustedFiles.Any(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase))) return true;
            string parent = Path.GetDirectoryName(full) ?? "";
            return Config.TrustedDirs.Any(d => string.Equals(parent, d.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                || (Config.DirSubInheritTrust && full.StartsWith(d.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
        }

        // Add trusted process: stored by name without ".exe", as IsProcessTrusted compares it
        private void BtnAddProcess_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string on Cancel, which the length check below treats as
            // no input.
            string name = WithoutExe(Microsoft.VisualBasic.Interaction.InputBox("Process name (e.g. notepad.exe):", "Add Process").Trim());
            if (name.Length == 0) return;
            // The duplicate check uses the same .exe-insensitive, case-insensitive comparison as
            // detection, so "Notepad" and "notepad.exe" count as one entry.
            if (IsProcessTrusted(name))
            {
                MessageBox.Show("Process already in whitelist", "Info");
                return;
            }
            Config.TrustedProcesses.Add(name);
            SaveConfig();
            RefreshWhitelistUI();
            MessageBox.Show("Process added to whitelist:\n" + name, "Info");
        }

        private bool IsProcessTrusted(string processName)
        {
            // Null becomes an empty name, which matches only an empty whitelist entry.
            string name = WithoutExe(processName ?? "");
            return Config.TrustedProcesses.Any(p => string.Equals(WithoutExe(p), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only a trailing ".exe" is stripped, case-insensitively: "App.EXE" becomes "App", while
        /// "app.exe.bak" stays as it is.
        /// </summary>
        private static string WithoutExe(string name) => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        #endregion

        #region 文件事件
        // 只检查存在的文件，跳过本程序数据目录与隔离区
        private bool IsTargetFile(string path)
        {
            // The quarantine path is resolved with GetFullPath on every call, so a relative
            // setting is compared as an absolute path.
            return File.Exists(path)
                && !path.StartsWith(_commonDataDir, StringComparison.OrdinalIgnoreCase)
                && !path.StartsWith(Path.GetFullPath(Config.QuarantinePath), StringComparison.OrdinalIgnoreCase);
        }

        // 运行两条文件检测链：ArchiveFileEvent 与 Watcher_Created
        private void CheckFileBruteforce(string path)
        {
            // The synthetic Created event builds FullPath from the folder and file name. The
            // archive chain runs before Watcher_Created, with this form as the sender.
            var e = new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(path), Path.GetFileName(path));
            ArchiveFileEvent(this, e);
            Watcher_Created(this, e);
        }
        #endregion

        // 自我保护：将本进程标记为关键进程（ProcessBreakOnTermination）
        private void EnableSelfProtect()
        {
            try
            {
                // SelfProtect off writes 0, which clears the flag, so the same call both enables
                // and disables it.
                int value = Config.SelfProtect ? 1 : 0;
                int status = NtSetInformationProcess(GetCurrentProcess(), 29, ref value, sizeof(int));
                // NTSTATUS 0 is success; any other status is logged as eight hex digits at Warning
                // level.
                AddProtectLog(status == 0 ? $"Self-protection {(value == 1 ? "enabled" : "disabled")}" : $"Self-protection failed (0x{status:X8})", status == 0 ? LogLevel.Info : LogLevel.Warning);
            }
            catch (Exception ex) { AddProtectLog($"Self-protection unavailable: {ex.Message}", LogLevel.Warning); }
        }
    }
}
