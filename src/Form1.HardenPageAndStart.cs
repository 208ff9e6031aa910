/*
 * Builds the hardening page and starts the protection services. The hardening options live in
 * _hardenItems as per-group flags and are shown as collapsible cards of checkboxes. Choosing a
 * plan rewrites those flags, and RefreshHardenMenu_CardStyle then rebuilds every card from
 * _hardenItems and _menuExpandState, so the dictionaries hold the state and the checkbox handlers
 * write back into them. The start button goes through btnStartProtect_Click, which runs
 * StartProtectionServicesWithResult on a pool thread; that call launches the monitoring tasks and
 * threads, and UpdateUIForProtectStart or UpdateUIForProtectStop runs on the UI thread through
 * BeginInvoke. The flags _isStartingProtect, _isRunning and _isStopping, together with the
 * interlocked _protectStartLock and _serviceStartLock, keep starts from overlapping.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Creates the top bar, with its plan selector and the apply and rollback buttons, and
        /// sizes pnlHarden, then renders the cards. The top bar starts hidden and sits right of the
        /// navigation column, just below the top panel.
        /// </summary>
        private void InitHardenPage()
        {
            pnlHardenTopBar = new Panel { Parent = this, BackColor = COLOR_BG, Height = 60, Location = new Point(NAV_WIDTH, TOP_PANEL_HEIGHT), Width = 800, Visible = false, Name = "pnlHardenTopBar" };
            var lblPlan = new Label { Text = "Hardening Plan:", Location = new Point(15, 28), AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.Black };
            pnlHardenTopBar.Controls.Add(lblPlan);
            var cboHardenPlan = new ComboBox { Location = new Point(140, 25), Size = new Size(155, 32), Font = new Font("Segoe UI", 9.5f), DropDownStyle = ComboBoxStyle.DropDownList };
            cboHardenPlan.Items.AddRange(new string[] { "Standard Hardening", "Deep Hardening", "Custom Hardening" });
            // SelectedIndex is set before the change handler is attached on the next line, so no
            // change event fires here, and the handler is called by hand at the end of this method
            // instead.
            cboHardenPlan.SelectedIndex = 0;
            cboHardenPlan.SelectedIndexChanged += HardenPlan_Changed;
            pnlHardenTopBar.Controls.Add(cboHardenPlan);

            btnRunHarden = new Button { Text = "🔒 Apply Hardening", Location = new Point(305, 21), Size = new Size(155, 32), BackColor = Color.Red, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            btnRollbackHarden = new Button { Text = "↩\uFE0F Rollback Hardening", Location = new Point(468, 21), Size = new Size(155, 32), BackColor = Color.FromArgb(128, 128, 128), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            btnRunHarden.FlatAppearance.BorderSize = 1;
            btnRunHarden.FlatAppearance.BorderColor = Color.FromArgb(20, 110, 100);
            btnRollbackHarden.FlatAppearance.BorderSize = 1;
            btnRollbackHarden.FlatAppearance.BorderColor = Color.FromArgb(20, 110, 100);
            btnRunHarden.Click += btnRunHarden_Click;
            btnRollbackHarden.Click += btnRollbackHarden_Click;
            pnlHardenTopBar.Controls.Add(btnRunHarden);
            pnlHardenTopBar.Controls.Add(btnRollbackHarden);

            // AutoScroll with a 30 px bottom margin lets the user scroll past the last card, which
            // is the note panel, so it does not end flush against the bottom edge.
            pnlHarden.Size = new Size(800, 520);
            pnlHarden.AutoScroll = true;
            pnlHarden.AutoScrollMargin = new Size(0, 30);
            pnlHarden.BackColor = COLOR_BG;

            // The combo box was already added to the top bar, so this first build can read its
            // text when it decides whether the checkboxes are enabled.
            RefreshHardenMenu_CardStyle();
            // Applies the default plan, since setting SelectedIndex earlier raised no event.
            HardenPlan_Changed(cboHardenPlan, EventArgs.Empty);
        }

        /// <summary>
        /// Every flag is cleared first. Standard then sets only the items it lists, Deep sets all
        /// of them, and Custom keeps them all cleared. Standard and Deep lock the checkboxes, while
        /// Custom unlocks them for editing.
        /// </summary>
        private void HardenPlan_Changed(object sender, EventArgs e)
        {
            // Plans are matched by their exact display text. Renaming a combo entry must therefore
            // be mirrored in the comparisons here and in RefreshHardenMenu_CardStyle.
            string plan = (sender as ComboBox).Text;
            foreach (var group in _hardenItems.Keys)
                foreach (var key in _hardenItems[group].Keys.ToList())
                    _hardenItems[group][key] = false;

            if (plan == "Standard Hardening")
            {
                // Item names are the dictionary keys and also the checkbox texts. These strings
                // must match the entries in _hardenItems exactly, because the item CheckedChanged
                // handler writes back by text.
                _hardenItems["Network Security"]["Block high-risk port 445 (SMB ransomware entry)"] = true;
                _hardenItems["Network Security"]["Block high-risk ports 135/139 (network vulnerabilities)"] = true;
                _hardenItems["Network Security"]["Disable high-risk SMBv1 protocol (prevent vulnerability attacks)"] = true;
                _hardenItems["Network Security"]["Disable LLMNR protocol (prevent internal network hijacking)"] = true;
                _hardenItems["Network Security"]["Disable anonymous access to network shared folders"] = true;

                _hardenItems["Service Hardening"]["Disable Remote Registry (prevent remote tampering)"] = true;
                _hardenItems["Service Hardening"]["Disable Telnet Service (high-risk remote tool)"] = true;
                _hardenItems["Service Hardening"]["Disable Windows Remote Assistance"] = true;

                _hardenItems["System Hardening"]["Harden critical registry key permissions"] = true;
                _hardenItems["System Hardening"]["Lock system time (prevent time tampering attacks)"] = true;
                _hardenItems["System Hardening"]["Disable Guest account"] = true;
                _hardenItems["System Hardening"]["Enable security audit policy"] = true;
                _hardenItems["System Hardening"]["Disable USB/CD-ROM AutoRun"] = true;
                _hardenItems["System Hardening"]["Enable Data Execution Prevention (DEP)"] = true;
                _hardenItems["System Hardening"]["Enable ASLR memory randomization"] = true;
                _hardenItems["System Hardening"]["Enable Control Flow Guard (CFG)"] = true;
                _hardenItems["System Hardening"]["Enable SEHOP structured exception handling protection"] = true;

                _hardenItems["Account Policy"]["Enable UAC (prevent privilege escalation)"] = true;
                _hardenItems["Account Policy"]["Restrict PowerShell execution policy (RemoteSigned)"] = true;
                _hardenItems["Account Policy"]["Restrict anonymous CMD command line invocation"] = true;

                _hardenItems["Permission Management"]["Prevent regular users from modifying Hosts file"] = true;
                _hardenItems["Permission Management"]["Prevent writing to startup directory"] = true;
                _hardenItems["Permission Management"]["Lock critical system files against tampering"] = true;
                _hardenItems["Permission Management"]["Lock backup directory against deletion"] = true;

                RefreshHardenMenu_CardStyle();
                // Standard selections are shown but cannot be edited.
                SetAllHardenCheckEnable(false);
            }
            else if (plan == "Deep Hardening")
            {
                // Deep sets every item in every group, whatever the group holds.
                foreach (var group in _hardenItems.Keys)
                    foreach (var key in _hardenItems[group].Keys.ToList())
                        _hardenItems[group][key] = true;

                RefreshHardenMenu_CardStyle();
                SetAllHardenCheckEnable(false);
            }
            else if (plan == "Custom Hardening")
            {
                // Only the reset above applies, so a Custom plan begins with nothing selected and
                // the user picks items by hand.
                RefreshHardenMenu_CardStyle();
                SetAllHardenCheckEnable(true);
            }
        }

        /// <summary>
        /// Item checkboxes are reached through _hardenChecks. Group checkboxes are reached by
        /// walking the card tree from pnlHarden to card, border, main card and header panel. The
        /// walk matches only on Panel nesting, so the note panel, whose only child is a Label,
        /// yields nothing. If the card layout changes, this walk and the one in
        /// RefreshHardenGroupCheckState must change with it.
        /// </summary>
        private void SetAllHardenCheckEnable(bool isEnable)
        {
            foreach (var cb in _hardenChecks)
                cb.Enabled = isEnable;

            foreach (Control ctrl in pnlHarden.Controls)
            {
                if (ctrl is Panel cardPanel)
                {
                    foreach (Control cardPanelCtrl in cardPanel.Controls)
                    {
                        if (cardPanelCtrl is Panel borderPanel)
                        {
                            foreach (Control borderPanelCtrl in borderPanel.Controls)
                            {
                                if (borderPanelCtrl is Panel mainCardPanel)
                                {
                                    foreach (Control cardCtrl in mainCardPanel.Controls)
                                    {
                                        if (cardCtrl is Panel groupHeaderPanel)
                                        {
                                            foreach (var child in groupHeaderPanel.Controls)
                                            {
                                                if (child is CheckBox cbGroup)
                                                    cbGroup.Enabled = isEnable;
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

        /// <summary>
        /// This is where hardening controls are created. Plan changes, group clicks and expand
        /// toggles all call it to rebuild every card from _hardenItems and _menuExpandState. The
        /// old cards are disposed, _hardenChecks is refilled with the new item checkboxes, and the
        /// earlier scroll position is restored at the end.
        /// </summary>
        private void RefreshHardenMenu_CardStyle()
        {
            // Read before the cards are removed, so the view can return to the same place after
            // the rebuild.
            int savedScrollPos = pnlHarden.VerticalScroll.Value;

            // The old cards are disposed, not only removed, so their window handles are released.
            foreach (Control oldCard in pnlHarden.Controls.Cast<Control>().ToList()) oldCard.Dispose();
            pnlHarden.Controls.Clear();
            // _hardenChecks holds only the item checkboxes of the current build; clearing it keeps
            // it from referring to disposed controls.
            _hardenChecks.Clear();

            // The first card's top edge is at 75 px, and each card then moves Y down by its own
            // height plus a 12 px gap.
            int Y = 75;
            int CARD_LEFT = 18;
            int CARD_RIGHT_MARGIN = 5;
            // Width is what remains after both margins; for example, a ContentWidth of 800 gives
            // 800 - 18 - 5 = 777 px.
            int CARD_WIDTH = ContentWidth - CARD_LEFT - CARD_RIGHT_MARGIN;
            Color CARD_BORDER_COLOR = Color.FromArgb(230, 230, 230);

            foreach (var group in _hardenItems)
            {
                // A collapsed card is CARD_HEIGHT tall, and an expanded one adds 41 px per item;
                // for example, a group of 5 items becomes CARD_HEIGHT + 205.
                int groupHeight = CARD_HEIGHT;
                if (_menuExpandState[group.Key])
                    groupHeight += 41 * group.Value.Count;

                // Each card is three nested panels, card, border and main card, with the header
                // panel and item checkboxes placed inside the main card. SetAllHardenCheckEnable
                // and RefreshHardenGroupCheckState find the group checkbox by following exactly
                // this nesting.
                Panel cardPanel = new Panel
                {
                    Location = new Point(CARD_LEFT, Y),
                    Size = new Size(CARD_WIDTH, groupHeight),
                    BackColor = COLOR_CARD,
                    Padding = new Padding(1)
                };

                Panel borderPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = CARD_BORDER_COLOR
                };
                Panel mainCardPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = COLOR_CARD
                };
                borderPanel.Controls.Add(mainCardPanel);
                cardPanel.Controls.Add(borderPanel);

                Panel groupHeaderPanel = new Panel
                {
                    Location = new Point(10, 7),
                    Size = new Size(CARD_WIDTH - 20, 36),
                    BackColor = Color.FromArgb(245, 245, 245)
                };
                mainCardPanel.Controls.Add(groupHeaderPanel);

                // (36 - 24) / 2 = 6, so the 24 px labels sit 6 px from the header top, and the 16
                // px checkbox is placed at 6 + 6 = 12.
                int headerVCenter = (groupHeaderPanel.Height - 24) / 2;

                // ThreeState lets the group box show Indeterminate when only some items are set.
                // Its state always comes from the items through GetHardenGroupCheckState, and the
                // Tag is how it is found again later.
                CheckBox cbGroup = new CheckBox
                {
                    ThreeState = true,
                    CheckState = GetHardenGroupCheckState(group.Value),
                    Location = new Point(8, headerVCenter + 6),
                    Size = new Size(16, 16),
                    Tag = group.Key,
                    Text = ""
                };
                // Only the left button counts. If every item is set the group is cleared;
                // otherwise every item is set, so 2 of 3 set becomes all 3 set. The cards are then
                // rebuilt so the new group box shows the computed state. Each lambda captures its
                // own loop group, because a foreach variable is per-iteration in C# 5 and later.
                cbGroup.MouseDown += (s, e) =>
                {
                    if (e.Button != MouseButtons.Left)
                        return;

                    bool allChecked = group.Value.Values.All(v => v);
                    bool targetState = !allChecked;

                    foreach (var key in group.Value.Keys.ToList())
                        _hardenItems[group.Key][key] = targetState;

                    RefreshHardenMenu_CardStyle();
                };
                groupHeaderPanel.Controls.Add(cbGroup);

                // ▼ marks an expanded group and ▶ a collapsed one.
                Label lblToggle = new Label
                {
                    Text = _menuExpandState[group.Key] ? "▼" : "▶",
                    Location = new Point(cbGroup.Right + 10, headerVCenter),
                    Size = new Size(24, 24),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                groupHeaderPanel.Controls.Add(lblToggle);

                Label lblGroupName = new Label
                {
                    Text = group.Key,
                    Location = new Point(lblToggle.Right + 10, headerVCenter),
                    Size = new Size(groupHeaderPanel.Width - lblToggle.Right - 20, 24),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                groupHeaderPanel.Controls.Add(lblGroupName);

                // Flips the group's expanded flag and rebuilds. The header background, the arrow
                // and the name all call it, but the group checkbox does not, so checking a group
                // never expands or collapses it.
                Action toggleExpand = () =>
                {
                    string groupName = group.Key;
                    _menuExpandState[groupName] = !_menuExpandState[groupName];

                    RefreshHardenMenu_CardStyle();

                    pnlHarden.PerformLayout();
                };

                groupHeaderPanel.Click += (s, e) => { toggleExpand(); };
                lblToggle.Click += (s, e) => { toggleExpand(); };
                lblGroupName.Click += (s, e) => { toggleExpand(); };

                // Item rows begin below the header area at CARD_HEIGHT, step by ITEM_HEIGHT, and
                // each checkbox sits 8 px below its row top. Rows exist only while a group is
                // expanded, so a collapsed group adds nothing to _hardenChecks.
                int itemY = CARD_HEIGHT;
                if (_menuExpandState[group.Key])
                {
                    foreach (var item in group.Value)
                    {
                        CheckBox cb = new CheckBox
                        {
                            Text = item.Key,
                            Checked = _hardenItems[group.Key][item.Key],
                            Location = new Point(25, itemY + 8),
                            AutoSize = true,
                            Font = new Font("Segoe UI", 9f)
                        };

                        // Writes the flag under the checkbox text as the key, then updates only
                        // the group box instead of rebuilding, so the clicked checkbox stays in
                        // place.
                        cb.CheckedChanged += (s, e) =>
                        {
                            var thisCb = s as CheckBox;
                            _hardenItems[group.Key][thisCb.Text] = thisCb.Checked;
                            RefreshHardenGroupCheckState(group.Key);
                        };

                        mainCardPanel.Controls.Add(cb);
                        _hardenChecks.Add(cb);
                        itemY += ITEM_HEIGHT;
                    }
                }

                pnlHarden.Controls.Add(cardPanel);
                // Advances by the card's actual height, expanded or collapsed, plus a 12 px gap;
                // the note panel is then placed at the final Y.
                Y += groupHeight + 12;
            }

            // The note panel follows the last card, with the same left edge, the same width and
            // CARD_HEIGHT. Its padding keeps the text off the edges.
            Panel noteLeftBorder = new Panel
            {
                Location = new Point(CARD_LEFT, Y),
                Width = CARD_WIDTH,
                Height = CARD_HEIGHT,
                BackColor = Color.FromArgb(240, 248, 235),
                Padding = new Padding(18, 8, 18, 8)
            };
            Label notelbl = new Label
            {
                Text = "Note: 32 system hardening measures strictly follow CIS benchmarks and official NSA security recommendations for Windows.",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.Black,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            noteLeftBorder.Controls.Add(notelbl);
            pnlHarden.Controls.Add(noteLeftBorder);

            // A collapsed card can leave less to scroll than before, so the position is kept
            // within the new range.
            pnlHarden.VerticalScroll.Value = Math.Min(savedScrollPos, pnlHarden.VerticalScroll.Maximum);
            pnlHarden.PerformLayout();

            // The plan combo is a local in InitHardenPage, so it is found here by type. If none is
            // found, the new checkboxes stay at their default enabled state.
            var cboHarden = pnlHardenTopBar.Controls.OfType<ComboBox>().FirstOrDefault();
            if (cboHarden != null)
            {
                bool isCustom = cboHarden.Text == "Custom Hardening";
                SetAllHardenCheckEnable(isCustom);
            }
        }

        // 获取硬化分组的总选中状态
        private CheckState GetHardenGroupCheckState(Dictionary<string, bool> items)
        {
            bool allChecked = items.Values.All(v => v == true);
            bool allUnchecked = items.Values.All(v => v == false);

            if (allChecked)
                return CheckState.Checked;
            else if (allUnchecked)
                return CheckState.Unchecked;
            else
                return CheckState.Indeterminate;
        }

        // 刷新硬化组全选框
        private void RefreshHardenGroupCheckState(string groupKey)
        {
            var items = _hardenItems[groupKey];
            CheckState state = GetHardenGroupCheckState(items);

            foreach (Control top in pnlHarden.Controls)
            {
                if (top is Panel cardPanel)
                {
                    foreach (Control cardPanelCtrl in cardPanel.Controls)
                    {
                        if (cardPanelCtrl is Panel borderPanel)
                        {
                            foreach (Control borderPanelCtrl in borderPanel.Controls)
                            {
                                if (borderPanelCtrl is Panel mainCardPanel)
                                {
                                    foreach (Control cardCtrl in mainCardPanel.Controls)
                                    {
                                        if (cardCtrl is Panel groupHeaderPanel)
                                        {
                                            foreach (Control headerCtrl in groupHeaderPanel.Controls)
                                            {
                                                if (headerCtrl is CheckBox cb && cb.Tag.ToString() == groupKey)
                                                {
                                                    cb.CheckState = state;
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

        /// <summary>
        /// Takes the start lock, waits briefly for any stop or earlier monitor thread, checks that
        /// something is selected, and marks the state as running. It then runs
        /// StartProtectionServicesWithResult on a pool thread, and every outcome releases the start
        /// state in finally.
        /// </summary>
        private async void btnStartProtect_Click(object sender, EventArgs e)
        {
            // CompareExchange sets the lock to 1 only if it was 0; a nonzero result means another
            // start already holds it.
            if (Interlocked.CompareExchange(ref _protectStartLock, 1, 0) != 0)
            {
                AddProtectLog("Protection start already in progress, skipping duplicate request.", LogLevel.Warning);
                Interlocked.Exchange(ref _protectStartLock, 0);
                return;
            }

            // A start already in progress or protection already running ends the call, and each of
            // these early exits releases the lock.
            if (_isStartingProtect)
            {
                Interlocked.Exchange(ref _protectStartLock, 0);
                return;
            }

            if (_isRunning)
            {
                Interlocked.Exchange(ref _protectStartLock, 0);
                return;
            }

            // A form that is closing or already disposed cannot start protection.
            if (this.IsDisposed || this.Disposing)
            {
                this._isStartingProtect = false;
                Interlocked.Exchange(ref _protectStartLock, 0);
                return;
            }
            this._isStartingProtect = true;

            // 创建新的取消令牌源
            _startCts = new System.Threading.CancellationTokenSource();
            // The token is taken once, so the code below uses this start's token even after
            // finally sets _startCts to null.
            var token = _startCts.Token;

            WriteDebugLog("btnStartProtect_Click - START", "btnStartProtect_Click");

            try
            {
                try
                {
                    AddProtectLog("Protection started", LogLevel.Info);
                }
                catch { }

                // Waits up to 30 × 100 ms = 3 s for a pending stop. If the flag is still set after
                // that, it is cleared and the start goes on.
                if (_isStopping)
                {
                    int waitCount = 0;
                    while (_isStopping && waitCount < 30)
                    {
                        await Task.Delay(100);
                        waitCount++;
                    }
                    if (_isStopping)
                    {
                        _isStopping = false;
                    }
                }

                // Waits up to 10 × 100 ms = 1 s for the previous monitor thread. If that thread is
                // still alive, it is marked as background so it will not keep the process alive at
                // exit, and the field is cleared for the new thread.
                if (_processCheckThread != null && _processCheckThread.IsAlive)
                {
                    for (int i = 0; i < 10 && _processCheckThread.IsAlive; i++)
                    {
                        await Task.Delay(100);
                        if (token.IsCancellationRequested)
                            break;
                    }

                    if (_processCheckThread.IsAlive)
                    {
                        _processCheckThread.IsBackground = true;
                    }
                    _processCheckThread = null;
                }

                // Only one selected protection item is needed, so both loops stop at the first
                // true value. An exception during the scan leaves the flag false, so the message
                // is shown.
                bool hasSelectedItems = false;
                try
                {
                    foreach (var group in ProtectItems)
                    {
                        foreach (var item in group.Value)
                        {
                            if (item.Value)
                            {
                                hasSelectedItems = true;
                                break;
                            }
                        }
                        if (hasSelectedItems) break;
                    }
                }
                catch (Exception) { }

                // Shows the message and returns; the finally block below also runs on this return.
                if (!hasSelectedItems)
                {
                    MessageBox.Show("No protection items selected. Please select protection items before enabling protection!",
                                  "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _isStartingProtect = false;
                    _startCts?.Dispose();
                    _startCts = null;
                    Interlocked.Exchange(ref _protectStartLock, 0);
                    return;
                }

                // _isRunning is set before the services start, so a second click is turned away.
                // _startTime is the base for the runtime shown in the status line.
                _isRunning = true;
                _startTime = DateTime.Now;

                try
                {
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        // BeginInvoke queues the UI update on the UI thread and does not wait for
                        // it.
                        this.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (!this.IsDisposed)
                                {
                                    UpdateUIForProtectStart();
                                    // The button stays clickable and now carries the stop text set
                                    // by UpdateUIForProtectStart.
                                    btnStartProtect.Enabled = true;

                                    var cbo = pnlProtectTopBar?.Controls["cboProtectPlan"] as ComboBox;
                                    if (cbo != null && !cbo.IsDisposed)
                                    {
                                        cbo.Enabled = false;
                                    }
                                }
                            }
                            catch (Exception) { }
                        }));
                    }
                }
                catch (ObjectDisposedException)
                {
                    _isRunning = false;
                    _isStartingProtect = false;
                    Interlocked.Exchange(ref _protectStartLock, 0);
                    return;
                }
                catch (Exception) { }

                // The services start on a pool thread so the UI stays responsive. If the token is
                // already cancelled before the task runs, awaiting throws
                // OperationCanceledException, which is handled below. Because of
                // ConfigureAwait(false), the rest of this method, including finally, may continue
                // on a pool thread, so later UI work goes through BeginInvoke.
                await Task.Run(() =>
                {
                    try
                    {
                        if (token.IsCancellationRequested || this.IsDisposed)
                            return;

                        WriteDebugLog("StartProtectionServicesWithResult - BEGIN", "btnStartProtect_Click");
                        // False means either the service lock was already held or the start
                        // failed; both cases revert the UI.
                        bool serviceResult = StartProtectionServicesWithResult();
                        WriteDebugLog($"StartProtectionServicesWithResult - END, Result: {serviceResult}", "btnStartProtect_Click");

                        if (!this.IsDisposed && this.IsHandleCreated)
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                if (!this.IsDisposed && !serviceResult)
                                {
                                    // The services did not start (already locked, or failed): the
                                    // button and status go back to the inactive state.
                                    AddProtectLog("Failed to start protection services", LogLevel.Error);
                                    _isRunning = false;
                                    UpdateUIForProtectStop();
                                }
                            }));
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        WriteDebugLog("Background start - ObjectDisposedException", "btnStartProtect_Click");
                    }
                    catch (Exception ex)
                    {
                        TraceException(ex, "btnStartProtect_Click");
                        WriteDebugLog($"Background startup exception: {ex.Message}\n{ex.StackTrace}", "btnStartProtect_Click");

                        try
                        {
                            // Appends a timestamped entry to protect_start_crash.log in
                            // _commonDataDir; failures to write are ignored.
                            string crashLogFile = Path.Combine(_commonDataDir, "protect_start_crash.log");
                            File.AppendAllText(crashLogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] StartProtect CRASH: {ex.Message}\n{ex.StackTrace}\n\n");
                        }
                        catch { }

                        if (!this.IsDisposed && this.IsHandleCreated)
                        {
                            try
                            {
                                this.BeginInvoke(new Action(() =>
                                {
                                    if (!this.IsDisposed)
                                    {
                                        _isRunning = false;
                                        UpdateUIForProtectStop();
                                    }
                                }));
                            }
                            catch (ObjectDisposedException) { }
                        }
                    }
                }, token).ConfigureAwait(false);

                WriteDebugLog("btnStartProtect_Click - Task completed", "btnStartProtect_Click");
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the running flag is cleared and the button and status go back
                // to the inactive state.
                WriteDebugLog("Protection start was cancelled", "btnStartProtect_Click");
                _isRunning = false;
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    try
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            if (!this.IsDisposed)
                            {
                                UpdateUIForProtectStop();
                            }
                        }));
                    }
                    catch (ObjectDisposedException) { }
                }
            }
            catch (ObjectDisposedException ex)
            {
                // With the form disposed, only the flag is cleared; there is no UI left to update.
                TraceException(ex, "btnStartProtect_Click");
                WriteDebugLog($"ObjectDisposedException: {ex.Message}", "btnStartProtect_Click");
                _isRunning = false;
                return;
            }
            catch (Exception ex)
            {
                // Records the failure in the trace, the debug log, the crash log and the
                // protection log, then resets the UI and shows the error on the UI thread.
                TraceException(ex, "btnStartProtect_Click");
                WriteDebugLog($"Start protection exception: {ex.Message}\n{ex.StackTrace}", "btnStartProtect_Click");

                try
                {
                    string crashLogFile = Path.Combine(_commonDataDir, "protect_start_crash.log");
                    File.AppendAllText(crashLogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] StartProtect CRASH: {ex.Message}\n{ex.StackTrace}\n\n");
                }
                catch { }

                AddProtectLog($"Failed to start protection: {ex.Message}", LogLevel.Error);
                _isRunning = false;
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    try
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            if (!this.IsDisposed)
                            {
                                UpdateUIForProtectStop();
                                MessageBox.Show($"Protection start error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }));
                    }
                    catch (ObjectDisposedException) { }
                }
            }
            finally
            {
                // Every path ends here. It clears the starting flag, disposes this start's token
                // source and releases the start lock last.
                this._isStartingProtect = false;
                _startCts?.Dispose();
                _startCts = null;
                Interlocked.Exchange(ref _protectStartLock, 0);
                WriteDebugLog("btnStartProtect_Click - FINALLY, _isStartingProtect=false", "btnStartProtect_Click");
            }
        }

        // 只更新UI的方法（确保在UI线程调用）
        private void UpdateUIForProtectStart()
        {
            // Must run on the UI thread. The status shows elapsed time since _startTime; 1 day, 2
            // h, 3 min and 4 s appears as "Active for 1d 02:03:04", and right after a start it
            // reads about 0d 00:00:00. It then locks the plan combo and refreshes the score, the
            // global status and the tray menu.
            if (this.IsDisposed) return;

            if (lblStatusGlobal != null && !lblStatusGlobal.IsDisposed)
            {
                TimeSpan runTime = DateTime.Now - _startTime;
                lblStatusGlobal.Text = $"Protection Status: Active for {runTime.Days}d {runTime.Hours:D2}:{runTime.Minutes:D2}:{runTime.Seconds:D2}";
                lblStatusGlobal.ForeColor = Color.FromArgb(80, 220, 140);
            }

            if (btnStartProtect != null && !btnStartProtect.IsDisposed)
            {
                btnStartProtect.Text = "⛔ Stop Protection";
                btnStartProtect.BackColor = COLOR_BTN_DANGER;
            }

            if (pnlProtectTopBar != null && !pnlProtectTopBar.IsDisposed)
            {
                var cbo = pnlProtectTopBar.Controls["cboProtectPlan"] as ComboBox;
                if (cbo != null && !cbo.IsDisposed)
                {
                    cbo.Enabled = false;
                }
            }

            CalculateProtectScore();
            UpdateGlobalStatus();
            RebuildTrayMenu();
        }

        private void UpdateUIForProtectStop()
        {
            // Undoes UpdateUIForProtectStart: inactive status, start label and colour, and a
            // re-enabled plan combo.
            if (this.IsDisposed) return;

            if (lblStatusGlobal != null && !lblStatusGlobal.IsDisposed)
            {
                lblStatusGlobal.Text = "Protection Status: Inactive";
                lblStatusGlobal.ForeColor = Color.FromArgb(250, 110, 90);
            }

            if (btnStartProtect != null && !btnStartProtect.IsDisposed)
            {
                btnStartProtect.Text = "▶\uFE0F Start Protection";
                btnStartProtect.BackColor = COLOR_BTN_SUCCESS;
            }

            if (pnlProtectTopBar != null && !pnlProtectTopBar.IsDisposed)
            {
                var cbo = pnlProtectTopBar.Controls["cboProtectPlan"] as ComboBox;
                if (cbo != null && !cbo.IsDisposed)
                {
                    cbo.Enabled = true;
                }
            }

            CalculateProtectScore();
            UpdateGlobalStatus();

            // The tray item is found under either label and reset to "Start Protection"; only the
            // first match is changed.
            if (_trayMenu != null && !_trayMenu.IsDisposed)
            {
                foreach (var item in _trayMenu.Items)
                {
                    if (item is ToolStripMenuItem tsItem && (tsItem.Text == "Start Protection" || tsItem.Text == "Stop Protection"))
                    {
                        tsItem.Text = "Start Protection";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread from btnStartProtect_Click. It returns true as soon as the
        /// monitors are launched, without waiting for the file watcher or the protection steps, so
        /// true means launched, not finished.
        /// </summary>
        private bool StartProtectionServicesWithResult()
        {
            // _serviceStartLock is held from here on; within this method, only the general
            // exception path releases it.
            if (Interlocked.CompareExchange(ref _serviceStartLock, 1, 0) != 0)
            {
                return false;
            }
            try
            {
                if (this.IsDisposed || this.Disposing)
                {
                    WriteDebugLog("Form is being disposed, skipping protection start", "StartProtectionServicesWithResult");
                    return false;
                }

                WriteDebugLog("StartProtectionServicesWithResult - BEGIN", "StartProtectionServicesWithResult");

                try
                {
                    // A self-protection failure is ignored, and the start goes on.
                    EnableSelfProtect();
                }
                catch (Exception){}

                try
                {
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        // The protection item checkboxes are disabled on the UI thread, so the
                        // selection cannot change while protection runs.
                        this.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (!this.IsDisposed)
                                {
                                    SetAllProtectCheckEnable(false);
                                }
                            }
                            catch (Exception){}
                        }));
                    }
                }
                catch (ObjectDisposedException)
                {
                    WriteDebugLog("Form disposed during protection start", "StartProtectionServicesWithResult");
                    return false;
                }
                catch (Exception) { }

                // The file watcher starts on its own task; a failure is logged and the rest of the
                // start is unaffected.
                Task.Run(() =>
                {
                    try
                    {
                        if (!this.IsDisposed)
                        {
                            StartFileWatcher();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!this.IsDisposed)
                        {
                            AddProtectLog($"Failed to start directory monitoring: {ex.Message}", LogLevel.Error);
                        }
                    }
                });

                Task.Run(() =>
                {
                    if (this.IsDisposed) return;

                    // Eight steps run in order on one task. Each failure is logged under its
                    // method name and the remaining steps still run, but the loop stops if the
                    // form is disposed.
                    var advancedProtections = new Action[]
                    {
                        BlockRansomSystemDamage,
                        ProtectVolumeShadowCopy,
                        ProtectHostsFileTampering,
                        ProtectSystemConfigTampering,
                        ProtectGroupPolicyTampering,
                        BlockSystemRestorePointDeletion,
                        ProtectDriveLetterPartitionPermissions,
                        ProtectSystemTimeTampering
                    };

                    foreach (var protection in advancedProtections)
                    {
                        if (this.IsDisposed) break;
                        try
                        {
                            protection();
                        }
                        catch (Exception ex) { AddProtectLog($"Protection step {protection.Method.Name} failed: {ex.Message}", LogLevel.Error); }
                    }
                });

                // Stored in a field so that the next start can wait for it. IsBackground means
                // this thread does not keep the process alive at exit.
                _processCheckThread = new Thread(ProcessCheckLoop)
                {
                    IsBackground = true,
                    Name = "ProcessMonitor"
                };
                _processCheckThread.Start();

                // 启动进程创建监控
                StartProcessCreationMonitor();

                // 启动 vssadmin 快速监控线程
                var vssadminThread = new Thread(QuickVssadminCheckLoop)
                {
                    IsBackground = true,
                    Name = "QuickVssadminChecker"
                };
                vssadminThread.Start();
                WriteDebugLog("QuickVssadminCheckLoop thread started", "StartProtectionServicesWithResult");

                // Like the vssadmin thread, this is a background thread kept only in a local, so
                // later code cannot wait for it.
                var runtimeThread = new Thread(RefreshRunTime)
                {
                    IsBackground = true,
                    Name = "RuntimeUpdater"
                };
                runtimeThread.Start();

                WriteDebugLog("StartProtectionServicesWithResult - COMPLETE", "StartProtectionServicesWithResult");

                // Reached as soon as every thread and task has been launched.
                return true;
            }
            catch (ObjectDisposedException)
            {
                WriteDebugLog("ObjectDisposedException in StartProtectionServicesWithResult", "StartProtectionServicesWithResult");
                return false;
            }
            catch (Exception ex)
            {
                TraceException(ex, "StartProtectionServicesWithResult");
                WriteDebugLog($"StartProtectionServicesWithResult exception: {ex.Message}\n{ex.StackTrace}", "StartProtectionServicesWithResult");
                // A failed start is undone by the caller, so the next start may take the lock again
                Interlocked.Exchange(ref _serviceStartLock, 0);
                return false;
            }
        }
    }
}
