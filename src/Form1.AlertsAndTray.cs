/*
 * Shows alerts to the user and keeps the main form available from the notification area.
 * ShowAlertPopup filters each message by the config and by keywords, moves to the UI thread, and
 * builds a borderless toast. The toast slides up at the bottom-right of the primary screen, fades
 * in, and after 4.5 seconds slides away and disposes itself; its View Log button opens the log
 * panel. ShowSuspiciousArchiveDialog builds a modal Yes/No dialog, and its result tells the caller
 * whether to quarantine the file. InitTray creates the tray icon once, and RebuildTrayMenu
 * recreates the menu so its labels match the current state; the Exit item and Form1_FormClosing
 * stop the watchers, save state and remove the icon.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using WinRansomProtect;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Can be called from any thread. All filtering runs first, on the caller's thread, so a
        /// message that is filtered out costs no UI work at all.
        /// </summary>
        private void ShowAlertPopup(string msg, bool requireConfirmation = false)
        {
            // Silent mode sets ShowAlert to false, and then every popup is dropped here, before
            // any keyword test.
            if (!Config.ShowAlert)
                return;

            if (Config.HighRiskAlertOnly)
            {
                // When HighRiskAlertOnly is set, a message must contain one of these words, in any
                // case, as a plain substring. For example, "Blocked DLL Injection attempt" passes
                // and "Scan finished" returns silently. Matching is by substring, so "format" also
                // matches any word that contains it.
                string[] highRiskKeywords = new string[]
                {
                    "ransomware", "encryption extension", "malicious command",
                    "delete backup", "remote injection", "lateral movement",
                    "DLL injection", "format", "disable service"
                };
                bool isHighRisk = highRiskKeywords.Any(k => msg.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!isHighRisk)
                    return;
            }

            // The form and its controls must be created on the UI thread. Invoke runs the method
            // again there and blocks the caller until the popup is shown and its timers have
            // started.
            if (InvokeRequired)
            {
                Invoke(new Action(() => ShowAlertPopup(msg)));
                return;
            }

            // The red test runs before the orange test, so a message such as "blocked suspicious
            // file" is shown in red. The colour, title and icon all come from these same two
            // flags.
            string lowerMsg = msg.ToLower();
            bool isRed = lowerMsg.Contains("ransomware") || lowerMsg.Contains("blocked")
                      || lowerMsg.Contains("encryption") || msg.Contains("blocked") || msg.Contains("ransom");
            bool isOrange = lowerMsg.Contains("warning") || msg.Contains("suspicious")
                         || lowerMsg.Contains("suspicious") || lowerMsg.Contains("malicious");
            Color color = isRed ? Color.FromArgb(220, 50, 50) :
                          isOrange ? Color.FromArgb(230, 160, 40) :
                          Color.FromArgb(52, 152, 219);
            string title = isRed ? "WinRansomProtect - Threat Blocked" :
                           isOrange ? "WinRansomProtect - Suspicious Activity" :
                           "WinRansomProtect - Notification";
            string icon = isRed ? "🛡️" : isOrange ? "⚠️" : "ℹ️";

            // The control positions and border drawing below assume this fixed size of 420 by 130
            // pixels.
            int popupWidth = 420;
            int popupHeight = 130;
            Form popup = new Form();
            popup.Size = new Size(popupWidth, popupHeight);
            popup.StartPosition = FormStartPosition.Manual;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            popup.Location = new Point(screen.Width - popupWidth - 20, screen.Height);
            popup.FormBorderStyle = FormBorderStyle.None;
            popup.BackColor = Color.White;
            popup.TopMost = true;
            popup.ShowInTaskbar = false;
            // The popup starts fully transparent; the entrance timer raises Opacity to 1 over its
            // first 25 steps.
            popup.Opacity = 0;

            // Clips the window to a rectangle with rounded corners of radius 15; the grey border
            // in Paint is drawn inside this region.
            IntPtr region = CreateRoundRectRgn(0, 0, popupWidth, popupHeight, 15, 15);
            popup.Region = Region.FromHrgn(region);

            Panel accentBar = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = color };

            Label iconLabel = new Label
            {
                Text = icon, Location = new Point(18, 22), Size = new Size(44, 44),
                Font = new Font("Segoe UI", 28f), TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };

            Label titleLabel = new Label
            {
                Text = title, Location = new Point(74, 16), Size = new Size(280, 28),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30), BackColor = Color.Transparent
            };

            // Long messages are cut at 65 characters. A 100-character message shows its first 65
            // characters plus "...", 68 characters in all.
            string shortMsg = msg.Length > 65 ? msg.Substring(0, 65) + "..." : msg;
            Label msgLabel = new Label
            {
                Text = shortMsg, Location = new Point(74, 48), Size = new Size(280, 40),
                Font = new Font("Segoe UI", 9.25f), ForeColor = Color.FromArgb(70, 70, 70),
                BackColor = Color.Transparent
            };

            Label closeLabel = new Label
            {
                Text = "✕", Location = new Point(popupWidth - 34, 8), Size = new Size(24, 24),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 150, 150), TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand, BackColor = Color.Transparent
            };
            // The close button, View Log and the exit timer can each dispose the popup, so every
            // path first checks that it is not already disposed or disposing.
            closeLabel.Click += (s, e) => { if (!popup.IsDisposed && !popup.Disposing) { popup.Close(); popup.Dispose(); } };
            closeLabel.MouseEnter += (s, e) => { closeLabel.ForeColor = Color.FromArgb(50, 50, 50); };
            closeLabel.MouseLeave += (s, e) => { closeLabel.ForeColor = Color.FromArgb(150, 150, 150); };

            Button viewBtn = new Button
            {
                Text = "View Log",
                Location = new Point(popupWidth - 110, popupHeight - 38),
                Size = new Size(90, 28), FlatStyle = FlatStyle.Flat,
                BackColor = color, ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            viewBtn.FlatAppearance.BorderSize = 0;
            viewBtn.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(color, 0.1f);
            viewBtn.Click += (s, e) =>
            {
                try
                {
                    if (!popup.IsDisposed && !popup.Disposing) { popup.Close(); popup.Dispose(); }
                    // BeginInvoke queues the panel switch to run after this click handler returns,
                    // so the popup is closed before the main window changes.
                    this.BeginInvoke(new Action(() =>
                    {
                        // The window is restored only when it is minimised or hidden in the tray;
                        // if it is already open, only the panel changes.
                        if (this.WindowState == FormWindowState.Minimized || !this.Visible)
                        {
                            this.Show();
                            this.WindowState = FormWindowState.Normal;
                            this.ShowInTaskbar = true;
                            this.BringToFront();
                        }
                        pnlProtect.Visible = false;
                        pnlHarden.Visible = false;
                        pnlSetting.Visible = false;
                        pnlAbout.Visible = false;
                        pnlLog.Visible = true;
                        pnlLog.BringToFront();
                        RefreshLogDisplay();
                        // The active nav button is found by its text. Renaming the "Log Center"
                        // button means no nav button gets highlighted.
                        foreach (Control navCtrl in panelNav.Controls)
                        {
                            if (navCtrl is Button btn)
                                btn.BackColor = btn.Text.Contains("Log Center") ? COLOR_NAV_ACTIVE : Color.Transparent;
                        }
                        this.Invalidate();
                        this.Update();
                    }));
                }
                catch (Exception ex) { Debug.WriteLine("View Log failed: " + ex.Message); }
            };

            popup.Controls.Add(accentBar);
            popup.Controls.Add(iconLabel);
            popup.Controls.Add(titleLabel);
            popup.Controls.Add(msgLabel);
            popup.Controls.Add(closeLabel);
            popup.Controls.Add(viewBtn);

            popup.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(Color.FromArgb(220, 220, 220), 1))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, popupWidth - 1, popupHeight - 1);
            };

            // The popup ends 20 px above the bottom of the working area and starts at that bottom
            // edge, so it slides popupHeight + 20 = 150 px.
            screen = Screen.PrimaryScreen.WorkingArea;
            int targetY = screen.Height - popupHeight - 20;
            screen = Screen.PrimaryScreen.WorkingArea;
            int startY = screen.Height;
            popup.Location = new Point(screen.Width - popupWidth - 20, startY);

            // Show is non-modal. The method returns as soon as both timers are started, and the
            // rest happens in timer ticks on the UI thread.
            popup.Show();

            // 30 ticks at a 10 ms interval is nominally 300 ms, but the WinForms timer's coarse
            // resolution can make the entrance slower.
            System.Windows.Forms.Timer animTimer = new System.Windows.Forms.Timer { Interval = 10 };
            int animStep = 0;
            int animTotalSteps = 30;
            animTimer.Tick += (s, e) =>
            {
                if (popup.IsDisposed || popup.Disposing) { animTimer.Stop(); animTimer.Dispose(); return; }
                animStep++;
                double progress = Math.Min(1.0, (double)animStep / animTotalSteps);
                // A cubic ease-out, so the movement is fast at first and then slows. At step 15,
                // progress is 0.5 and eased progress is 1 - 0.125 = 0.875, so 131 of the 150 px
                // are already covered.
                double easedProgress = 1 - Math.Pow(1 - progress, 3);
                int yPos = startY - (int)((startY - targetY) * easedProgress);
                popup.Location = new Point(popup.Location.X, yPos);
                // The factor 1.2 makes the popup fully opaque at progress 0.83, which is step 25,
                // before the slide ends.
                popup.Opacity = Math.Min(1.0, progress * 1.2);
                if (animStep >= animTotalSteps)
                {
                    animTimer.Stop(); animTimer.Dispose();
                    // Snaps to exactly targetY and full opacity, so rounding in the last step
                    // cannot leave the popup a pixel off.
                    if (!popup.IsDisposed && !popup.Disposing) { popup.Opacity = 1; popup.Location = new Point(popup.Location.X, targetY); }
                }
            };
            animTimer.Start();

            // The 4.5 s delay starts when the popup is shown, so the entrance animation counts
            // toward it. The timer stops itself on its first tick, so it fires only once.
            System.Windows.Forms.Timer autoTimer = new System.Windows.Forms.Timer { Interval = 4500 };
            autoTimer.Tick += (s, e) =>
            {
                autoTimer.Stop(); autoTimer.Dispose();
                if (popup.IsDisposed || popup.Disposing) return;
                System.Windows.Forms.Timer exitTimer = new System.Windows.Forms.Timer { Interval = 10 };
                int exitStep = 0;
                int exitTotalSteps = 25;
                // The exit ends 50 px below the working area, so the popup is fully off screen
                // before it is disposed.
                int finalY = Screen.PrimaryScreen.WorkingArea.Height + 50;
                int currentStartY = popup.Location.Y;
                exitTimer.Tick += (ex, ev) =>
                {
                    if (popup.IsDisposed || popup.Disposing) { exitTimer.Stop(); exitTimer.Dispose(); return; }
                    exitStep++;
                    double progress = (double)exitStep / exitTotalSteps;
                    // A quadratic ease-in, so the exit starts slowly and speeds up. At step 5 of
                    // 25, progress is 0.2 and the popup has moved only 4% of the distance.
                    double easedProgress = Math.Pow(progress, 2);
                    int yPos = currentStartY + (int)((finalY - currentStartY) * easedProgress);
                    popup.Location = new Point(popup.Location.X, yPos);
                    // Opacity falls linearly and reaches 0 at the last step, just before the popup
                    // is closed.
                    popup.Opacity = 1.0 - progress;
                    if (exitStep >= exitTotalSteps)
                    {
                        exitTimer.Stop(); exitTimer.Dispose();
                        if (!popup.IsDisposed && !popup.Disposing) { popup.Close(); popup.Dispose(); }
                    }
                };
                exitTimer.Start();
            };
            autoTimer.Start();
        }
        /// <summary>
        /// Shows a modal dialog and blocks until the user decides. The caller receives Yes to
        /// quarantine the file, and No from the No button or the close mark. A score of 50 or more
        /// colours the title bar and Yes button red; below 50 they are orange.
        /// </summary>
        private DialogResult ShowSuspiciousArchiveDialog(string fileName, int score, string riskLevel, int mzCount, bool isDisguised, bool hasRansomKeyword, bool isFromInternet)
        {
            Form popup = new Form();
            popup.FormBorderStyle = FormBorderStyle.None;
            popup.StartPosition = FormStartPosition.CenterScreen;
            popup.TopMost = true;
            popup.ShowInTaskbar = false;
            popup.Size = new Size(540, 380);
            popup.BackColor = Color.White;
            // The 1 px paddings nest borderPanel inside the form and innerPanel inside
            // borderPanel, which leaves a thin grey frame around the white content.
            popup.Padding = new Padding(1);

            Panel borderPanel = new Panel();
            borderPanel.Dock = DockStyle.Fill;
            borderPanel.BackColor = Color.FromArgb(220, 220, 220);
            borderPanel.Padding = new Padding(1);

            Panel innerPanel = new Panel();
            innerPanel.Dock = DockStyle.Fill;
            innerPanel.BackColor = Color.White;
            borderPanel.Controls.Add(innerPanel);

            // 标题栏
            Panel titleBar = new Panel();
            titleBar.Dock = DockStyle.Top;
            titleBar.Height = 48;
            titleBar.BackColor = score >= 50 ? Color.FromArgb(220, 50, 50) : Color.FromArgb(230, 160, 40);

            Label iconLabel = new Label();
            iconLabel.Text = "🛡️";
            iconLabel.Location = new Point(14, 10);
            iconLabel.Size = new Size(30, 30);
            iconLabel.Font = new Font("Segoe UI", 16f);
            iconLabel.ForeColor = Color.White;
            titleBar.Controls.Add(iconLabel);

            Label titleLabel = new Label();
            titleLabel.Text = "Suspicious Archive - Please Confirm";
            titleLabel.Location = new Point(50, 10);
            titleLabel.Size = new Size(400, 30);
            titleLabel.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleBar.Controls.Add(titleLabel);

            // 关闭按钮
            Label closeLabel = new Label();
            closeLabel.Text = "✕";
            closeLabel.Location = new Point(510, 10);
            closeLabel.Size = new Size(28, 28);
            closeLabel.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            closeLabel.ForeColor = Color.White;
            closeLabel.TextAlign = ContentAlignment.MiddleCenter;
            closeLabel.Cursor = Cursors.Hand;
            closeLabel.BackColor = Color.Transparent;
            // Setting No explicitly makes the close mark give the same result as the No button, so
            // the caller never sees an unset result.
            closeLabel.Click += (s, e) =>
            {
                popup.DialogResult = DialogResult.No;
                popup.Close();
            };
            closeLabel.MouseEnter += (s, e) => { closeLabel.BackColor = Color.FromArgb(200, 40, 40); };
            closeLabel.MouseLeave += (s, e) => { closeLabel.BackColor = Color.Transparent; };
            titleBar.Controls.Add(closeLabel);

            innerPanel.Controls.Add(titleBar);

            // y is a running vertical cursor. Each block below is placed at y, and y then moves
            // down by the block's height plus a gap.
            int y = 65;

            Label fileLabel = new Label();
            fileLabel.Text = "📦 " + fileName;
            fileLabel.Location = new Point(20, y);
            fileLabel.Size = new Size(500, 28);
            fileLabel.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            fileLabel.ForeColor = Color.FromArgb(50, 50, 50);
            innerPanel.Controls.Add(fileLabel);
            y += 38;

            Color riskColor = score >= 50 ? Color.FromArgb(220, 50, 50) : Color.FromArgb(230, 160, 40);
            Label scoreLabel = new Label();
            scoreLabel.Text = string.Format("Risk Score: {0}/100 ({1} Risk)", score, riskLevel);
            scoreLabel.Location = new Point(20, y);
            scoreLabel.Size = new Size(500, 24);
            scoreLabel.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            scoreLabel.ForeColor = riskColor;
            innerPanel.Controls.Add(scoreLabel);
            y += 32;

            // 分隔线
            Panel divider1 = new Panel();
            divider1.Location = new Point(20, y);
            divider1.Size = new Size(500, 1);
            divider1.BackColor = Color.FromArgb(220, 220, 220);
            innerPanel.Controls.Add(divider1);
            y += 18;

            Label reasonTitleLabel = new Label();
            reasonTitleLabel.Text = "Detection Reasons:";
            reasonTitleLabel.Location = new Point(20, y);
            reasonTitleLabel.Size = new Size(500, 22);
            reasonTitleLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            reasonTitleLabel.ForeColor = Color.FromArgb(80, 80, 80);
            innerPanel.Controls.Add(reasonTitleLabel);
            y += 26;

            // A false flag gives an empty string, and the loop skips it, so the list shrinks. The
            // executable-count line and the filename line are always shown.
            string[] reasons = new string[] {
        string.Format("• Contains {0} executable(s)", mzCount),
        isDisguised ? "⚠️ Filename suggests document but contains executable" : "• Filename matches file contents",
        hasRansomKeyword ? "⚠️ Contains malware-related keywords" : "",
        isFromInternet ? "• Downloaded from the internet" : ""
    };
            foreach (string r in reasons)
            {
                if (string.IsNullOrEmpty(r)) continue;
                Label reasonLabel = new Label();
                reasonLabel.Text = r;
                reasonLabel.Location = new Point(30, y);
                reasonLabel.Size = new Size(480, 22);
                reasonLabel.Font = new Font("Segoe UI", 9.5f);
                // Lines marked with the warning sign are coloured orange-brown, and neutral lines
                // are grey.
                reasonLabel.ForeColor = r.Contains("⚠️") ? Color.FromArgb(200, 80, 30) : Color.FromArgb(100, 100, 100);
                innerPanel.Controls.Add(reasonLabel);
                y += 24;
            }

            y += 10;
            Label hintLabel = new Label();
            hintLabel.Text = "If you trust this file, click \"No\" to skip. Otherwise, click \"Yes\" to quarantine.";
            hintLabel.Location = new Point(20, y);
            hintLabel.Size = new Size(500, 22);
            hintLabel.Font = new Font("Segoe UI", 9.5f);
            hintLabel.ForeColor = Color.FromArgb(120, 120, 120);
            innerPanel.Controls.Add(hintLabel);
            y += 36;

            Button btnYes = new Button();
            btnYes.Text = "Yes";
            btnYes.Location = new Point(340, y);
            btnYes.Size = new Size(82, 34);
            btnYes.BackColor = score >= 50 ? Color.FromArgb(220, 50, 50) : Color.FromArgb(230, 160, 40);
            btnYes.ForeColor = Color.White;
            btnYes.FlatStyle = FlatStyle.Flat;
            btnYes.FlatAppearance.BorderSize = 0;
            btnYes.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnYes.Cursor = Cursors.Hand;
            // Because DialogResult is set, clicking the button closes the modal dialog and returns
            // Yes without a click handler; btnNo does the same with No.
            btnYes.DialogResult = DialogResult.Yes;
            btnYes.MouseEnter += (s, e) => { btnYes.BackColor = ControlPaint.Dark(btnYes.BackColor, 0.1f); };
            btnYes.MouseLeave += (s, e) => { btnYes.BackColor = score >= 50 ? Color.FromArgb(220, 50, 50) : Color.FromArgb(230, 160, 40); };
            innerPanel.Controls.Add(btnYes);

            Button btnNo = new Button();
            btnNo.Text = "No";
            btnNo.Location = new Point(438, y);
            btnNo.Size = new Size(82, 34);
            btnNo.BackColor = Color.FromArgb(100, 100, 100);
            btnNo.ForeColor = Color.White;
            btnNo.FlatStyle = FlatStyle.Flat;
            btnNo.FlatAppearance.BorderSize = 0;
            btnNo.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnNo.Cursor = Cursors.Hand;
            btnNo.DialogResult = DialogResult.No;
            btnNo.Focus();
            btnNo.MouseEnter += (s, e) => { btnNo.BackColor = Color.FromArgb(80, 80, 80); };
            btnNo.MouseLeave += (s, e) => { btnNo.BackColor = Color.FromArgb(100, 100, 100); };
            innerPanel.Controls.Add(btnNo);

            popup.Controls.Add(borderPanel);
            // ShowDialog blocks the caller until the user chooses; the form is disposed after.
            using (popup) return popup.ShowDialog();
        }

        /// <summary>
        /// Returns at once if the tray icon already exists. A wrp.ico file in the startup folder is
        /// used if it exists and loads; any load failure falls back to the system shield icon.
        /// </summary>
        private void InitTray()
        {
            if (_trayIcon != null) return;
            Icon trayIcon = null;
            string icoPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "wrp.ico");
            if (System.IO.File.Exists(icoPath)) { try { trayIcon = new Icon(icoPath); } catch { } }
            if (trayIcon == null) trayIcon = SystemIcons.Shield;

            _trayIcon = new NotifyIcon
            {
                Icon = trayIcon,   // 可用系统盾图标或自定义 .ico
                Text = "WinRansomProtect V1.0.2 - Ransomware Protection",
                Visible = true
            };

            // Undoes what Form1_Resize does when it hides to the tray: shows the form, restores
            // it, and puts it back on the taskbar.
            _trayIcon.DoubleClick += (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
                this.BringToFront();
                this.Activate();
            };

            // _trayIcon is already set at this point, so RebuildTrayMenu can attach the new menu
            // to it.
            RebuildTrayMenu();
        }

        /// <summary>
        /// Each call disposes the old menu and builds a new one. The labels, colours and check
        /// state are read only at build time, so this must be called again after _isRunning or
        /// _todayBlockCount changes.
        /// </summary>
        private void RebuildTrayMenu()
        {
            if (_trayMenu != null && !_trayMenu.IsDisposed)
            {
                _trayMenu.Dispose();
                _trayMenu = null;
            }

            _trayMenu = new ContextMenuStrip();
            _trayMenu.Font = new Font("Segoe UI", 9f);

            // 显示主窗口
            _trayMenu.Items.Add("Show Window", null, (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
                this.BringToFront();
                this.Activate();
            });

            _trayMenu.Items.Add(new ToolStripSeparator());

            // 启动 / 停止保护
            ToolStripMenuItem protectItem = new ToolStripMenuItem(_isRunning ? "Stop Protection" : "Start Protection");
            protectItem.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            protectItem.ForeColor = _isRunning ? COLOR_BTN_DANGER : COLOR_BTN_SUCCESS;
            // Runs the same handlers as the main window buttons, then rebuilds the menu so the
            // item shows the opposite action and colour.
            protectItem.Click += (s, e) =>
            {
                if (_isRunning) btnStopProtect_Click(null, null);
                else btnStartProtect_Click(null, null);
                RebuildTrayMenu();
            };
            _trayMenu.Items.Add(protectItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            // 今日拦截（只读信息）
            ToolStripMenuItem blockCountItem = new ToolStripMenuItem($"Today's Blocks: {_todayBlockCount}");
            blockCountItem.Enabled = true;

            blockCountItem.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            blockCountItem.ForeColor = Color.FromArgb(52, 152, 219);
            _trayMenu.Items.Add(blockCountItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            // 静音模式（独立开关）
            ToolStripMenuItem silentItem = new ToolStripMenuItem("Silent Mode (No Popups)");
            // With CheckOnClick, Checked flips before Click is raised, so the handler reads the
            // new state. Checked means silent, which is the inverse of ShowAlert.
            silentItem.CheckOnClick = true;
            silentItem.Checked = !Config.ShowAlert;
            silentItem.Click += (s, e) =>
            {
                // The flag stays set while chkShowAlert is changed, so code that tests it can tell
                // this update from a user click and avoid toggling the setting back.
                if (_isUpdatingCheckAlert) return;
                try
                {
                    _isUpdatingCheckAlert = true;
                    Config.ShowAlert = !silentItem.Checked;
                    if (chkShowAlert != null && !chkShowAlert.IsDisposed)
                        chkShowAlert.Checked = Config.ShowAlert;
                    SaveConfig();
                }
                catch (Exception ex) { Debug.WriteLine("Silent mode failed: " + ex.Message); }
                finally { _isUpdatingCheckAlert = false; }
            };
            _trayMenu.Items.Add(silentItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            // 退出（先确认再停止保护）
            _trayMenu.Items.Add("Exit Program", null, (s, e) =>
            {
                // Asks for confirmation only while protection is running. Each watcher stops
                // raising events before it is disposed, and the list is cleared afterwards.
                if (_isRunning)
                {
                    var result = MessageBox.Show("Protection is running, confirm exit?",
                        "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result != DialogResult.Yes) return;

                    _isRunning = false;
                    foreach (var w in _fileWatchers)
                    {
                        w.EnableRaisingEvents = false;
                        w.Dispose();
                    }
                    _fileWatchers.Clear();
                }

                UnlockDataDirectory();
                SaveStats();
                SaveConfig();
                SaveLicense();
                SaveHistory();

                // The icon is hidden before it is disposed, so it leaves the notification area at
                // once.
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                // Application.Exit raises FormClosing with ApplicationExitCall rather than
                // UserClosing, so Form1_FormClosing skips its second prompt and its own saves.
                Application.Exit();
            });

            if (_trayIcon != null)
                _trayIcon.ContextMenuStrip = _trayMenu;
        }

        /// <summary>
        /// Hide and the ShowInTaskbar change can raise Resize again, and _isTrayHiding stops that
        /// nested call from acting.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            if (_isTrayHiding) return;

            // Hides to the tray only on minimise and only when CloseToTray is enabled; a missing
            // Config leaves normal minimise behaviour.
            if (WindowState == FormWindowState.Minimized && Config != null && Config.CloseToTray)
            {
                _isTrayHiding = true;
                try
                {
                    Hide();
                    ShowInTaskbar = false;
                }
                finally
                {
                    _isTrayHiding = false;
                }
            }
        }

        /// <summary>
        /// The license timer is stopped for every close reason. If the user cancels the exit,
        /// StartLicenseTimer restarts it. Only a UserClosing close saves state and removes the tray
        /// icon.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_licenseTimer != null)
            {
                _licenseTimer.Stop();
                _licenseTimer.Dispose();
            }

            WriteDebugLog($"FormClosing - CloseReason: {e.CloseReason}, _isStartingProtect: {_isStartingProtect}", "Form1_FormClosing");

            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (_isRunning)
                {
                    var result = MessageBox.Show("Protection is running, confirm exit?", "Confirm",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result != DialogResult.Yes) { e.Cancel = true; StartLicenseTimer(); return; }
                    _isRunning = false;
                    // ToList iterates over a snapshot of the list. Each watcher has its own try,
                    // so a failure on one watcher does not stop the others from being disposed.
                    foreach (var watcher in _fileWatchers.ToList())
                    {
                        try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                    }
                    _fileWatchers.Clear();
                }
                if (_logBatchTimer != null) { _logBatchTimer.Stop(); _logBatchTimer.Dispose(); }

                UnlockDataDirectory();
                // Writes the stats file as two lines, today's date and the total count, plus a
                // ".today" file with today's count. If this fails, the error is logged and the
                // saves on the next line still run.
                try { File.WriteAllLines(_statFile, new string[] { DateTime.Now.ToString("yyyy-MM-dd"), _totalBlockCount.ToString() }); File.WriteAllText(_statFile + ".today", _todayBlockCount.ToString()); }
                catch (Exception ex) { WriteDebugLog("FormClosing: Save failed - " + ex.Message, "Form1_FormClosing"); }
                SaveStats(); SaveConfig(); SaveLicense(); SaveHistory();

                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            }
        }
    }
}
