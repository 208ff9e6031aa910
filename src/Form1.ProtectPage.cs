/*
 * Drives the protection page of the main window, along with the startup and license checks that
 * decide whether that page may be used. When the form is first shown, it settles a stored
 * pending-restart flag, starts a 30-minute license timer and, if the license is invalid, stops
 * protection and forces the About page; the timer repeats that check later. SwitchPage shows one
 * content panel at a time and refuses every page but About while the license is expired. The
 * protection page is a set of cards rebuilt from the shared ProtectItems dictionary (group name to
 * item name to on/off), which the plan selector, group checkboxes and item checkboxes all write,
 * so each edit ends in a rebuild or a group-state refresh plus a score recalculation.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Management;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs when the form becomes visible. Restart detection comes first so the harden buttons
        /// reflect it at once. The license timer starts next, and the license check comes last
        /// because an invalid license returns early and skips the END log entry.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            // Check and clear pending reboot flag if machine has restarted
            if (Config.PendingRebootRequired)
            {
                // Example: a PendingRebootTime of 10:00 and a boot time of 10:30 means the machine
                // restarted after the changes, so the flag is cleared. A boot time of 09:00 keeps
                // the pending state. A boot time of DateTime.MinValue is never taken as a restart.
                DateTime currentBootTime = GetSystemBootTime();
                // If current boot time is after the pending reboot time, machine has restarted
                if (currentBootTime > Config.PendingRebootTime && currentBootTime != DateTime.MinValue)
                {
                    // Machine has restarted, clear the pending flag
                    Config.PendingRebootRequired = false;
                    Config.PendingRebootTime = DateTime.MinValue;
                    // The cleared flag and time are persisted so the next start does not see a
                    // pending restart again.
                    SaveConfig();
                    _pendingRebootRequired = false;
                    
                    // Update UI buttons
                    UpdateHardenButtonsState();
                    
                    AddHardenLog("✅ Pending reboot state cleared (system restart detected)", LogLevel.Info);
                }
                else
                {
                    // Machine hasn't restarted yet, keep UI in pending state
                    _pendingRebootRequired = true;
                    // Neither the stored flag nor the stored time is touched here, so the warning
                    // and message box repeat on every start until a boot later than the stored
                    // time is seen.
                    UpdateHardenButtonsState();
                    
                    // Show reminder
                    AddHardenLog($"⚠️ Pending reboot still required (pending since {Config.PendingRebootTime:yyyy-MM-dd HH:mm:ss})", LogLevel.Warning);
                    // The reminder is modal, so the license timer and license check below wait
                    // until the user closes it.
                    MessageBox.Show("A restart is still required for previous hardening changes to take effect.\n\nPlease restart your computer to complete the hardening process.", "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Without a stored flag, the in-memory flag is reset so the harden buttons start
                // in their normal state.
                _pendingRebootRequired = false;
                UpdateHardenButtonsState();
            }
            
            WriteDebugLog("Form1_Shown - START", "Form1_Shown");

            // Start license check timer
            StartLicenseTimer();

            // Check license validity
            if (!IsLicenseValid())
            {
                // Setting _isLicenseExpired first makes LicenseTimer_Tick return at once and makes
                // SwitchPage redirect to About. Protection is stopped before the UI switches to
                // its stopped state, and only when it was running.
                _isLicenseExpired = true;
                if (_isRunning)
                {
                    StopAllProtection();
                    UpdateUIForProtectStop();
                }
                UpdateNavigationButtons(false);
                // 异步显示提示，不阻塞UI显示
                this.BeginInvoke(new Action(() =>
                {
                    // The queued block runs after Form1_Shown has returned. SwitchPage is reached
                    // with _isLicenseExpired already true, so About is accepted. The disposal
                    // check covers a key box torn down while the message was open.
                    MessageBox.Show(GetLicenseExpireMessage(), GetLicenseExpireTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SwitchPage("About");
                    if (txtLicenseKey != null && !txtLicenseKey.IsDisposed)
                    {
                        txtLicenseKey.Focus();
                        txtLicenseKey.SelectAll();
                    }
                }));
                WriteDebugLog("Form1_Shown - License expired, showing message async", "Form1_Shown");
                return;
            }
            
            WriteDebugLog("Form1_Shown - END", "Form1_Shown");
        }

        //停止所有防护
        private void StopAllProtection()
        {
            // _isRunning is cleared before anything is torn down, so the rule-edit guards that
            // read it see protection as stopped while the watchers are being removed.
            _isRunning = false;
            StopProcessCreationMonitor();
            // 停止文件系统监控
            foreach (var w in _fileWatchers)
            {
                // Each watcher is disabled before disposal, and any exception is swallowed per
                // watcher, so one failing watcher does not stop the rest from being handled. The
                // list is emptied afterwards whether or not disposal succeeded.
                try
                {
                    w.EnableRaisingEvents = false;
                    w.Dispose();
                }
                catch { }
            }
            _fileWatchers.Clear();
            // 停止进程监控线程
            if (_processCheckThread != null && _processCheckThread.IsAlive)
            {
                // 设置标志让线程自行退出，让线程自己退出（_isRunning = false 会触发判断）
                _processCheckThread.IsBackground = true;
                // The thread is neither joined nor aborted. Marking it background means it cannot
                // keep the process alive at exit, and the field is cleared so it no longer refers
                // to that thread.
                _processCheckThread = null;
            }
        }

        // 启动License定时器
        private void StartLicenseTimer()
        {
            // The interval is 1000 × 60 × 30 = 1,800,000 ms. Each call creates and starts a new
            // timer and stores it in _licenseTimer; Form1_Shown makes the call.
            _licenseTimer = new System.Windows.Forms.Timer();
            _licenseTimer.Interval = 1000 * 60 * 30; // 每30分钟检查一次
            _licenseTimer.Tick += LicenseTimer_Tick;
            _licenseTimer.Start();
        }

        // License定时器事件处理
        private void LicenseTimer_Tick(object sender, EventArgs e)
        {
            // Once expired, ticks do nothing. Form1_Shown also sets this flag, so an expiry found
            // at startup is not reported a second time by the timer.
            if (_isLicenseExpired) return;

            if (!IsLicenseValid())
            {
                // The flag is set and the timer stopped before any message box is shown, so a box
                // left open cannot lead to a second expiry prompt from a later tick.
                _isLicenseExpired = true;
                _licenseTimer?.Stop();
                
                // Stop everything - must be done first
                if (_isRunning)
                {
                    StopAllProtection();
                    
                    // Update UI if protection was running
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() =>
                        {
                            UpdateUIForProtectStop();
                        }));
                    }
                    else
                    {
                        UpdateUIForProtectStop();
                    }
                    
                    // Add log entry
                    AddProtectLog(GetLicenseExpireMessage(), LogLevel.Warning);
                }
                
                // Update UI and show message
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        // Navigation is disabled before the message appears, so no other page can
                        // be chosen while it is open. After it closes, the About page is shown and
                        // the key box is selected, matching the startup path in Form1_Shown.
                        UpdateNavigationButtons(false);
                        MessageBox.Show(GetLicenseExpireMessage(), GetLicenseExpireTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Switch to About page and focus the License Key input box
                        SwitchPage("About");
                        if (txtLicenseKey != null && !txtLicenseKey.IsDisposed)
                        {
                            txtLicenseKey.Focus();
                            txtLicenseKey.SelectAll();
                        }
                    }));
                }
                else
                {
                    UpdateNavigationButtons(false);
                    MessageBox.Show(GetLicenseExpireMessage(), GetLicenseExpireTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Switch to About page and focus the License Key input box
                    SwitchPage("About");
                    if (txtLicenseKey != null && !txtLicenseKey.IsDisposed)
                    {
                        txtLicenseKey.Focus();
                        txtLicenseKey.SelectAll();
                    }
                }
            }
        }

        // UI页面切换
        private void SwitchPage(string page)
        {
            // If license expired, only allow switching to About page (for license activation)
            if ((_isLicenseExpired || !IsLicenseValid()) && page != "About")
            {
                // Stay on the About page if it is already shown
                if (pnlAbout.Visible) return;
                // Any other page is turned into About. While _isLicenseExpired is false,
                // IsLicenseValid is called on every switch, so an expiry is caught here even
                // between timer ticks, although this method does not set the flag itself.
                page = "About";
            }

            // Hide all content panels
            pnlProtect.Visible = false;
            // Every content panel is hidden first. A page name that matches no case below leaves
            // all of them hidden and only updates the button colours.
            pnlHarden.Visible = false;
            pnlLog.Visible = false;
            pnlSetting.Visible = false;
            pnlAbout.Visible = false;

            // Hide top bar panels
            if (pnlProtectTopBar != null) pnlProtectTopBar.Visible = false;
            if (pnlHardenTopBar != null) pnlHardenTopBar.Visible = false;

            // Show selected page
            switch (page)
            {
                // Only Protection and Hardening have top bars; the other pages show none.
                // BringToFront raises the chosen bar in the form's z-order so other controls do
                // not cover it.
                case "Protection":
                    pnlProtect.Visible = true;
                    if (pnlProtectTopBar != null)
                    {
                        pnlProtectTopBar.Visible = true;
                        pnlProtectTopBar.BringToFront();
                    }
                    break;
                case "Hardening":
                    pnlHarden.Visible = true;
                    if (pnlHardenTopBar != null)
                    {
                        pnlHardenTopBar.Visible = true;
                        pnlHardenTopBar.BringToFront();
                    }
                    break;
                case "Log Center":
                    pnlLog.Visible = true;
                    // Log Center and Settings reload their content each time they are shown, and
                    // About refreshes its license display.
                    RefreshLogDisplay();
                    break;
                case "Settings":
                    pnlSetting.Visible = true;
                    RefreshWhitelistUI();
                    break;
                case "About":
                    pnlAbout.Visible = true;
                    UpdateLicenseUI();
                    break;
            }

            // Update navigation button colors
            foreach (Control ctrl in panelNav.Controls)
            {
                if (ctrl is Button btn)
                {
                    // A button is highlighted when its Text contains the page name, for example
                    // any text containing "Settings" for page "Settings". This depends on the
                    // navigation button texts including the exact page strings used in the switch
                    // above.
                    bool isActive = btn.Text.Contains(page);
                    btn.BackColor = isActive ? COLOR_NAV_ACTIVE : Color.Transparent;
                }
            }
        }
        // --- 核心功能：UI渲染与切换逻辑 ---
        //防护菜单逻辑UI
        private void InitProtectPage()
        {
            // The top bar is parented to the form, not to pnlProtect, so rebuilding pnlProtect's
            // controls never removes the plan selector or the start button.
            pnlProtectTopBar = new Panel
            {
                Parent = this,
                BackColor = COLOR_BG,
                Height = 60,
                Location = new Point(NAV_WIDTH, TOP_PANEL_HEIGHT),
                Width = 800,
                Visible = false,
                Name = "pnlProtectTopBar"
            };

            var lblPlan = new Label { Text = "Protection Plan:", Location = new Point(15, 28), AutoSize = true, Font = new Font("Segoe UI",10,FontStyle.Bold), ForeColor = Color.Black };
            pnlProtectTopBar.Controls.Add(lblPlan);
            // The Name "cboProtectPlan" matters because RefreshProtectMenu_CardStyle finds the
            // combo by this key in pnlProtectTopBar.Controls. DropDownList limits its Text to the
            // three plan strings that ProtectPlan_Changed compares.
            var cboProtectPlan = new ComboBox { Name = "cboProtectPlan", Location = new Point(140, 25), Size = new Size(142, 32), Font = new Font("Segoe UI", 9.5f), DropDownStyle = ComboBoxStyle.DropDownList };
            cboProtectPlan.Items.AddRange(new object[] { "Standard Protection", "Enhanced Protection", "Custom Protection" });
            // SelectedIndex is set before the handler is attached, so choosing Standard here
            // raises no event. The explicit ProtectPlan_Changed call at the end applies that plan.
            cboProtectPlan.SelectedIndex = 0;
            cboProtectPlan.SelectedIndexChanged += ProtectPlan_Changed;
            pnlProtectTopBar.Controls.Add(cboProtectPlan);
            btnStartProtect = new Button { Text = "▶️ Start Protection", Location = new Point(295, 21), Size = new Size(155, 32), BackColor = COLOR_BTN_SUCCESS, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            btnStartProtect.FlatAppearance.BorderSize = 1;
            btnStartProtect.Click += BtnTopStart_Toggle;
            pnlProtectTopBar.Controls.Add(btnStartProtect);
            // AutoScroll lets the cards grow past 520 px when groups are expanded, and
            // AutoScrollMargin leaves 30 px of scroll room below the last control.
            pnlProtect.Size = new Size(800, 520);
            pnlProtect.AutoScroll = true;
            pnlProtect.AutoScrollMargin = new Size(0, 30);
            pnlProtect.BackColor = COLOR_BG;
            // The combo must already be in the top bar here because the rebuild reads it by name.
            // The cards are built once now and again inside ProtectPlan_Changed.
            RefreshProtectMenu_CardStyle();
            // Calling the handler directly applies the Standard plan to ProtectItems, sets the
            // checkbox enabled state and computes the first score.
            ProtectPlan_Changed(cboProtectPlan, EventArgs.Empty);
        }
        private void ProtectPlan_Changed(object sender, EventArgs e)
        {
            // Relies on sender being the plan ComboBox, as both callers pass it. Any other sender
            // makes the cast yield null and the Text read throw.
            string plan = (sender as ComboBox).Text;
            
            // 保持权限名称的一致性：始终使用ProtectItems的键（权限名称）
            // 创建新的字典而不是原地修改，这样ProtectItems的键就不会被破坏
            var updatedProtectItems = new Dictionary<string, Dictionary<string, bool>>();
            
            // 首先复制当前的ProtectItems（保持键名不变）
            foreach (var key in ProtectItems.Keys)
            {
                updatedProtectItems[key] = new Dictionary<string, bool>(ProtectItems[key]);
            }
            
            // Reset all to false in the updated dictionary
            foreach (var key in updatedProtectItems.Keys.ToList())
            {
                // Clearing everything first means each plan below only lists what it turns on.
                // Custom Protection lists nothing, so choosing it starts with every item off.
                foreach (var item in updatedProtectItems[key].Keys.ToList()) updatedProtectItems[key][item] = false;
            }
            // Standard turns on 27 items (6 signature, 5 file-behaviour, 6 process, 10 system).
            // Enhanced adds the 5 items labelled as possible false-positive sources, for 32 in
            // all. Reading a group throws if its name is missing from the copied dictionary, while
            // the inner assignment adds an item it does not find, so a mistyped item name creates
            // a new item instead of failing.
            if (plan == "Standard Protection")
            {
                // Ransomware Signature Detection
                updatedProtectItems["Ransomware Signature Detection"]["Block common ransomware encryption extensions"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Identify malicious signature strings in ransomware"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Block ransomware ransom notes"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Identify malware disguised as system programs"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Detect bundled malicious compressed packages"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Block high-risk malicious scripts (PS1/VBS/JS)"] = true;
                // File Encryption Behavior Protection
                updatedProtectItems["File Encryption Behavior Protection"]["Block cross-host batch file encryption in shared directories"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Priority protect Desktop/Documents/Downloads directories"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Block mass file encryption in short time"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Block batch rename and batch delete of documents"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch hidden file generation"] = true;
                // Malicious Process Behavior Blocking
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block suspicious script file execution"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block WMIC remote command lateral movement"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious invocation of system tools"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block PowerShell/CMD malicious parameter execution"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious creation/modification of scheduled tasks"] = true;
                // ========== System Runtime Control ==========
                updatedProtectItems["System Runtime Control"]["Protect volume shadow copies from malicious deletion"] = true;
                updatedProtectItems["System Runtime Control"]["Real-time intercept high-entropy encrypted suspicious files"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent malicious Hosts file tampering"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent malicious system time modification"] = true;
                updatedProtectItems["System Runtime Control"]["Protect critical system configuration from tampering"] = true;
                updatedProtectItems["System Runtime Control"]["Block abnormal disk unmounting and formatting"] = true;
                updatedProtectItems["System Runtime Control"]["Real-time block malicious system service disabling"] = true;
                updatedProtectItems["System Runtime Control"]["Block malicious system restore point deletion"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent drive letter and partition permission malicious modification"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent Group Policy critical configuration tampering"] = true;
            }
            else if (plan == "Enhanced Protection")
            {
                // Ransomware Signature Detection (full)
                updatedProtectItems["Ransomware Signature Detection"]["Block common ransomware encryption extensions"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Identify malicious signature strings in ransomware"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Block ransomware ransom notes"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Identify malware disguised as system programs"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Detect bundled malicious compressed packages"] = true;
                updatedProtectItems["Ransomware Signature Detection"]["Block high-risk malicious scripts (PS1/VBS/JS)"] = true;
                // File Encryption Behavior Protection (all)
                updatedProtectItems["File Encryption Behavior Protection"]["Block cross-host batch file encryption in shared directories"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Priority protect Desktop/Documents/Downloads directories"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Block mass file encryption in short time"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Block batch rename and batch delete of documents"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch hidden file generation"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)"] = true;
                updatedProtectItems["File Encryption Behavior Protection"]["Block programs locking a large number of files (may cause false positives, enable cautiously)"] = true;
                // Malicious Process Behavior Blocking (all)
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious system backup deletion commands"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block suspicious script file execution"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block WMIC remote command lateral movement"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious invocation of system tools"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block PowerShell/CMD malicious parameter execution"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block malicious creation/modification of scheduled tasks"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block suspicious DLL injection into process memory (may cause false positives, enable cautiously)"] = true;
                updatedProtectItems["Malicious Process Behavior Blocking"]["Block remote injection and process parasitism (may cause false positives, enable cautiously)"] = true;
                // ========== System Runtime Control ==========
                updatedProtectItems["System Runtime Control"]["Protect volume shadow copies from malicious deletion"] = true;
                updatedProtectItems["System Runtime Control"]["Real-time intercept high-entropy encrypted suspicious files"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent malicious Hosts file tampering"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent malicious system time modification"] = true;
                updatedProtectItems["System Runtime Control"]["Protect critical system configuration from tampering"] = true;
                updatedProtectItems["System Runtime Control"]["Block abnormal disk unmounting and formatting"] = true;
                updatedProtectItems["System Runtime Control"]["Real-time block malicious system service disabling"] = true;
                updatedProtectItems["System Runtime Control"]["Block malicious system restore point deletion"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent drive letter and partition permission malicious modification"] = true;
                updatedProtectItems["System Runtime Control"]["Prevent Group Policy critical configuration tampering"] = true;
            }
            // Copy updated dictionary items back to original dictionary (to preserve reference in other code)
            foreach (var key in updatedProtectItems.Keys)
            {
                // Each group's inner dictionary is replaced while ProtectItems itself stays the
                // same object. The card handlers look groups up through ProtectItems on every use,
                // so they follow the new inner dictionaries.
                ProtectItems[key] = updatedProtectItems[key];
            }
            
            RefreshProtectMenu_CardStyle();
            bool isCustom = (plan == "Custom Protection");
            // This runs after the rebuild, which had set Enabled from allowEdit (Custom and not
            // running). The value passed here depends on the plan alone and is what the checkboxes
            // end up with.
            SetAllProtectCheckEnable(isCustom);
            // Score and global status are recomputed from the new item values.
            CalculateProtectScore();
            UpdateGlobalStatus();
        }

        // 设置所有防护 CheckBox 的启用状态
        private void SetAllProtectCheckEnable(bool isEnable)
        {
            try
            {
                // Invoke marshals the call to the UI thread, where the method runs again with the
                // same argument. Any exception, in either place, is swallowed by the catch below.
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action<bool>(SetAllProtectCheckEnable), isEnable);
                    return;
                }

                // 遍历所有已保存的防护 CheckBox
                foreach (CheckBox chk in _protectChecks)
                {
                    // _protectChecks holds the item checkboxes added in the last rebuild, and the
                    // disposal check skips any that have been torn down.
                    if (chk != null && !chk.IsDisposed)
                    {
                        chk.Enabled = isEnable;
                    }
                }
                
                // 额外保险：从 pnlProtect 的控件树中查找所有防护 CheckBox
                if (pnlProtect != null && !pnlProtect.IsDisposed)
                {
                    // The walk follows the card nesting built by RefreshProtectMenu_CardStyle:
                    // container, border, inner panel, header panel. Item checkboxes sit directly
                    // in the inner panel, so this path reaches the group checkboxes in each
                    // header. The bottom notice panel holds only a Label and adds nothing.
                    foreach (Control cardContainer in pnlProtect.Controls)
                    {
                        if (cardContainer != null && cardContainer is Panel)
                        {
                            foreach (Control cardBorder in cardContainer.Controls)
                            {
                                if (cardBorder != null && cardBorder is Panel)
                                {
                                    foreach (Control cardInnerPanel in cardBorder.Controls)
                                    {
                                        if (cardInnerPanel != null && cardInnerPanel is Panel)
                                        {
                                            foreach (Control centerAreaPanel in cardInnerPanel.Controls)
                                            {
                                                if (centerAreaPanel != null && centerAreaPanel is Panel)
                                                {
                                                    foreach (Control chkItem in centerAreaPanel.Controls)
                                                    {
                                                        if (chkItem != null)
                                                        {
                                                            CheckBox chk = chkItem as CheckBox;
                                                            if (chk != null && !chk.IsDisposed)
                                                            {
                                                                chk.Enabled = isEnable;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常，避免影响其他功能
            }
        }

        /// <summary>
        /// Discards and rebuilds every card from ProtectItems, _menuExpandState and the plan combo.
        /// Each card is a nest of panels whose header holds a three-state group box, an arrow and a
        /// title; an expanded card adds one checkbox per item. Handlers on these controls call back
        /// into this method, so toggling a group or its expansion triggers a full rebuild.
        /// </summary>
        private void RefreshProtectMenu_CardStyle()
        {
            // 保存当前滚动位置
            int currentScrollPosition = pnlProtect.VerticalScroll.Value;

            // Clearing pnlProtect disposes every card, and the rebuild below creates new CheckBox
            // objects. Any reference held from before this call points at a disposed control,
            // which is why _protectChecks is emptied and refilled in step.
            foreach (Control oldCard in pnlProtect.Controls.Cast<Control>().ToList()) oldCard.Dispose();
            pnlProtect.Controls.Clear();
            _protectChecks.Clear(); // 防护 CheckBox 列表已刷新

            // Cards start 75 px down and are stacked with a 12 px gap. cardWidth is ContentWidth
            // less 18 px on the left and 5 px on the right, so a ContentWidth of 780 gives 757.
            int y = 75;
            int cardX = 18;
            int cardRightMargin = 5;
            int cardWidth = ContentWidth - cardX - cardRightMargin;

            Color COLOR_SUB_BG = Color.FromArgb(245, 245, 245);
            Color COLOR_CARD_BORDER = Color.FromArgb(230, 230, 230);

            // 获取当前防护方案，只对自定义防护可编辑
            var topProtectCombo = pnlProtectTopBar.Controls["cboProtectPlan"] as ComboBox;
            // Editing needs both the Custom plan and stopped protection. The plan is read from the
            // combo's text on every rebuild.
            bool allowEdit = (topProtectCombo.Text == "Custom Protection" && !_isRunning);

            // 隐藏指定的防护项，及其所在整个维度（我们把要隐藏的标准端子放在字符串数组里统一过滤）
            string[] hiddenItems = new string[0];
            
            // hiddenItems is empty, so every item is visible and the Count check only skips a
            // group with no items at all. _menuExpandState must hold an entry for every group key,
            // since it is read with the indexer.
            foreach (var group in ProtectItems)
            {
                // 获取当前维度需要显示的防护项（过滤掉隐藏项）
                var visibleItems = group.Value.Where(item => !hiddenItems.Contains(item.Key)).ToList();
                
                // 如果当前维度没有需要显示的防护项，跳过
                if (visibleItems.Count == 0)
                    continue;
                
                // 防护维度卡片容器
                int cardHeight = CARD_HEIGHT;
                // A collapsed card is CARD_HEIGHT tall. Expanded, it grows by 41 px per visible
                // item, so 6 items add 246 px. The item rows themselves advance by ITEM_HEIGHT
                // starting from CARD_HEIGHT.
                if (_menuExpandState[group.Key]) cardHeight += 41 * visibleItems.Count;
                Panel cardContainer = new Panel
                {
                    Location = new Point(cardX, y),
                    Size = new Size(cardWidth, cardHeight),
                    BackColor = COLOR_CARD,
                    Padding = new Padding(1)
                };

                // 卡片边框面板
                Panel cardBorder = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = COLOR_CARD_BORDER
                };

                Panel cardInnerPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = COLOR_CARD
                };

                cardBorder.Controls.Add(cardInnerPanel);
                cardContainer.Controls.Add(cardBorder);

                Panel centerAreaPanel = new Panel
                {
                    Location = new Point(10, 7),
                    Size = new Size(cardWidth - 20, 36),
                    BackColor = COLOR_SUB_BG
                };
                // The header is 36 px tall, so centerY = (36 − 24) / 2 = 6 centres the 24 px arrow
                // and title. The 16 px group box is placed at y 12.
                cardInnerPanel.Controls.Add(centerAreaPanel);

                // 垂直居中计算
                int centerY = (centerAreaPanel.Height - 24) / 2;

                // 维度多态复选框
                var chkGroup = new CheckBox
                {
                    ThreeState = true,
                    CheckState = GetGroupCheckState(visibleItems.ToDictionary(i => i.Key, i => i.Value)),
                    Location = new Point(8, centerY + 6),
                    Size = new Size(16, 16),
                    Tag = group.Key,
                    Text = "",
                    Enabled = allowEdit // 防护维度复选框根据当前方案启用/禁用
                };
                // 只对复选框本身响应防护维度点击事件
                chkGroup.MouseDown += (s, e) =>
                {
                    // The new state comes from the items, not from the box's own three-state
                    // cycle, and the rebuild replaces the box anyway. If every visible item is on,
                    // all are turned off; otherwise all are turned on, so 3 of 5 on becomes 5 of
                    // 5.
                    if (e.Button == MouseButtons.Left)
                    {
                        // 当防护维度复选框被点击时，将所有子项设置为与当前维度相同
                        bool isChecked = !visibleItems.All(i => ProtectItems[group.Key][i.Key]);
                        // visibleItems is a snapshot list taken when this card was built, so the
                        // current values are read from, and the new ones written into,
                        // ProtectItems; the rebuild below reads them back from there.
                        foreach (var item in visibleItems)
                        {
                            ProtectItems[group.Key][item.Key] = isChecked;
                        }
                        RefreshProtectMenu_CardStyle();
                        CalculateProtectScore();
                        UpdateGlobalStatus();
                    }
                };
                centerAreaPanel.Controls.Add(chkGroup);

                // 展开/收起图标
                var lblArrow = new Label
                {
                    Text = _menuExpandState[group.Key] ? "▼" : "▶",
                    Location = new Point(chkGroup.Right + 10, centerY),
                    Size = new Size(24, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                centerAreaPanel.Controls.Add(lblArrow);

                // 防护维度标题
                var lblGroupTitle = new Label
                {
                    Text = group.Key,
                    Location = new Point(lblArrow.Right + 10, centerY),
                    Size = new Size(centerAreaPanel.Width - lblArrow.Right - 20, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                centerAreaPanel.Controls.Add(lblGroupTitle);

                // 点击切换维度维度展开收起逻辑
                Action toggleExpand = () =>
                {
                    // group is the foreach variable, and C# gives each iteration its own copy, so
                    // each card's handlers capture their own group name.
                    string groupKey = group.Key;
                    // Only _menuExpandState changes here, yet the whole list is rebuilt because
                    // the height of this card and the position of every card below depend on it.
                    _menuExpandState[groupKey] = !_menuExpandState[groupKey];
                    RefreshProtectMenu_CardStyle();
                    CalculateProtectScore();
                    UpdateGlobalStatus();
                    pnlProtect.PerformLayout();
                };

                // The header panel and both labels share one toggle. The group checkbox is not
                // wired to it, so clicking the box sets items instead of expanding the card.
                centerAreaPanel.Click += (s, e) => toggleExpand();
                lblArrow.Click += (s, e) => toggleExpand();
                lblGroupTitle.Click += (s, e) => toggleExpand();

                // 维度子项
                int itemY = CARD_HEIGHT;
                if (_menuExpandState[group.Key])
                {
                    foreach (var item in visibleItems)
                    {
                        // Item boxes go straight into the inner panel below the header, starting
                        // at CARD_HEIGHT + 8 and moving down ITEM_HEIGHT per row.
                        var chk = new CheckBox
                        {
                            Text = item.Key,
                            Checked = ProtectItems[group.Key][item.Key],
                            Location = new Point(25, itemY + 8),
                            AutoSize = true,
                            Font = new Font("Segoe UI", 9),
                            Enabled = allowEdit // 防护项复选框根据当前方案启用/禁用
                        };

                        // 检查保护是否正在运行，阻止防护项的修改
                        chk.CheckedChanged += (s, e) =>
                        {
                            // Example while running: an item stored as on is unticked. Checked is
                            // false and differs from true, so the box is set back to true. That
                            // re-enters this handler, finds a match and returns, and the message
                            // is then shown once.
                            if (_isRunning)
                            {
                                // Putting the box back raises this handler again; that call finds
                                // the box matching ProtectItems and stops here.
                                if (chk.Checked == ProtectItems[group.Key][item.Key]) return;
                                // 保护正在运行，阻止更改
                                chk.Checked = !chk.Checked; // 立即恢复原状态
                                MessageBox.Show("Protection is already running, cannot modify protection rules!\nPlease stop protection first.", 
                                    "Operation Blocked", 
                                    MessageBoxButtons.OK, 
                                    MessageBoxIcon.Warning);
                                return;
                            }

                            var c = s as CheckBox;
                            // c.Text is the item name copied from item.Key, so it indexes the same
                            // entry. Only the group box state is refreshed, not the whole list, so
                            // this checkbox stays alive while its own event is still running.
                            ProtectItems[group.Key][c.Text] = c.Checked;
                            RefreshGroupCheckState(group.Key);
                            CalculateProtectScore();
                        };

                        cardInnerPanel.Controls.Add(chk);
                        _protectChecks.Add(chk); // 保存引用，便于重渲染后拿到真实存活控件
                        itemY += ITEM_HEIGHT;
                    }
                }

                pnlProtect.Controls.Add(cardContainer);
                // The next card starts below this card's height plus a 12 px gap.
                y += cardHeight + 12;
            }

            // Add global notice + scroll padding in one bottom panel
            Panel bottomPanel = new Panel
            {
                Location = new Point(cardX, y),
                Width = cardWidth,
                Height = CARD_HEIGHT,
                BackColor = Color.FromArgb(240, 248, 235),
                Padding = new Padding(18, 8, 18, 8)
            };

            // The notice panel sits after the last card, so together with AutoScrollMargin it sets
            // how far the page can scroll.
            Label lblNotice = new Label
            {
                Text = "Note: 32 detection rules with signature + behavior dual analysis cover the complete ransomware kill chain and block 0-day attacks.",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Black,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            bottomPanel.Controls.Add(lblNotice);
            pnlProtect.Controls.Add(bottomPanel);

            // Restore scroll position
            pnlProtect.VerticalScroll.Value = currentScrollPosition;
            // The saved offset is written back after all cards are added, so expanding a group or
            // changing a rule does not jump the view to the top. PerformLayout then applies the
            // new positions.
            pnlProtect.PerformLayout();
        }
        //判断防护维度的多态复选框状态
        private CheckState GetGroupCheckState(Dictionary<string, bool> items)
        {
            // Example: {on, off} gives Indeterminate. An empty dictionary satisfies both All tests
            // and returns Checked, because the first test is checked first.
            bool allChecked = items.Values.All(x => x);
            bool noneChecked = items.Values.All(x => !x);
            if (allChecked) return CheckState.Checked;
            if (noneChecked) return CheckState.Unchecked;
            return CheckState.Indeterminate;
        }
        //刷新防护维度的多态复选框状态
        private void RefreshGroupCheckState(string groupKey)
        {
            // The whole group is read here, not the visible list used to build the card. The two
            // are the same while hiddenItems is empty.
            var items = ProtectItems[groupKey];
            var state = GetGroupCheckState(items);
            foreach (Control cardContainer in pnlProtect.Controls)
            {
                if (cardContainer is Panel containerPanel)
                {
                    foreach (Control cardBorder in containerPanel.Controls)
                    {
                        if (cardBorder is Panel borderPanel)
                        {
                            foreach (Control cardInnerPanel in borderPanel.Controls)
                            {
                                if (cardInnerPanel is Panel innerPanel)
                                {
                                    foreach (Control centerAreaPanel in innerPanel.Controls)
                                    {
                                        if (centerAreaPanel is Panel area)
                                        {
                                            foreach (Control chkCtrl in area.Controls)
                                            {
                                                // Group boxes are the only controls given a Tag and
                                                // the only CheckBoxes inside a header panel, so the
                                                // Tag match picks the card for groupKey. The method
                                                // returns at the first match and changes nothing if
                                                // the group has no card.
                                                if (chkCtrl is CheckBox chk && chk.Tag != null && chk.Tag.ToString() == groupKey)
                                                {
                                                    chk.CheckState = state;
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
