/*
 * Shows a progress dialog for long operations and runs layered checks on each newly created file.
 * ProgressForm starts with an indeterminate sweep driven by a 50 ms timer. The first valid
 * SetExactProgress call switches it for good to a counted bar, and Complete or ShowError end it in
 * a green or red state. Its public update methods can be called from any thread because each one
 * re-invokes itself on the UI thread. Closing the dialog signals its CancellationTokenSource, so
 * work that observes that token can stop. Watcher_Created moves each new file's checks onto a pool
 * thread and runs the enabled detectors in a fixed order, stopping at the first that reports a
 * hit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        #region 进度窗口类
        public partial class ProgressForm : Form
        {
            private Label lblTitle;
            private Label lblStatus;
            private Label lblProgress;
            private Panel progressBarPanel;
            private Panel progressBarFill;
            private Button btnCancel;
            private System.Windows.Forms.Timer _marqueeTimer;
            /// <summary>
            /// Holds either the caller's source, so a cancel here reaches the caller's work, or one
            /// created in the constructor. The Cancel button and OnFormClosing both signal it, and
            /// Dispose disposes it.
            /// </summary>
            private CancellationTokenSource _cts;
            /// <summary>
            /// Set by the Cancel button or by closing, so OnFormClosing does not call Cancel a
            /// second time.
            /// </summary>
            private bool _isCancelled;
            /// <summary>
            /// A one-way switch. It is false while the marquee sweeps and becomes true after
            /// SetExactProgress, Complete or ShowError, after which the tick handler does nothing.
            /// </summary>
            private bool _isExactMode;
            private bool _allowClose;
            /// <summary>
            /// Shared by both modes. In marquee mode it climbs from 0 to _progressMax + 20 and
            /// wraps. In exact mode it holds the clamped current count.
            /// </summary>
            private int _progressValue;
            /// <summary>
            /// Stays 100 while the marquee runs, giving a 120-step sweep. SetExactProgress replaces
            /// it with the caller's total.
            /// </summary>
            private int _progressMax = 100;

            public ProgressForm(string title, string description, CancellationTokenSource cts = null)
            {
                // With no source passed in, the dialog owns a fresh one, so cancelling affects
                // only work that was given that token.
                _cts = cts ?? new CancellationTokenSource();
                InitializeComponents(title, description);
            }

            private void InitializeComponents(string title, string description)
            {
                this.Text = title;
                this.Size = new Size(540, 340);
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.BackColor = Color.White;
                this.TopMost = true;
                this.Font = new Font("Segoe UI", 9f);
                this.ShowInTaskbar = false;

                TableLayoutPanel mainLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 3,
                    RowCount = 5,
                    Padding = new Padding(0),
                    Margin = new Padding(0),
                    BackColor = Color.White
                };
                // Two fixed 30 px gutters surround a stretching middle column. The accent bar,
                // divider and footer span all three columns, and the title and content sit in the
                // middle one.
                mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
                mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));

                // Rows are a 6 px accent bar, a 100 px title area and a 6 px divider. The
                // remaining height is split 80/20 between content and footer.
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 6));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 6));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 80));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));

                Panel accentBar = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(52, 152, 219)
                };
                mainLayout.Controls.Add(accentBar, 0, 0);
                mainLayout.SetColumnSpan(accentBar, 3);

                Panel titlePanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Padding = new Padding(0, 12, 0, 0)
                };
                // The icon and text labels use absolute positions inside titlePanel rather than
                // layout cells.
                Label lblShield = new Label
                {
                    Text = "🛡️",
                    Location = new Point(0, 30),
                    Size = new Size(44, 44),
                    Font = new Font("Segoe UI", 26f),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent
                };
                titlePanel.Controls.Add(lblShield);

                lblTitle = new Label
                {
                    Text = title,
                    Location = new Point(54, 28),
                    Size = new Size(410, 28),
                    Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(44, 62, 80),
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                titlePanel.Controls.Add(lblTitle);

                // With no description, only the icon and bold title appear, and the space below
                // the title stays empty.
                if (!string.IsNullOrEmpty(description))
                {
                    Label lblDescription = new Label
                    {
                        Text = description,
                        Location = new Point(54, 58),
                        Size = new Size(410, 22),
                        Font = new Font("Segoe UI", 10f),
                        ForeColor = Color.FromArgb(160, 170, 180),
                        BackColor = Color.Transparent,
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    titlePanel.Controls.Add(lblDescription);
                }

                mainLayout.Controls.Add(titlePanel, 1, 1);

                Panel divider = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(236, 240, 241)
                };
                mainLayout.Controls.Add(divider, 0, 2);
                mainLayout.SetColumnSpan(divider, 3);

                Panel contentPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Padding = new Padding(0, 0, 0, 0)
                };

                TableLayoutPanel contentLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(0),
                    Margin = new Padding(0),
                    BackColor = Color.Transparent
                };

                contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10));
                contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

                Panel progressPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Height = 36,
                    BackColor = Color.Transparent,
                    Padding = new Padding(0)
                };

                // This is the track. Its 2 px padding and the fill's (2,2) location are why every
                // width calculation subtracts 4 from the track width.
                progressBarPanel = new Panel
                {
                    Location = new Point(0, 0),
                    Size = new Size(480, 36),
                    BackColor = Color.FromArgb(240, 244, 248),
                    Padding = new Padding(2, 2, 2, 2),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
                };
                progressPanel.Controls.Add(progressBarPanel);

                // Only the width of the fill changes after this point. It starts at zero, so
                // nothing shows until the first tick.
                progressBarFill = new Panel
                {
                    Location = new Point(2, 2),
                    Size = new Size(0, 28),
                    BackColor = Color.FromArgb(52, 152, 219),
                    Margin = new Padding(0)
                };
                progressBarPanel.Controls.Add(progressBarFill);

                lblProgress = new Label
                {
                    Text = "⏳ Preparing...",
                    Location = new Point(0, 0),
                    Size = new Size(480, 32),
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(52, 73, 94),
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                // The text label shares the track with the fill. BringToFront keeps the text drawn
                // on top as the fill grows underneath it.
                progressBarPanel.Controls.Add(lblProgress);
                lblProgress.BringToFront();

                contentLayout.Controls.Add(progressPanel, 0, 1);

                Panel actionPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    Height = 40,
                    BackColor = Color.Transparent
                };

                lblStatus = new Label
                {
                    Text = "Initializing...",
                    Location = new Point(0, 12),
                    Size = new Size(350, 24),
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = Color.FromArgb(60, 70, 80),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                actionPanel.Controls.Add(lblStatus);

                btnCancel = new Button
                {
                    Text = "Cancel",
                    Location = new Point(380, 10),
                    Size = new Size(75, 32),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(236, 240, 241),
                    ForeColor = Color.FromArgb(52, 73, 94),
                    Font = new Font("Segoe UI", 9f),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 },
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(0, 0, 0, 0),
                    Visible = false
                };
                btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 230, 235);
                btnCancel.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 215, 220);
                // A click signals the token and locks the button, but it does not close the form.
                // The dialog shows "Cancelling" until the caller calls Complete, ShowError or
                // Close.
                btnCancel.Click += (s, e) =>
                {
                    _isCancelled = true;
                    _cts.Cancel();
                    btnCancel.Enabled = false;
                    btnCancel.Text = "⏳";
                    btnCancel.BackColor = Color.FromArgb(245, 245, 245);
                    lblStatus.Text = "Cancelling, please wait...";
                    lblProgress.Text = "⏳ Cancelling...";
                    lblProgress.ForeColor = Color.FromArgb(192, 57, 43);
                };
                actionPanel.Controls.Add(btnCancel);

                contentLayout.Controls.Add(actionPanel, 0, 2);

                contentPanel.Controls.Add(contentLayout);
                mainLayout.Controls.Add(contentPanel, 1, 3);

                Label lblFooter = new Label
                {
                    Text = "● This process may take a few minutes, please wait",
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    Height = 28,
                    Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                    ForeColor = Color.FromArgb(170, 178, 185),
                    BackColor = Color.White,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(0, 0, 0, 0),
                    Margin = new Padding(0, -20, 0, 20)
                };
                mainLayout.Controls.Add(lblFooter, 0, 4);
                mainLayout.SetColumnSpan(lblFooter, 3);

                this.Controls.Add(mainLayout);

                // Started here, so the sweep animates before any progress call arrives.
                _marqueeTimer = new System.Windows.Forms.Timer();
                _marqueeTimer.Interval = 50;
                _marqueeTimer.Tick += MarqueeTimer_Tick;
                _marqueeTimer.Start();

                // On every paint, the window region is reset to a rounded rectangle with a 10 px
                // corner radius, which clips the form's corners. The path is disposed once the
                // region has been built from it.
                this.Paint += (s, e) =>
                {
                    var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                    var radius = 10;
                    using (var path = GetRoundedRectangle(rect, radius))
                    {
                        this.Region = new Region(path);
                    }
                };
            }

            /// <summary>
            /// Moves the indeterminate sweep forward by 2 steps every 50 ms. With _progressMax at
            /// 100, the value runs 0, 2 … 120 and then resets to 0, so one sweep takes about 61
            /// ticks, or roughly 3 seconds.
            /// </summary>
            private void MarqueeTimer_Tick(object sender, EventArgs e)
            {
                if (this.IsDisposed) return;
                // Timer ticks can still arrive while the form or the track is being torn down, so
                // both are checked before any width is read.
                if (progressBarPanel == null || progressBarPanel.IsDisposed) return;

                if (_isExactMode) return;

                _progressValue += 2;
                // The extra 20 steps let the sweep reach the full width and pause there briefly
                // before snapping back to empty.
                if (_progressValue > _progressMax + 20)
                    _progressValue = 0;

                // Before layout gives the track a width, this value can be zero or negative, and
                // the tick is skipped.
                int barWidth = progressBarPanel.Width - 4;
                if (barWidth <= 0) return;

                // For example, with a 480 px track (476 px usable) and a value of 60, the fill is
                // 60 / 120 × 476 = 238 px.
                int fillWidth = (int)((_progressValue / (double)(_progressMax + 20)) * barWidth);
                if (fillWidth > barWidth) fillWidth = barWidth;

                progressBarFill.Width = fillWidth;
            }

            /// <summary>
            /// Builds a closed outline from four quarter arcs, starting at the top-left corner at
            /// 180° and going clockwise. Each arc sits in a square of side radius × 2. AddArc joins
            /// each arc to the previous one with a straight edge, and CloseFigure joins the last
            /// arc back to the first.
            /// </summary>
            private GraphicsPath GetRoundedRectangle(Rectangle rect, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// Invoke is synchronous, so a worker thread calling this waits until the UI thread has
            /// set the text. The re-invoked call checks IsDisposed again on the UI thread.
            /// </summary>
            public void UpdateStatus(string status)
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => UpdateStatus(status)));
                    return;
                }
                lblStatus.Text = status;
            }

            public void UpdateProgressText(string text)
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => UpdateProgressText(text)));
                    return;
                }
                // This guards against the label being disposed between the form check and the
                // assignment.
                if (lblProgress != null && !lblProgress.IsDisposed)
                    lblProgress.Text = text;
            }

            /// <summary>
            /// Switches to a counted bar and draws current out of total. Like the other updaters,
            /// it can be called from any thread.
            /// </summary>
            public void SetExactProgress(int current, int total)
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => SetExactProgress(current, total)));
                    return;
                }
                // A zero or negative total is ignored. If no valid total has arrived yet, the
                // marquee keeps running.
                if (total <= 0) return;

                // The first valid call stops the marquee for good. No call in this class restarts
                // it.
                if (!_isExactMode)
                {
                    _isExactMode = true;
                    _marqueeTimer?.Stop();
                }

                _progressMax = total;
                // Counts above total are capped, so a current of 250 with a total of 200 shows as
                // 200/200 (100%).
                _progressValue = Math.Min(current, total);

                int barWidth = progressBarPanel.Width - 4;
                // Returning here keeps the new counts but leaves the label text unchanged.
                if (barWidth <= 0) return;

                // For example, with current 37, total 200 and 476 px usable, the fill is 0.185 ×
                // 476 = 88.06, truncated to 88 px.
                int fillWidth = (int)((_progressValue / (double)total) * barWidth);
                if (fillWidth > barWidth) fillWidth = barWidth;
                if (fillWidth < 0) fillWidth = 0;

                progressBarFill.Width = fillWidth;

                // Truncated, not rounded: 37/200 gives 18.5, so the label reads "37/200 (18%)".
                int percent = (int)((_progressValue / (double)total) * 100);
                lblProgress.Text = $"{_progressValue}/{total} ({percent}%)";
                lblProgress.ForeColor = Color.FromArgb(52, 152, 219);
            }

            /// <summary>
            /// Puts the dialog in its finished state and closes it after a short delay. The delay
            /// keeps the green "Done" state visible for 600 ms.
            /// </summary>
            public void Complete()
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(Complete));
                    return;
                }

                _marqueeTimer?.Stop();

                _isExactMode = true;
                _progressValue = _progressMax;
                _allowClose = true;

                // The fill is set to full width directly instead of going through
                // SetExactProgress, so this also works when no exact progress was ever reported.
                progressBarFill.Width = progressBarPanel.Width - 4;
                progressBarFill.BackColor = Color.FromArgb(46, 204, 113);
                lblProgress.Text = "✓ Done";
                lblProgress.ForeColor = Color.FromArgb(46, 204, 113);
                lblStatus.Text = "Completed!";
                btnCancel.Enabled = false;
                btnCancel.Text = "✓";
                btnCancel.BackColor = Color.FromArgb(46, 204, 113);
                btnCancel.ForeColor = Color.White;

                // A WinForms timer ticks on the UI thread, so setting DialogResult and calling
                // Close need no Invoke. The timer stops and disposes itself on its first tick, so
                // it fires once.
                var timer = new System.Windows.Forms.Timer { Interval = 600 };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    // The form may already have been closed and disposed during the 600 ms wait.
                    if (!this.IsDisposed)
                    {
                        // Setting DialogResult gives a ShowDialog caller the OK result. The close
                        // that follows still goes through OnFormClosing, which signals the token
                        // because Complete does not.
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                };
                timer.Start();
            }

            /// <summary>
            /// Shows a red failed state using the same steps as Complete, but it starts no close
            /// timer. The form stays open until the user or the caller closes it.
            /// </summary>
            public void ShowError(string errorMessage)
            {
                if (this.IsDisposed) return;
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => ShowError(errorMessage)));
                    return;
                }

                _marqueeTimer?.Stop();
                _isExactMode = true;
                _progressValue = _progressMax;
                _allowClose = true;

                progressBarFill.Width = progressBarPanel.Width - 4;
                progressBarFill.BackColor = Color.FromArgb(231, 76, 60);
                lblProgress.Text = "✕ Failed";
                lblProgress.ForeColor = Color.FromArgb(231, 76, 60);
                // The caller's message is shown after a fixed "Error: " prefix in the status
                // label, which is 350 px wide.
                lblStatus.Text = "Error: " + errorMessage;
                btnCancel.Enabled = false;
                btnCancel.Text = "✕";
                btnCancel.BackColor = Color.FromArgb(231, 76, 60);
                btnCancel.ForeColor = Color.White;
            }

            /// <summary>
            /// Every close, whether the user's, the one Complete triggers, or a caller's Close,
            /// signals the token unless it is already cancelled. Work that holds the token
            /// therefore sees a close as a cancellation.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                _marqueeTimer?.Stop();
                if (!_isCancelled && !_cts.IsCancellationRequested)
                {
                    _isCancelled = true;
                    _cts.Cancel();
                }
                base.OnFormClosing(e);
            }

            /// <summary>
            /// Both the marquee timer and the token source held in _cts are disposed here,
            /// including a source supplied by the caller.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _marqueeTimer?.Dispose();
                    _cts?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        #region 实时防护方法
        /// <summary>
        /// Handles a file-created event. Being async void, any exception would surface on the
        /// event's thread, so the outer catch swallows failures from the path and size reads.
        /// Failures inside the pool-thread work are caught there.
        /// </summary>
        private async void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            // Lower-casing the extension once makes every later comparison, such as ".exe" and the
            // script list, case-insensitive.
            string fullPath = Path.GetFullPath(e.FullPath);
            string ext = Path.GetExtension(fullPath).ToLower();

            if (ext == ".docx")
                return;

            try
            {
                // Measured before the hand-off to the pool thread, so every later size rule uses
                // the size at the time of the event. A file that has already vanished throws here
                // and is skipped.
                long fileLength = new FileInfo(fullPath).Length;

                await Task.Run(() =>
                {
                    try
                    {
                        // The ProtectItems lookups are not inside the per-detector try blocks. If
                        // a lookup throws, the task-level catch ends the remaining checks. Each
                        // detector call that throws is swallowed, and the chain moves on to the
                        // next enabled check.
                        if (ProtectItems["Ransomware Signature Detection"]["Identify malware disguised as system programs"])
                        {
                            try { if (DetectIdentifyDisguisedMalware(fullPath)) return; } catch { }
                        }

                        // Script checks run before any size rule, so even a script under 1 KB or
                        // over 100 MB is checked here.
                        var hipsScriptExts = new string[]
                        {
                            ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta", ".cmd", ".bat"
                        };
                        bool isScriptFile = hipsScriptExts.Contains(ext);

                        if (ProtectItems["Ransomware Signature Detection"]["Block high-risk malicious scripts (PS1/VBS/JS)"] && isScriptFile)
                        {
                            var hipsRansomKeywords = new string[]
                            {
                                "malware", "wannacry", "locky", "cerber", "gandcrab", "ryuk", "revil",
                                "conti", "lockbit", "hive", "blackcat", "blackbyte", "ransomware",
                                "trojan", "backdoor", "rootkit", "miner", "coinminer", "xmrig",
                                "keylogger", "infostealer", "payload", "dropper", "downloader"
                            };
                            // The lookup uses the whole file name, extension included,
                            // lower-cased.
                            string fileName = Path.GetFileName(fullPath).ToLower();
                            // Keywords of five letters or fewer match only where no letter
                            // touches them, so "hive" and "conti" do not match "archive" or
                            // "continue"; longer keywords match anywhere in the lower-cased name.
                            bool isRansomFile = hipsRansomKeywords.Any(k => ContainsKeyword(fileName, k));

                            // A file-name match quarantines the file and logs it without reading
                            // its content. Returning here skips every later detector for this
                            // file.
                            if (isRansomFile)
                            {
                                QuarantineFileAsync(fullPath);
                                AddProtectLog($"Blocked malicious script by filename | File: {Path.GetFileName(fullPath)}", LogLevel.Critical);
                                return;
                            }

                            try { if (DetectBlockHighRiskScripts(fullPath)) return; } catch { }
                        }

                        // Files under 1 KB get only the ransom-note and signature-string checks,
                        // in that order, and then the chain stops.
                        if (fileLength < 1024)
                        {
                            if (ProtectItems["Ransomware Signature Detection"]["Block ransomware ransom notes"])
                            {
                                try { if (DetectBlockRansomNotes(fullPath)) return; } catch { }
                            }
                            if (ProtectItems["Ransomware Signature Detection"]["Identify malicious signature strings in ransomware"])
                            {
                                try { if (DetectIdentifyMaliciousStrings(fullPath)) return; } catch { }
                            }
                            return;
                        }

                        // 104857600 bytes is 100 × 1024 × 1024, so files over 100 MiB skip the
                        // remaining content checks.
                        if (fileLength > 104857600L)
                            return;

                        if (ProtectItems["Ransomware Signature Detection"]["Block common ransomware encryption extensions"])
                        {
                            try { if (DetectBlockCommonRansomwareExtensions(fullPath)) return; } catch { }
                        }

                        if (ext == ".exe")
                        {
                            // This is the only detector whose exception is logged instead of
                            // silently skipped. It runs for ".exe" regardless of any ProtectItems
                            // switch.
                            try { if (DetectMaliciousExecutable(fullPath)) return; }
                            catch (Exception ex) { AddProtectLog($"EXE detection error: {ex.Message}", LogLevel.Error); }
                        }

                        // For larger files, the signature-string check runs before the ransom-note
                        // check, which is the reverse of the small-file order.
                        if (ProtectItems["Ransomware Signature Detection"]["Identify malicious signature strings in ransomware"])
                        {
                            try { if (DetectIdentifyMaliciousStrings(fullPath)) return; } catch { }
                        }

                        if (ProtectItems["Ransomware Signature Detection"]["Block ransomware ransom notes"])
                        {
                            try { if (DetectBlockRansomNotes(fullPath)) return; } catch { }
                        }

                        // The behaviour checks come after all the signature checks, so a file
                        // already caught above never reaches them.
                        if (ProtectItems["File Encryption Behavior Protection"]["Block batch rename and batch delete of documents"])
                        {
                            try { if (DetectBatchRenameDeleteDocuments(fullPath)) return; } catch { }
                        }

                        if (ProtectItems["File Encryption Behavior Protection"]["Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)"])
                        {
                            try { if (DetectCloudDirectoryBatchModification(fullPath)) return; } catch { }
                        }

                        // Entropy is the last check, so it runs only for files between 1 KB and
                        // 100 MiB that no earlier enabled detector flagged.
                        if (ProtectItems["System Runtime Control"]["Real-time intercept high-entropy encrypted suspicious files"])
                        {
                            try { if (DetectHighEntropyEncryptedFile(fullPath)) return; } catch { }
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }
        #endregion
    }
}
