/*
 * Builds the settings page inside pnlSetting as two side-by-side group boxes: option checkboxes, a
 * statistics reset and quarantine folder tools on the left, and a list of trusted entries with add
 * and delete controls on the right. Each checkbox starts from its Config value, and its handler
 * writes the new value back and calls SaveConfig straight away, so the page has no separate save
 * step. The list box is a flattened view of Config.TrustedFiles, TrustedDirs and TrustedProcesses.
 * Adding and clearing entries rebuild it through RefreshWhitelistUI, while deleting edits the rows
 * and the Config lists in place. The whitelist methods all work on lstWhitelist, which
 * InitSettingPage creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        // 初始化设置页
        private void InitSettingPage()
        {
            // Clearing first lets the page be rebuilt by calling this method again. The form
            // fields such as chkCloseToTray and lstWhitelist are then reassigned to the new
            // controls. AutoScroll lets the fixed-height layout below scroll when the panel is
            // shorter.
            pnlSetting.Controls.Clear();
            pnlSetting.AutoScroll = true;

            // 主容器：加宽+增加顶部内边距+增大高度
            Panel pnlMainLayout = new Panel
            {
                Dock = DockStyle.Top,
                Height = 510, // 增大间距，解决遮挡
                Padding = new Padding(10, CONTENT_PADDING, 25, 0) // 上下左右内边距舒适
            };

            // 2列表格：左右各占50%
            TableLayoutPanel tableMain = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Width = pnlSetting.Width,
                Height = 500, // 主表格高度加大
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            // The two 50% columns split the width evenly between the basic-settings group (column
            // 0) and the trusted-zone group (column 1).
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // ======================= 左侧分组框 =======================
            GroupBox gbBasic = new GroupBox
            {
                Text = "Basic Settings",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Margin = new Padding(0, 0, 7, 0)
            };

            // There are eleven rows. Rows 0 to 8 hold one checkbox each, row 9 holds the reset
            // button and row 10 holds the quarantine panel. RowCount must match the RowStyles
            // added below.
            TableLayoutPanel tableBasicInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 11,
                AutoSize = false,
                Margin = new Padding(0)
            };
            // Nine fixed 30 px checkbox rows plus 45 and 130 give 9×30 + 45 + 130 = 445 px, which
            // fits inside the 500 px main table.
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            // The 45 px row fits the 32 px reset button plus its top and bottom margins (6 + 4),
            // which come to 42 px.
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            // The 130 px row holds the 120 px quarantine panel with a little room to spare.
            tableBasicInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 130)); // 隔离区路径区域
            tableBasicInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tableBasicInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // 1. Auto-protection on boot
            CheckBox chkAutoAll = new CheckBox
            {
                Text = "Auto-start real-time protection on boot",
                Checked = Config.AutoStart && Config.AutoStartProtect,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // One checkbox drives two Config flags, so both are always written together. It starts
            // checked only when both are true: for example, AutoStart true and AutoStartProtect
            // false shows unchecked, and ticking it sets both to true.
            chkAutoAll.CheckedChanged += (s, e) =>
            {
                bool val = chkAutoAll.Checked;
                Config.AutoStart = val;
                Config.AutoStartProtect = val;
                // SetAutoStart is called before SaveConfig, on both checking and unchecking, with
                // the same value stored in the two flags.
                SetAutoStart(val);
                SaveConfig();
            };
            tableBasicInner.Controls.Add(chkAutoAll, 0, 0);
            // Spanning both columns keeps the long label from being clipped to half the group
            // width. The same pattern is repeated for every row below.
            tableBasicInner.SetColumnSpan(chkAutoAll, 2);

            // 2. Minimize to tray on boot
            CheckBox chkAutoMinTray = new CheckBox
            {
                Text = "Minimize to system tray on startup",
                Checked = Config.AutoStartMinTray,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The handler only stores the flag and saves. It has no immediate effect on the window
            // here.
            chkAutoMinTray.CheckedChanged += (s, e) =>
            {
                Config.AutoStartMinTray = chkAutoMinTray.Checked;
                SaveConfig();
            };
            tableBasicInner.Controls.Add(chkAutoMinTray, 0, 1);
            tableBasicInner.SetColumnSpan(chkAutoMinTray, 2);

            // 3. Minimize to tray while running
            chkCloseToTray = new CheckBox
            {
                Text = "Hide to system tray when minimized",
                Checked = Config.CloseToTray,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The handler stores the flag and saves. Nothing else happens in this handler.
            chkCloseToTray.CheckedChanged += (s, e) =>
            {
                Config.CloseToTray = chkCloseToTray.Checked;
                SaveConfig();
            };
            tableBasicInner.Controls.Add(chkCloseToTray, 0, 2);
            tableBasicInner.SetColumnSpan(chkCloseToTray, 2);

            // 4. Show popup notifications on block
            chkShowAlert = new CheckBox
            {
                Text = "Show popup notifications on block",
                Checked = Config.ShowAlert,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // 5. Only high-risk popups
            CheckBox chkHighRiskOnlyAlert = new CheckBox
            {
                Text = "Only show popups for high-risk threats",
                Checked = Config.HighRiskAlertOnly,
                Enabled = Config.ShowAlert,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // This handler also fires when the ShowAlert handler below unchecks this box, so that
            // path saves the config twice.
            chkHighRiskOnlyAlert.CheckedChanged += (s, e) =>
            {
                Config.HighRiskAlertOnly = chkHighRiskOnlyAlert.Checked;
                SaveConfig();
            };
            // Row 4 is filled before row 3, because chkShowAlert's handler below needs
            // chkHighRiskOnlyAlert to already exist. TableLayoutPanel places controls by the given
            // cell, not by the order they are added.
            tableBasicInner.Controls.Add(chkHighRiskOnlyAlert, 0, 4);
            tableBasicInner.SetColumnSpan(chkHighRiskOnlyAlert, 2);
            // 4. Show alert
            chkShowAlert.CheckedChanged += (s, e) =>
            {
                // The flag makes any nested CheckedChanged on chkShowAlert, raised while this
                // handler runs, return at once. The finally block clears it even if a step throws.
                if (_isUpdatingCheckAlert) return;
                try
                {
                    _isUpdatingCheckAlert = true;
                    Config.ShowAlert = chkShowAlert.Checked;

                    // Turning popups off also forces high-risk-only off and greys it out, so the
                    // sub-option can never stay on while popups are off. Config is set directly as
                    // well, because unchecking an already unchecked box raises no event.
                    if (!chkShowAlert.Checked)
                    {
                        chkHighRiskOnlyAlert.Checked = false;
                        chkHighRiskOnlyAlert.Enabled = false;
                        Config.HighRiskAlertOnly = false;
                    }
                    else
                    {
                        chkHighRiskOnlyAlert.Enabled = true;
                    }

                    SaveConfig();
                    // The tray menu entry is found by its exact text and shows the inverse of
                    // ShowAlert. Renaming that menu item would silently stop this sync.
                    if (_trayMenu != null && !_trayMenu.IsDisposed)
                    {
                        try
                        {
                            foreach (ToolStripItem item in _trayMenu.Items)
                            {
                                if (item is ToolStripMenuItem mi && mi.Text == "Silent Mode (No Popups)")
                                {
                                    mi.Checked = !Config.ShowAlert;
                                    break;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
                finally
                {
                    _isUpdatingCheckAlert = false;
                }
            };
            tableBasicInner.Controls.Add(chkShowAlert, 0, 3);
            tableBasicInner.SetColumnSpan(chkShowAlert, 2);

            // 5. Self-protection
            chkSelfProtect = new CheckBox
            {
                Text = "Enable self-protection",
                Checked = Config.SelfProtect,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // EnableSelfProtect is called on both checking and unchecking, after the new flag is
            // saved. A message box then reports the new state.
            chkSelfProtect.CheckedChanged += (s, e) =>
            {
                Config.SelfProtect = chkSelfProtect.Checked;
                SaveConfig();
                EnableSelfProtect();
                MessageBox.Show(Config.SelfProtect ? "Self-protection enabled" : "Self-protection disabled");//自我保护
            };
            tableBasicInner.Controls.Add(chkSelfProtect, 0, 5);
            tableBasicInner.SetColumnSpan(chkSelfProtect, 2);

            var chkLightweight = new CheckBox
            {
                Text = "Lightweight mode (lower CPU/memory)",
                Checked = Config.LightweightMode,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The mode flag is only stored and saved here. The message box just confirms the new
            // state.
            chkLightweight.CheckedChanged += (s, e) =>
            {
                Config.LightweightMode = chkLightweight.Checked;
                SaveConfig();
                MessageBox.Show("Lightweight mode " + (Config.LightweightMode ? "enabled" : "disabled"), "Info");
            };
            tableBasicInner.Controls.Add(chkLightweight, 0, 6);
            tableBasicInner.SetColumnSpan(chkLightweight, 2);

            // 6. Disable real-time file monitoring
            CheckBox chkDisableFileMonitor = new CheckBox
            {
                Text = "Disable file monitoring (restart to restore)",
                Checked = !Config.FileMonitorEnabled,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The checkbox is the inverse of FileMonitorEnabled: checked means monitoring is off.
            // It is initialised with the same inversion.
            chkDisableFileMonitor.CheckedChanged += (s, e) =>
            {
                Config.FileMonitorEnabled = !chkDisableFileMonitor.Checked;
                SaveConfig();

                // If protection is currently running, restart it to apply the new setting
                if (_isRunning)
                {
                    // When protection is running, the new setting is applied by calling the stop
                    // and start click handlers directly, with null arguments, with a 300 ms pause
                    // between them on the calling thread. When protection is not running, the
                    // value is only saved.
                    btnStopProtect_Click(null, null);
                    Thread.Sleep(300);
                    btnStartProtect_Click(null, null);
                    AddProtectLog(
                        Config.FileMonitorEnabled ? "✅ File monitoring re-enabled" : "⏸️ File real-time monitoring temporarily disabled",
                        Form1.LogLevel.Info
                    );
                }
            };
            tableBasicInner.Controls.Add(chkDisableFileMonitor, 0, 7);
            tableBasicInner.SetColumnSpan(chkDisableFileMonitor, 2);

            // 7. Auto trust subdirectories
            CheckBox chkDirSubTrust = new CheckBox
            {
                Text = "Auto-inherit trust for subdirectories",
                Checked = Config.DirSubInheritTrust,
                Font = new Font("Segoe UI", 9.5f),
                Width = 320,
                Margin = new Padding(6, 3, 4, 3),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The flag is only stored and saved. Directory trust checks that read it are not in
            // this handler.
            chkDirSubTrust.CheckedChanged += (s, e) =>
            {
                Config.DirSubInheritTrust = chkDirSubTrust.Checked;
                SaveConfig();
            };
            tableBasicInner.Controls.Add(chkDirSubTrust, 0, 8);
            tableBasicInner.SetColumnSpan(chkDirSubTrust, 2);

            btnResetStats = new Button
            {
                Text = "Reset Block Statistics",
                Size = new Size(150, 32),
                BackColor = COLOR_BTN_INFO,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Margin = new Padding(4, 6, 4, 4)
            };
            btnResetStats.Click += (s, e) =>
            {
                // Both counters are zeroed only after the user confirms. SaveStats and
                // UpdateGlobalStatus follow, so the stored and displayed totals change together.
                if (MessageBox.Show("Are you sure you want to reset statistics?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    _todayBlockCount = 0;
                    _totalBlockCount = 0;
                    SaveStats();
                    UpdateGlobalStatus();
                    AddProtectLog("✅ Statistics reset", LogLevel.Info);
                }
            };
            tableBasicInner.Controls.Add(btnResetStats, 0, 9);
            tableBasicInner.SetColumnSpan(btnResetStats, 2);

            // 8. Quarantine management: label + description inline, more compact
            Label lblQuarantineTitle = new Label { Text = "Quarantine Location:", Font = new Font("Segoe UI", 9.5f), AutoSize = true };

            btnChangeQuarantinePath = new Button
            {
                Text = "Change Location",
                Size = new Size(105, 30),
                Font = new Font("Segoe UI", 9)
            };
            // The dialog is disposed by the using block on every path.
            btnChangeQuarantinePath.Click += (s, e) =>
            {
                using (var folderDialog = new FolderBrowserDialog())
                {
                    // The current folder is preselected only if it is set and still exists.
                    // Otherwise the dialog opens at its own default.
                    if (!string.IsNullOrEmpty(Config.QuarantinePath) && Directory.Exists(Config.QuarantinePath))
                        folderDialog.SelectedPath = Config.QuarantinePath; // Default to current path
                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The new path is saved before the directory is created. If
                        // CreateDirectory throws, the config already points to the new path.
                        Config.QuarantinePath = folderDialog.SelectedPath;
                        txtQuarantinePath.Text = folderDialog.SelectedPath;
                        SaveConfig();
                        // Directory.CreateDirectory does nothing when the folder already exists,
                        // so choosing an existing folder is harmless.
                        Directory.CreateDirectory(folderDialog.SelectedPath); // Create directory if it doesn't exist
                    }
                }
            };

            Button btnRestoreDefaultQuarantine = new Button
            {
                Text = "Restore Default",
                Size = new Size(105, 30),
                Font = new Font("Segoe UI", 9),
                Location = new Point(240, 0),
                UseVisualStyleBackColor = true,
                FlatStyle = FlatStyle.Standard
            };
            // Location (240, 0) puts this button 5 px right of Change Location, which starts at x
            // = 130 and is 105 px wide (ending at 235).
            btnRestoreDefaultQuarantine.FlatAppearance.BorderSize = 0;
            btnRestoreDefaultQuarantine.Click += (s, e) =>
            {
                // The default is a Quarantine folder under the application's startup directory,
                // for example <startup dir>\Quarantine. It is shown in the prompt before anything
                // changes.
                string defaultPath = Path.Combine(Application.StartupPath, "Quarantine");

                if (MessageBox.Show($"Restore default quarantine path?\n\n{defaultPath}",
                    "Confirm Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Config.QuarantinePath = defaultPath;
                    txtQuarantinePath.Text = defaultPath;
                    SaveConfig();

                    if (!Directory.Exists(defaultPath))
                    {
                        Directory.CreateDirectory(defaultPath);
                    }
                    MessageBox.Show("Default quarantine path restored!", "Success",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // The text box is read-only, so the quarantine path can only change through the two
            // buttons above, which update Config and this text together.
            txtQuarantinePath = new TextBox
            {
                ReadOnly = true,
                Text = Config.QuarantinePath,
                Font = new Font("Segoe UI", 9.5f),
                Width = 480
            };

            Button btnViewQuarantine = new Button
            {
                Text = "View Quarantine Files",
                Size = new Size(150, 32),
                BackColor = COLOR_BTN_INFO,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnViewQuarantine.Click += (s, e) =>
            {
                // Explorer is opened only on an existing folder. A missing folder gets a message
                // instead of an error.
                if (Directory.Exists(Config.QuarantinePath))
                {
                    Process.Start("explorer.exe", Config.QuarantinePath);
                }
                else
                {
                    MessageBox.Show("Quarantine directory does not exist!");
                }
            };

            // Empty quarantine button
            btnClearQuarantine = new Button
            {
                Text = "Empty Quarantine",
                Size = new Size(150, 32),
                BackColor = Color.Crimson,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnClearQuarantine.Click += (s, e) =>
            {
                // Nothing is deleted unless the user confirms. A missing quarantine folder leaves
                // notDeleted at 0, so it is reported as emptied.
                if (MessageBox.Show("Are you sure you want to empty the quarantine?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    int notDeleted = 0;
                    if (Directory.Exists(Config.QuarantinePath))
                    {
                        // Only top-level files are deleted. Subfolders and their contents stay. A
                        // file that is locked or lacks permission is skipped and counted.
                        foreach (var file in Directory.GetFiles(Config.QuarantinePath))
                        {
                            // Each file is deleted on its own, so one locked file does not stop
                            // the rest from being removed.
                            try { File.Delete(file); }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { notDeleted++; }
                        }
                    }
                    // If any file remains, only the count is shown and the method returns early,
                    // so no "emptied" log entry is written.
                    if (notDeleted > 0)
                    {
                        MessageBox.Show($"{notDeleted} file(s) could not be deleted (in use or access denied)");
                        return;
                    }
                    AddProtectLog("✅ Quarantine emptied", LogLevel.Info);
                    MessageBox.Show("Quarantine emptied");
                }
            };

            // Quarantine group layout
            Panel panelQuarantine = new Panel
            {
                Width = 580,
                Height = 120
            };
            // The panel is placed by absolute coordinates. The label and Change button share the
            // top line, the path box sits at y = 42, and the action buttons sit at y = 80. At 32
            // px tall they end at 112, inside the 120 px panel.
            lblQuarantineTitle.Location = new Point(0, 5);
            btnChangeQuarantinePath.Location = new Point(130, 0);
            txtQuarantinePath.Location = new Point(0, 42);
            btnViewQuarantine.Location = new Point(0, 80);
            // Empty Quarantine starts at x = 155, 5 px after View Quarantine Files, which is 150
            // px wide.
            btnClearQuarantine.Location = new Point(155, 80);
            panelQuarantine.Controls.AddRange(new Control[]
            {
                lblQuarantineTitle, btnChangeQuarantinePath, txtQuarantinePath,
                btnRestoreDefaultQuarantine,
                btnViewQuarantine, btnClearQuarantine
            });

            // The quarantine panel takes the last row (index 10, sized 130).
            tableBasicInner.Controls.Add(panelQuarantine, 0, 10);
            tableBasicInner.SetColumnSpan(panelQuarantine, 2);

            // The inner table is docked to fill the group box, and the group box is docked to fill
            // column 0 of the main table.
            gbBasic.Controls.Add(tableBasicInner);
            tableMain.Controls.Add(gbBasic, 0, 0);

            // ======================= 右侧分组框 =======================
            GroupBox gbWhitelist = new GroupBox
            {
                Text = "Trusted Zone (Directories/Files/Processes)",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Margin = new Padding(7, 0, 0, 0)
            };

            // Row 0 is fixed at 400 px for the 395 px list box. Row 1 auto-sizes to the button
            // panel.
            TableLayoutPanel tableWhitelist = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                RowStyles = { new RowStyle(SizeType.Absolute, 400), new RowStyle(SizeType.AutoSize) },
                Margin = new Padding(0)
            };

            // Whitelist ListBox: granular delete + Delete key
            lstWhitelist = new ListBox
            {
                Font = new Font("Segoe UI", 9),
                Margin = new Padding(4),
                HorizontalScrollbar = true,
                ScrollAlwaysVisible = true,
                SelectionMode = SelectionMode.MultiExtended,
                Size = new Size(343, 395)
            };
            // MultiExtended selection allows Shift and Ctrl ranges. The key handler adds Ctrl+A
            // and the Delete key on top of that.
            lstWhitelist.KeyDown += LstWhitelist_KeyDown;
            // The context menu is built here because InitWhitelistContextMenu assigns it to
            // lstWhitelist, so it must run after the list box is created.
            InitWhitelistContextMenu();// Whitelist right-click menu
            tableWhitelist.Controls.Add(lstWhitelist, 0, 0);
            tableWhitelist.SetColumnSpan(lstWhitelist, 2);

            // Button bar with even spacing
            btnAddDir = new Button { Text = "Add Directory", Size = new Size(88, 30), Font = new Font("Segoe UI", 9), Margin = new Padding(4) };
            // Add Directory, Add File and Add Process use named handlers. Delete Selected shares
            // DeleteSelectedWhitelistItems with the Delete key and the context menu.
            btnAddDir.Click += new EventHandler(BtnAddDir_Click);
            btnAddFile = new Button { Text = "Add File", Size = new Size(82, 30), Font = new Font("Segoe UI", 9), Margin = new Padding(4) };
            btnAddFile.Click += new EventHandler(BtnAddFile_Click);
            btnAddProcess = new Button { Text = "Add Process", Size = new Size(82, 30), Font = new Font("Segoe UI", 9), Margin = new Padding(4) };
            btnAddProcess.Click += new EventHandler(BtnAddProcess_Click);
            btnDeleteWhitelist = new Button { Text = "Delete Selected", Size = new Size(95, 30), Font = new Font("Segoe UI", 9), Margin = new Padding(4) };
            btnDeleteWhitelist.Click += (s, e) => DeleteSelectedWhitelistItems();

            // A plain Panel ignores the buttons' Margin values, so their positions come only from
            // the Location values set below.
            Panel panelButtons = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            panelButtons.Controls.Add(btnAddFile);
            panelButtons.Controls.Add(btnAddDir);
            panelButtons.Controls.Add(btnAddProcess);
            panelButtons.Controls.Add(btnDeleteWhitelist);

            // 关键：手动设置按钮精确间距
            btnAddDir.Location = new Point(2, 1);
            // Each button starts where the previous one ends, with no gap: Add Directory runs from
            // 2 to 90 (88 wide), Add File from 90 to 172, Add Process from 172 to 254, and Delete
            // Selected from 254 to 349.
            btnAddFile.Location = new Point(88 + 2, 1);
            btnAddProcess.Location = new Point(88 + 82 + 2, 1);
            btnDeleteWhitelist.Location = new Point(88 + 82 + 82 + 2, 1);

            tableWhitelist.Controls.Add(panelButtons, 0, 1);
            tableWhitelist.SetColumnSpan(panelButtons, 2);

            gbWhitelist.Controls.Add(tableWhitelist);
            tableMain.Controls.Add(gbWhitelist, 1, 0);

            pnlMainLayout.Controls.Add(tableMain);
            // The outer panel is added last, after every nested control has been attached.
            pnlSetting.Controls.Add(pnlMainLayout);
        }

        #region Settings page subfunctions (granular delete + Delete key support)

        // Refresh whitelist UI
        private void RefreshWhitelistUI()
        {
            // The scroll position is saved before clearing, because Items.Clear resets it.
            int topIndex = lstWhitelist.TopIndex;
            lstWhitelist.Items.Clear();
            // Rows are added in a fixed order: files, then directories, then processes. Blank or
            // whitespace entries stay in Config but are not shown, so row indexes do not line up
            // with any single Config list.
            Config.TrustedFiles.ForEach(s => { if (!string.IsNullOrWhiteSpace(s)) lstWhitelist.Items.Add(s); });
            Config.TrustedDirs.ForEach(s => { if (!string.IsNullOrWhiteSpace(s)) lstWhitelist.Items.Add(s); });
            Config.TrustedProcesses.ForEach(s => { if (!string.IsNullOrWhiteSpace(s)) lstWhitelist.Items.Add(s); });
            // If the list shrank below the old top row, it scrolls to the last item instead. For
            // example, a top index of 20 with 15 rows left sets TopIndex to 14. An empty list
            // leaves TopIndex unset.
            if (topIndex < lstWhitelist.Items.Count)
                lstWhitelist.TopIndex = topIndex;
            else if (lstWhitelist.Items.Count > 0)
                lstWhitelist.TopIndex = lstWhitelist.Items.Count - 1;
        }

        // Delete with Delete key
        private void LstWhitelist_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+A select all
            if (e.Control && e.KeyCode == Keys.A)
            {
                // Every row is selected one index at a time. Marking the key as handled stops the
                // list box from also processing Ctrl+A itself.
                for (int i = 0; i < lstWhitelist.Items.Count; i++)
                    lstWhitelist.SetSelected(i, true);
                e.Handled = true;
                return;
            }
            // Delete key delete selected items
            if (e.KeyCode == Keys.Delete)
            {
                // Delete goes through the same routine as the button and the menu, so all three
                // paths behave alike, including the prompt when nothing is selected.
                DeleteSelectedWhitelistItems();
                e.Handled = true;
            }
        }

        // Right-click context menu
        private void InitWhitelistContextMenu()
        {
            // The menu is stored in _lstWhitelistMenu and attached at the end, so right-clicking
            // the list shows Select All, Delete Selected and Clear All.
            _lstWhitelistMenu = new ContextMenuStrip();
            ToolStripMenuItem menuSelectAll = new ToolStripMenuItem("Select All");
            menuSelectAll.Click += (s, e) =>
            {
                for (int i = 0; i < lstWhitelist.Items.Count; i++)
                    lstWhitelist.SetSelected(i, true);
            };
            ToolStripMenuItem menuDelete = new ToolStripMenuItem("Delete Selected");
            menuDelete.Click += (s, e) => DeleteSelectedWhitelistItems();
            ToolStripMenuItem menuClear = new ToolStripMenuItem("Clear All");
            menuClear.Click += (s, e) =>
            {
                if (MessageBox.Show("Are you sure you want to clear all whitelist entries?", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Clear All empties all three Config lists, including blank entries the list
                    // box never showed. It then saves and rebuilds the view.
                    Config.TrustedFiles.Clear();
                    Config.TrustedDirs.Clear();
                    Config.TrustedProcesses.Clear();
                    SaveConfig();
                    RefreshWhitelistUI();
                }
            };

            _lstWhitelistMenu.Items.Add(menuSelectAll);
            _lstWhitelistMenu.Items.Add(menuDelete);
            _lstWhitelistMenu.Items.Add(new ToolStripSeparator());
            _lstWhitelistMenu.Items.Add(menuClear);

            lstWhitelist.ContextMenuStrip = _lstWhitelistMenu;
        }

        // Unified multi-item delete function
        private void DeleteSelectedWhitelistItems()
        {
            // With nothing selected, the user gets a prompt and no change is made to Config or the
            // list.
            if (lstWhitelist.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select items first", "Info");
                return;
            }

            int topIndex = lstWhitelist.TopIndex;
            // For a multi-selection, SelectedIndex gives the first selected row. It is captured
            // before any removal to decide which row to select afterwards.
            int currentSelectedIndex = lstWhitelist.SelectedIndex;

            // Cache selected items
            List<string> itemsToDelete = lstWhitelist.SelectedItems.Cast<string>().ToList();

            // Delete from bottom up to avoid index issues
            for (int i = lstWhitelist.Items.Count - 1; i >= 0; i--)
            {
                // Rows are matched by text, so any row whose text equals a selected entry is
                // removed, even if that row itself was not selected. Walking from the last index
                // down keeps the lower indexes valid while RemoveAt shifts the rows.
                if (itemsToDelete.Contains(lstWhitelist.Items[i].ToString()))
                {
                    string item = lstWhitelist.Items[i].ToString();
                    // Delete from config
                    Config.TrustedFiles.Remove(item);
                    Config.TrustedDirs.Remove(item);
                    Config.TrustedProcesses.Remove(item);
                    lstWhitelist.Items.RemoveAt(i);
                }
            }

            // The config is saved once, after all rows are removed, rather than once per row.
            SaveConfig();
            lstWhitelist.TopIndex = topIndex; // Restore scroll position

            // Maintain selection position
            if (lstWhitelist.Items.Count > 0)
            {
                // Selection moves to the row just above the first deleted one, clamped to the
                // list. For example, deleting rows 3 and 4 of six leaves four rows and selects row
                // 2, and deleting from row 0 selects the new row 0.
                int targetIndex = currentSelectedIndex - 1;
                if (targetIndex < 0) targetIndex = 0;
                if (targetIndex >= lstWhitelist.Items.Count) targetIndex = lstWhitelist.Items.Count - 1;

                lstWhitelist.SelectedIndex = targetIndex;
                lstWhitelist.Focus(); // Keep focus for Delete key continuation
            }
        }

        // Add trusted directory
        private void BtnAddDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Paths are normalised with GetFullPath, and existing entries are normalised
                    // too before a case-insensitive compare. So a stored "C:\Tools\..\Work" counts
                    // as a duplicate of "c:\work".
                    string fullPath = Path.GetFullPath(dlg.SelectedPath);
                    if (!Config.TrustedDirs.Any(d => string.Equals(Path.GetFullPath(d), fullPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The normalised form is the one stored, so later duplicate checks compare
                        // like with like.
                        Config.TrustedDirs.Add(fullPath);
                        SaveConfig();
                        RefreshWhitelistUI();
                        MessageBox.Show("Directory added to whitelist:\n" + fullPath, "Info");
                    }
                    else
                    {
                        MessageBox.Show("Directory already in whitelist", "Info");
                    }
                }
            }
        }

        // Add trusted file
        private void BtnAddFile_Click(object sender, EventArgs e)
        {
            // Multiselect lets one dialog add several files. Each file is checked for duplicates
            // and normalised like directories.
            using (OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "All files|*.*",
                Title = "Select whitelist files (multiple selection allowed)",
                Multiselect = true
            })
            {
                if (openFileDialog.ShowDialog() != DialogResult.OK) return;

                int addedCount = 0;
                int skippedCount = 0;

                // Process each selected file
                foreach (string filePath in openFileDialog.FileNames)
                {
                    // A path that makes GetFullPath throw, whether the new one or a stored entry
                    // being compared, is caught and counted under skippedCount along with
                    // duplicates.
                    try
                    {
                        // Get full path once
                        string fullPath = Path.GetFullPath(filePath);

                        // Check if already exists
                        if (Config.TrustedFiles.Any(f =>
                            string.Equals(Path.GetFullPath(f), fullPath, StringComparison.OrdinalIgnoreCase)))
                        {
                            skippedCount++;
                            continue;
                        }

                        // Add to whitelist
                        Config.TrustedFiles.Add(fullPath);
                        addedCount++;
                    }
                    catch
                    {
                        // Count invalid paths as skipped
                        skippedCount++;
                    }
                }

                // Save and refresh only once
                SaveConfig();
                // SaveConfig and RefreshWhitelistUI run once after the loop, even when nothing was
                // added, so the result dialog always follows a save.
                RefreshWhitelistUI();

                // Show detailed result
                MessageBox.Show(
                    $"Operation complete\n\n✅ Added: {addedCount} file(s)\n⏭️ Skipped (already exists): {skippedCount}",
                    "Batch Add Result"
                );
            }
        }

        #endregion
    }
}
