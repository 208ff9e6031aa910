/*
 * Part of the main window class. It stores a trial expiry date as an encrypted registry value,
 * writes debug and trace logs under the common data directory, and runs UI work on the form's
 * thread when called from worker threads. It also restores protection-related registry values that
 * were changed, and provides helpers for hardening summaries, rollback records and reboot checks.
 * The trial date goes through Encrypt into HKLM and comes back through Decrypt, and any failure on
 * read counts as no expiry. CheckRegistryIntegrity is driven by the ProtectItems switches and
 * reports each restored value through AddProtectLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography.X509Certificates;
namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        private ContextMenuStrip _lstWhitelistMenu;
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that holds the encrypted trial date, read by
        /// GetTrialExpireFromRegistry and written by SaveTrialToRegistry; creating or writing it
        /// needs administrative rights, and both methods swallow the resulting exception.
        /// </summary>
        private const string REGISTRY_BASE_PATH = @"SOFTWARE\DeviceMetadataCache";
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        private const uint WM_CLOSE = 0x0010;
        /// <summary>
        /// Passed to RemoveMenu so that uPosition is read as a zero-based menu index rather than a
        /// command ID.
        /// </summary>
        private const uint MF_BYPOSITION = 0x0040;
        private const uint SC_MAXIMIZE = 0xF030;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Window-style index for GetWindowLong/SetWindowLong; clearing the WS_MAXIMIZEBOX bit from
        /// the value read there removes the maximize button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;
        #region 杀进程所需的 P/Invoke / constants
        /// <summary>
        /// Information class passed to NtQuerySystemInformation; the call reports the needed buffer
        /// size through needLen when bufLen is too small.
        /// </summary>
        const int SystemHandleInfoClass = 16;
        const uint PROCESS_TERMINATE = 0x0001;
        const byte FILE_OBJECT_TYPE = 0x1C;
        const uint THREAD_SUSPEND_RESUME = 0x0002;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool SetLocalTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string? className, string? windowName);
        [DllImport("ntdll.dll")]
        private static extern int NtSetInformationProcess(IntPtr ProcessHandle, int ProcessInformationClass, ref int ProcessInformationValue, int ProcessInformationLength);
        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int bufLen, out int needLen);

        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint dwDesiredAccess, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        static extern bool TerminateProcess(IntPtr hProc, uint exitCode);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObj);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(IntPtr hFile, StringBuilder buf, uint bufSize, uint flag);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
        #endregion








        // 主线程 UI 控件（版本 1.0.2）
        private Panel panelTop;
        private Label lblStatusGlobal;
        private Label lblTodayBlock;
        private Label lblTotalBlock;
        private Label lblScore;
        private Button btnTopStart;
        private PowerHelpButton btnHelpTop;
        private Panel panelNav;
        private Panel pnlProtect;
        private Thread? _processCheckThread;
        private bool _isRunning;
        private bool _fileWatcherStarted;
        /// <summary>
        /// Int flags rather than bools, so they can be switched with atomic compare-and-exchange to
        /// keep a start routine from running twice at once.
        /// </summary>
        private int _protectStartLock = 0;
        private int _serviceStartLock = 0;
        /// <summary>
        /// Volatile so a worker loop on another thread sees a stop request without caching the old
        /// value.
        /// </summary>
        private volatile bool _isStopping;
        private DateTime _startTime = DateTime.Now;
        private readonly string _statFile;
        private bool _isStartingProtect;
        private System.Windows.Forms.Timer? _licenseTimer;
        private bool _isLicenseExpired;
        private NotifyIcon? _trayIcon;
        private ContextMenuStrip? _trayMenu;
        private bool _isUpdatingCheckAlert;
        private bool _pendingRebootRequired = false;
        private bool _isHardenOrRollbackInProgress = false;
        private bool _isPausedForHardening = false;
        private Panel pnlHarden;
        private Panel pnlLog;
        private Panel pnlSetting;
        private Panel pnlAbout;
        private Button btnProtect;
        private Button btnHarden;
        private Button btnLog;
        private Button btnSetting;
        private Button btnAbout;
        private Button btnRunHarden;
        private Button btnRollbackHarden;
        private Button btnExportLog;
        private Button btnClearLog;
        private TabControl tabLogControl;
        private TabPage tabProtectLog;
        private TabPage tabHardenLog;
        private TextBox txtProtectLog;
        private TextBox txtHardenLog;
        private Panel pnlHardenTopBar;
        private CheckBox chkShowAlert;
        private CheckBox chkCloseToTray;
        private CheckBox chkSelfProtect;
        private TextBox txtQuarantinePath;
        private Button btnChangeQuarantinePath;
        private Button btnClearQuarantine;
        private Button btnResetStats;
        private ListBox lstWhitelist;
        private Button btnAddFile;
        private Button btnAddDir;
        private Button btnAddProcess;
        private Button btnDeleteWhitelist;
        private TextBox lblAuthState;
        private TextBox txtLicenseKey;
        private readonly string _configFile;
        private readonly string _licenseFile;
        private readonly string _historyFile;
        private DateTime _programStartTime = DateTime.Now;
        /// <summary>
        /// Millisecond tick count at startup; Environment.TickCount wraps after about 24.9 days, so
        /// elapsed time computed from it must use unchecked subtraction to stay correct across the
        /// wrap.
        /// </summary>
        private int _programStartTickCount = Environment.TickCount;
        private int _todayBlockCount;
        private int _totalBlockCount;
        private double _protectScoreDouble;
        // ★★★彻底防止串号：目录级互斥锁★★★
        private FileStream? _directoryLockFile;
        private const string LOCK_FILE_NAME = "~wrp.tmp";
        // 统一日志系统
        private const int MAX_LOG_ENTRIES = 500;
        private const int LOG_AGGREGATION_MS = 5000; // 5秒内聚合相同事件
        private System.Windows.Forms.Timer? _logBatchTimer;
        private bool _isLogWriting;
        private readonly string _protectLogFile;
        private readonly string _hardenLogFile;
        private int _logSequence; // 日志序列号，用于UI智能刷新
        private int _lastWrittenSequence; // UI已写入的最大序列号
        private ManagementEventWatcher? _processCreationWatcher;
        private int _registryCheckCounter;
        private const int REGISTRY_CHECK_INTERVAL = 10;
        private int _diskCheckCounter;
        private const int DISK_CHECK_INTERVAL = 5; // 每5次主循环执行一次（约30秒）
        private const int NETWORK_DRIVE_CHECK_INTERVAL_SECONDS = 30;
        private bool _isRollingBack = false;  // 加锁防重入
        private DateTime? _currentBatchTime;


        // 核心开关（可外部调用控制加固/回滚）
        public Dictionary<string, Dictionary<string, bool>> ProtectItems
        {
            // Exposes the same dictionary instance rather than a copy, so outside changes to a
            // switch take effect on the next CheckRegistryIntegrity pass.
            get => _protectItems;
            set => _protectItems = value;
        }
        public AppConfig Config { get; set; }
        public LicenseConfig License { get; set; }

        // ========== 版本常量 ==========
        private const string APP_NAME = "WinRansomProtect";
        private const string APP_VERSION = "V1.0.2";
        private const string APP_SUBTITLE = "Ransomware Protection & System Hardening";
        private const int NAV_WIDTH = 200;
        private const int FORM_WIDTH = 1000;
        private const int FORM_HEIGHT = 650;
        private const int TOP_PANEL_HEIGHT = 70;
        private const int CARD_HEIGHT = 50;
        private const int ITEM_HEIGHT = 40;
        private const int CONTENT_PADDING = 15;
        private const int QUERY_INTERVAL_MS = 3000;
        private const int FileDebounceMs = 500;
        private Panel pnlProtectTopBar;
        private Button btnStartProtect;
        private CancellationTokenSource? _startCts;
        private bool _isTrayHiding;
        private IContainer components;

        /// <summary>
        /// Width left for page content beside the navigation bar: 1000 - 200 - 15 * 2 = 770 pixels.
        /// </summary>
        private int ContentWidth => FORM_WIDTH - NAV_WIDTH - CONTENT_PADDING * 2;
        
        #region 试用期安全存储
        /// <summary>
        /// Returns the stored trial expiry, or DateTime.MaxValue when the key is missing or
        /// anything fails, so a caller comparing against now treats that as not expired.
        /// </summary>
        private DateTime GetTrialExpireFromRegistry()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(REGISTRY_BASE_PATH);
                if (key != null)
                {
                    // If the value is missing, enc is null, Decrypt's catch turns that into an
                    // empty string, and DateTime.Parse then throws into the outer catch, which
                    // gives MaxValue.
                    string? enc = key.GetValue("ConfigData") as string;
                    string dec = Decrypt(enc!, "TRIAL@2025");
                    // Parses with the current culture, matching the culture-dependent
                    // dt.ToString() in SaveTrialToRegistry; a date saved under another regional
                    // format can fail here and fall back to MaxValue.
                    return DateTime.Parse(dec);
                }
            }
            catch { }
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Overwrites any earlier ConfigData value; a failed write (for example, without admin
        /// rights) is dropped silently, and the next read then returns MaxValue.
        /// </summary>
        private void SaveTrialToRegistry(DateTime dt)
        {
            try
            {
                string enc = Encrypt(dt.ToString(), "TRIAL@2025");
                using RegistryKey? key = Registry.LocalMachine.CreateSubKey(REGISTRY_BASE_PATH);
                key!.SetValue("ConfigData", enc);
            }
            catch { }
        }

        /// <summary>
        /// Hashes the passphrase with MD5 to get a 16-byte AES-128 key, then uses the same 16 bytes
        /// as the IV, so the same text and passphrase always give the same Base64 output.
        /// </summary>
        private string Encrypt(string s, string p)
        {
            using MD5 md5 = MD5.Create();
            using Aes aes = Aes.Create();
            byte[] key = md5.ComputeHash(Encoding.UTF8.GetBytes(p));
            aes.Key = key;
            aes.IV = key.Take(16).ToArray();
            using MemoryStream ms = new MemoryStream();
            using CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            byte[] b = Encoding.UTF8.GetBytes(s);
            cs.Write(b, 0, b.Length);
            // Pads and writes the final block; without this, ms would lack the last block and the
            // ciphertext could not be decrypted.
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Mirror of Encrypt with the same key and IV derivation; bad Base64, a wrong passphrase or
        /// broken padding all end in the catch and return an empty string instead of throwing.
        /// </summary>
        private string Decrypt(string s, string p)
        {
            try
            {
                using MD5 md5 = MD5.Create();
                using Aes aes = Aes.Create();
                byte[] key = md5.ComputeHash(Encoding.UTF8.GetBytes(p));
                aes.Key = key;
                aes.IV = key.Take(16).ToArray();
                using MemoryStream ms = new MemoryStream();
                using CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);
                byte[] b = Convert.FromBase64String(s);
                cs.Write(b, 0, b.Length);
                cs.FlushFinalBlock();
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch { return ""; }
        }
        #endregion

        private void WriteDebugLog(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            // Serialises the append and the size check across threads, so two callers cannot
            // truncate and append the file at the same time.
            lock (_debugLock)
            {
                try
                {
                    string file = Path.Combine(_commonDataDir, "debug_startup.log");
                    string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{caller}] {message}";
                    File.AppendAllText(file, entry + Environment.NewLine);
                    TruncateDebugFile(file);
                }
                catch { }
            }
        }

        private void TruncateDebugFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;
                // 文件大于5MB时只保留最后500行
                var fi = new FileInfo(filePath);
                // Checks size only after each append; for example, a 6 MB file with 20,000 lines
                // is rewritten as its last 500 lines, while one with 400 very long lines is left
                // as it is.
                if (fi.Length > 5 * 1024 * 1024)
                {
                    var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    if (lines.Length > 500)
                        File.WriteAllLines(filePath, lines.Skip(lines.Length - 500).ToArray(), Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// 检查并恢复被篡改的关键注册表配置
        /// </summary>
        private void CheckRegistryIntegrity()
        {
            try
            {
                // The indexers throw KeyNotFoundException if a group or item name is missing; the
                // outer catch then skips every remaining check in this pass.
                if (ProtectItems["System Runtime Control"]["Protect volume shadow copies from malicious deletion"])
                {
                    try
                    {
                        const string vssKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\VSS";
                        const string backupRestoreKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\BackupRestore";
                        // Registry.GetValue returns the default (null) when the key or value does
                        // not exist, so absent settings are left alone rather than created.
                        object? vssStart = Registry.GetValue(vssKey, "Start", null);
                        // The cast throws if the value is not a DWORD; the inner catch then skips
                        // the rest of this block only, and the other blocks still run.
                        if (vssStart != null && (int)vssStart != 2)
                        {
                            // A Start value of 2 sets the service to start automatically; any
                            // other value, such as 4 (disabled), is reset and logged with the old
                            // number.
                            Registry.SetValue(vssKey, "Start", 2, RegistryValueKind.DWord);
                            AddProtectLog($"VSS configuration restored (was {(int)vssStart})", LogLevel.Critical);
                        }
                        object? disableDelete = Registry.GetValue(backupRestoreKey, "DisableDelete", null);
                        if (disableDelete != null && (int)disableDelete != 1)
                        {
                            Registry.SetValue(backupRestoreKey, "DisableDelete", 1, RegistryValueKind.DWord);
                            AddProtectLog($"BackupRestore DisableDelete restored (was {(int)disableDelete})", LogLevel.Critical);
                        }
                    }
                    catch (Exception) { }
                }

                if (ProtectItems["System Runtime Control"]["Prevent malicious system time modification"])
                {
                    try
                    {
                        const string timeKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time";
                        object? timeStart = Registry.GetValue(timeKey, "Start", null);
                        if (timeStart != null && (int)timeStart != 2)
                        {
                            Registry.SetValue(timeKey, "Start", 2, RegistryValueKind.DWord);
                            AddProtectLog($"W32Time service restored (was {(int)timeStart})", LogLevel.Critical);
                        }
                    }
                    catch (Exception) { }
                }

                if (ProtectItems["System Runtime Control"]["Protect critical system configuration from tampering"])
                {
                    try
                    {
                        string policyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
                        object? disableTaskMgr = Registry.GetValue(policyKey, "DisableTaskMgr", null);
                        // Here the safe state is 0, the reverse of the VSS checks: a nonzero
                        // DisableTaskMgr, such as 1, is reset to 0.
                        if (disableTaskMgr != null && (int)disableTaskMgr != 0)
                        {
                            Registry.SetValue(policyKey, "DisableTaskMgr", 0, RegistryValueKind.DWord);
                            AddProtectLog($"DisableTaskMgr restored (was {(int)disableTaskMgr})", LogLevel.Critical);
                        }
                        object? disableRegistryTools = Registry.GetValue(policyKey, "DisableRegistryTools", null);
                        if (disableRegistryTools != null && (int)disableRegistryTools != 0)
                        {
                            Registry.SetValue(policyKey, "DisableRegistryTools", 0, RegistryValueKind.DWord);
                            AddProtectLog($"DisableRegistryTools restored (was {(int)disableRegistryTools})", LogLevel.Critical);
                        }
                    }
                    catch (Exception) { }
                }

                // These keys live under HKEY_CURRENT_USER, so they are checked and restored only
                // for the account this process runs as.
                if (ProtectItems["System Runtime Control"]["Prevent Group Policy critical configuration tampering"])
                {
                    try
                    {
                        const string mmcKey = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\MMC";
                        const string groupPolicyKey = @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\Group Policy";
                        object? restrictAuthorMode = Registry.GetValue(mmcKey, "RestrictAuthorMode", null);
                        if (restrictAuthorMode != null && (int)restrictAuthorMode != 1)
                        {
                            Registry.SetValue(mmcKey, "RestrictAuthorMode", 1, RegistryValueKind.DWord);
                            AddProtectLog($"RestrictAuthorMode restored (was {(int)restrictAuthorMode})", LogLevel.Critical);
                        }
                        object? disableGroupPolicy = Registry.GetValue(groupPolicyKey, "DisableGroupPolicy", null);
                        if (disableGroupPolicy != null && (int)disableGroupPolicy != 1)
                        {
                            Registry.SetValue(groupPolicyKey, "DisableGroupPolicy", 1, RegistryValueKind.DWord);
                            AddProtectLog($"DisableGroupPolicy restored (was {(int)disableGroupPolicy})", LogLevel.Critical);
                        }
                    }
                    catch (Exception) { }
                }

                if (ProtectItems["System Runtime Control"]["Block malicious system restore point deletion"])
                {
                    try
                    {
                        string restoreKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
                        object? disableSR = Registry.GetValue(restoreKey, "DisableSR", null);
                        // DisableSR and DisableConfig are checked against opposite targets, 0 and
                        // 1; a read of DisableSR=1 is reset to 0 and logged as "was 1".
                        if (disableSR != null && (int)disableSR != 0)
                        {
                            Registry.SetValue(restoreKey, "DisableSR", 0, RegistryValueKind.DWord);
                            AddProtectLog($"DisableSR restored (was {(int)disableSR})", LogLevel.Critical);
                        }
                        object? disableConfig = Registry.GetValue(restoreKey, "DisableConfig", null);
                        if (disableConfig != null && (int)disableConfig != 1)
                        {
                            Registry.SetValue(restoreKey, "DisableConfig", 1, RegistryValueKind.DWord);
                            AddProtectLog($"DisableConfig restored (was {(int)disableConfig})", LogLevel.Critical);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        #region 调试日志记录器（记录表单大小相关调用）
        /// <summary>
        /// Calls to this method are dropped unless the DEBUG symbol is defined at the call site, so
        /// release builds write no trace lines.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceLog(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "",
                              [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            try
            {
                if (!Directory.Exists(_commonDataDir))
                    Directory.CreateDirectory(_commonDataDir);
                string file = Path.Combine(_commonDataDir, "trace.log");
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{caller}:{line}] {message}\n";
                File.AppendAllText(file, entry, Encoding.UTF8);
                // 若文件大于5MB则截断保留最后1000行（简单轮转）
                var fi = new FileInfo(file);
                if (fi.Length > 5 * 1024 * 1024)
                {
                    var lines = File.ReadAllLines(file, Encoding.UTF8);
                    // Same rotation scheme as TruncateDebugFile but keeps 1000 lines; for example,
                    // 3000 lines over 5 MB become the last 1000.
                    if (lines.Length > 1000)
                        File.WriteAllLines(file, lines.Skip(lines.Length - 1000), Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Not marked Conditional, so exceptions reach trace.log in every build; it does not create
        /// the directory, and a missing directory makes the write fail silently.
        /// </summary>
        private void TraceException(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                string file = Path.Combine(_commonDataDir, "trace.log");
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [EXCEPTION in {caller}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n";
                File.AppendAllText(file, entry + Environment.NewLine);
            }
            catch { }
        }
        #endregion
        /// <summary>
        /// 安全的 UI 更新方法，避免跨线程访问异常
        /// </summary>
        private void SafeUpdateUI(Action action)
        {
            try
            {
                // Once the form is disposed or its handle is not yet created, the action is
                // dropped with no error and no retry.
                if (IsDisposed || Disposing) return;
                if (!IsHandleCreated) 
                {
                    return;
                }
                if (InvokeRequired)
                {
                    // Posts asynchronously, so a worker thread never blocks on the UI thread;
                    // disposal is checked again inside because the form may close between posting
                    // and running.
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed && !Disposing)
                            action();
                    }));
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
                // 窗体已释放，忽略
            }
            catch (Exception ex)
            {
                TraceException(ex, "SafeUpdateUI");

            }
        }

        #region Windows version detection


        /// <summary>
        /// Classifies by build number only: for example, build 19045 gives Windows10, build 22631
        /// gives Windows11, and anything below 10240 gives Unknown.
        /// </summary>
        private WindowsVersion GetWindowsVersion()
        {
            int build = Environment.OSVersion.Version.Build;

            if (build >= 22000)
                return WindowsVersion.Windows11;
            if (build >= 10240)
                return WindowsVersion.Windows10;

            return WindowsVersion.Unknown;
        }

        private bool IsWindows11()
        {
            return GetWindowsVersion() == WindowsVersion.Windows11;
        }
        #endregion

        /// <summary>
        /// For example, 5 items with 3 succeeded, 1 failed and 1 skipped give the header line, a
        /// success line, then a failed line and a skipped line, each followed by its reasons with
        /// trailing whitespace removed; zero counts leave out their sections.
        /// </summary>
        private string GenerateHardenResultMessage(
    int totalItems,
    int successCount,
    int failedCount,
    int skippedCount,
    string skipReasons = "",
    string failReasons = "")
        {
            string msg = $"{totalItems} hardening item(s) processed.\n\n";
            msg += $"✅ Success: {successCount}";

            if (failedCount > 0)
                msg += $"\n❌ Failed: {failedCount}\n" + failReasons.TrimEnd();

            if (skippedCount > 0)
                msg += $"\n⏭\uFE0F Skipped: {skippedCount}\n" + skipReasons.TrimEnd();

            return msg;
        }

        /// <summary>
        /// 添加回滚记录，内部自动缓存原始值避免回滚时硬编码猜测
        /// </summary>
        private void AddRollbackRecord(string itemKey, string groupKey, string reverseCmd, string originalValue = "")
        {
            // The first record for an item wins, and later calls for the same key are ignored, so
            // the value saved before the first change in a batch is the one used for rollback.
            if (!_pendingRecords.ContainsKey(itemKey))
            {
                var record = new HardenRecord
                {
                    ItemKey = groupKey,
                    ItemName = itemKey,
                    ActionType = "RegistryValue",
                    OriginalValue = originalValue,  // 真实的原始值
                    Time = _currentBatchTime ?? DateTime.Now,
                    Commands = new List<string>()
                };
                // An empty reverse command still creates the record, just with no commands to
                // replay.
                if (!string.IsNullOrEmpty(reverseCmd))
                    record.Commands.Add(reverseCmd);
                _pendingRecords[itemKey] = record;
            }
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, so SysNative
        /// is tried to reach the native bcdedit; if no candidate exists, the first path is returned
        /// anyway and starting it will fail.
        /// </summary>
        private string GetBcdeditPath()
        {
            string? systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ??
                                @"C:\Windows";
            string primaryPath = Path.Combine(Environment.SystemDirectory, "bcdedit.exe");
            if (File.Exists(primaryPath)) return primaryPath;

            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string sysNativePath = Path.Combine(Path.Combine(systemRoot, "SysNative"), "bcdedit.exe");
                if (File.Exists(sysNativePath)) return sysNativePath;
            }

            string system32Path = Path.Combine(systemRoot, "System32", "bcdedit.exe");
            if (File.Exists(system32Path)) return system32Path;

            return primaryPath;
        }

        /// <summary>
        /// Exact, case-sensitive match against ten item names, so a renamed hardening item stops
        /// triggering the reboot prompt unless this list is updated with it.
        /// </summary>
        private bool IsItemNeedReboot(string itemKey)
        {
            string[] rebootItems = {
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
            return rebootItems.Contains(itemKey);
        }
    }
}
