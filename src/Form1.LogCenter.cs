/*
 * Runs the form's log page: it builds a two-tab view, one tab for "Protect" entries and one for
 * "Harden" entries, and keeps every entry in the shared _logEntries list, guarded by _logLock. New
 * messages pass through AddProtectLog or AddHardenLog, then AddLogInternal, which sanitizes them
 * and folds repeats in _logAggregationCache. AddLogEntry then stamps each entry with a rising
 * sequence number and triggers a refresh of the visible tab. On each tick, LogBatchTimer_Tick
 * appends entries numbered above _lastWrittenSequence to one file per category and trims those
 * files. LoadLogsFromFile refills memory from the same files. InitLogPage must run before
 * RefreshLogDisplay, which otherwise fails silently on the null text boxes.
 */
using Microsoft.VisualBasic.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;


namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        private void InitLogPage()
        {
            // Calling this again removes the old controls from the panel and replaces the button,
            // tab and text box fields with new instances.
            pnlLog.Controls.Clear();

            // 按钮尺寸/样式定义
            int buttonWidth = 90;
            int buttonHeight = 28;
            Font buttonFont = new Font("Segoe UI", 9, FontStyle.Regular);

            // 导出按钮
            btnExportLog = new Button
            {
                Text = "Export Log",
                Size = new Size(buttonWidth, buttonHeight),
                BackColor = SystemColors.Control,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Font = buttonFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Right // 绑定右上角
            };
            btnExportLog.FlatAppearance.BorderSize = 1;
            btnExportLog.FlatAppearance.BorderColor = Color.LightGray;
            btnExportLog.Click += BtnExportLog_Click;

            // 清除按钮
            btnClearLog = new Button
            {
                Text = "Clear Log",
                Size = new Size(buttonWidth, buttonHeight),
                BackColor = SystemColors.Control,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Font = buttonFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnClearLog.FlatAppearance.BorderSize = 1;
            btnClearLog.FlatAppearance.BorderColor = Color.LightGray;
            btnClearLog.Click += BtnClearLog_Click;

            // The tab control starts at y=25 and its headers are 32 px tall, so the headers span y
            // 25–57. The buttons at y=29, 28 px tall, span 29–57 and sit on the header strip to
            // the right of the two 180 px tabs.
            const int TOP_REGION_HEIGHT = 25;
            // With a panel 800 px wide, Export sits at x=580 (800-90-130) and Clear at x=675
            // (800-180+55), so Clear is 95 px to the right and a 5 px gap separates the 90 px
            // buttons.
            btnExportLog.Location = new Point(pnlLog.Width - buttonWidth - 130, 29);
            // The positions are computed from the panel width at build time; the Top|Right anchor
            // then keeps each button's distance from the right edge when the panel resizes.
            btnClearLog.Location = new Point(pnlLog.Width - buttonWidth * 2 - -55, 29);

            pnlLog.Controls.Add(btnClearLog);
            pnlLog.Controls.Add(btnExportLog);

            // === 2. TabControl管理日志 - 业务美化与配色优化 ===
            tabLogControl = new TabControl
            {
                Location = new Point(CONTENT_PADDING, TOP_REGION_HEIGHT),
                Size = new Size(ContentWidth - 20, 460),
                DrawMode = TabDrawMode.OwnerDrawFixed, // 手动绘制标签（美化样式）
                ItemSize = new Size(180, 32),          // 标签尺寸（更大更易点击）
                Font = new Font("Segoe UI", 9, FontStyle.Bold), // 标签字体（加粗更醒目）
                Appearance = TabAppearance.Normal,
                SizeMode = TabSizeMode.Fixed,
                Alignment = TabAlignment.Top
            };

            // 绑定标签绘制事件（核心美化逻辑）
            tabLogControl.DrawItem += TabLogControl_DrawItem;

            // 勒索防护日志页
            tabProtectLog = new TabPage("Ransomware Protection Log");
            // The box is never appended to; RefreshLogDisplay replaces its whole contents each
            // time.
            txtProtectLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            tabProtectLog.Controls.Add(txtProtectLog);

            // 一键加固日志页
            tabHardenLog = new TabPage("System Hardening Log");
            txtHardenLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9),
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            tabHardenLog.Controls.Add(txtHardenLog);

            // Tab order matters only for display, because every category test compares SelectedTab
            // with tabProtectLog and treats anything else as "Harden".
            tabLogControl.TabPages.Add(tabProtectLog);
            tabLogControl.TabPages.Add(tabHardenLog);
            pnlLog.Controls.Add(tabLogControl);

            // 3. 绑定事件（切换标签时刷新日志）
            tabLogControl.SelectedIndexChanged += (s, e) =>
            {
                // Only the selected tab's text box is refilled on each refresh, so the box of a
                // tab just switched to holds stale text until this runs.
                RefreshLogDisplay();
            };
        }

        // === 清除按钮点击事件（核心逻辑）===
        private void BtnClearLog_Click(object sender, EventArgs e)
        {
            // 二次确认（防止误操作）
            var result = MessageBox.Show(
                "Are you sure you want to clear all logs?\nThis cannot be undone!",
                "Confirm Clear",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation);

            // Any answer other than Yes leaves memory and files untouched.
            if (result != DialogResult.Yes) return;

            // 1. 清除内存中的日志（锁保证线程安全）
            string currentCategory = tabLogControl.SelectedTab == tabProtectLog ? "Protect" : "Harden";
            lock (_logLock)
            {
                // Only the selected category is removed. Pending entries still in
                // _logAggregationCache are untouched, so their delayed flush can add lines after
                // the clear.
                _logEntries.RemoveAll(l => l.Category == currentCategory);
            }
            // 2. 清除本地日志文件（根据当前标签页）
            string logFile = currentCategory == "Protect" ? _protectLogFile : _hardenLogFile;
            // _lastWrittenSequence is left as it is, so the batch writer later appends only newer
            // entries, to a file that the next append recreates.
            try
            {
                // A failed delete leaves the file with its old lines while memory is already
                // empty, so the user is told instead of being shown success.
                if (File.Exists(logFile))
                {
                    File.Delete(logFile); // 直接删除文件（最彻底）
                }
            }
            catch (Exception ex)
            {
                // Memory is already cleared at this point, so the view is refreshed before the
                // warning to match it.
                RefreshLogDisplay();
                MessageBox.Show($"{currentCategory} logs cleared from view, but the log file could not be deleted: {ex.Message}", "Warning");
                return;
            }

            // 3. 刷新UI界面
            RefreshLogDisplay();

            // 4. 提示用户
            MessageBox.Show($"✅ {currentCategory} logs cleared", "Info");
        }

        // === 标签绘制事件（核心美化逻辑）===
        private void TabLogControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The handler is wired only to tabLogControl, so the cast result is used without a
            // null check; e.Index selects the page being painted.
            TabControl tabCtrl = sender as TabControl;
            TabPage currentTab = tabCtrl.TabPages[e.Index];
            Rectangle tabRect = e.Bounds;

            // 颜色定义
            Color selectedBgColor = Color.FromArgb(230, 248, 240);  // 选中背景（更浅的绿色）
            Color selectedTextColor = Color.FromArgb(20, 100, 80);  // 选中文字（深绿色）
            Color normalBgColor = Color.White;                      // 未选中背景（纯白）
            Color normalTextColor = Color.FromArgb(55, 55, 55);     // 未选中文字（深灰）
            Color borderColor = Color.FromArgb(225, 225, 225);      // 标签边框（浅灰）

            // 确定标签背景色
            Color bgColor = (e.State & DrawItemState.Selected) != 0
                ? selectedBgColor
                : normalBgColor;
            using (SolidBrush bgBrush = new SolidBrush(bgColor))
            {
                // The whole header rectangle is filled first, so the separator line and the text
                // are drawn over a clean background.
                e.Graphics.FillRectangle(bgBrush, tabRect);
            }

            // 绘制标签底部分隔线
            using (Pen borderPen = new Pen(borderColor, 1))
            {
                // Drawing at Bottom - 1 keeps the one-pixel line inside the bounds; a line at
                // Bottom would fall just outside the item rectangle.
                e.Graphics.DrawLine(
                    borderPen,
                    tabRect.Left,
                    tabRect.Bottom - 1,
                    tabRect.Right,
                    tabRect.Bottom - 1
                );
            }

            // 绘制标签文字
            using (StringFormat sf = new StringFormat())
            {
                // With both alignments centered and the full header rectangle as the layout box,
                // the text sits in the middle of the fixed 180×32 tab.
                sf.Alignment = StringAlignment.Center;   // 水平居中
                sf.LineAlignment = StringAlignment.Center; // 垂直居中
                // 确定文字色
                Color textColor = (e.State & DrawItemState.Selected) != 0
                    ? selectedTextColor
                    : normalTextColor;
                using (SolidBrush textBrush = new SolidBrush(textColor))
                {
                    // The control's bold font is used, so the font set in InitLogPage drives the
                    // text drawn in every tab header.
                    e.Graphics.DrawString(
                        currentTab.Text,
                        tabCtrl.Font,
                        textBrush,
                        tabRect,
                        sf
                    );
                }
            }

            // 绘制焦点框（适配样式）
            e.DrawFocusRectangle();
        }

        private void BtnExportLog_Click(object sender, EventArgs e)
        {
            try
            {
                // A new menu is built on each click; each entry uses the text/image/click-handler
                // overload, and the handler passes the chosen format to ExportLog.
                var exportMenu = new ContextMenuStrip
                {
                    Items =
            {
                { "Export as TXT", null, (s, args) => ExportLog(false) },
                { "Export as CSV", null, (s, args) => ExportLog(true) }
            }
                };
                // The menu opens just under the button's lower-left corner.
                exportMenu.Show(btnExportLog, new Point(0, btnExportLog.Height));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export menu initialization failed: {ex.Message}");
            }
        }

        private void ExportLog(bool isCsv)
        {
            // 确定当前导出的日志分类（勒索防护日志 / 一键加固日志）
            string currentTabCategory = tabLogControl.SelectedTab == tabProtectLog ? "Protect" : "Harden";
            string fileExtension = isCsv ? ".csv" : ".txt";
            // The default name carries a 14-digit year-to-second stamp, so exports made in
            // different seconds get different names.
            string defaultFileName = currentTabCategory == "Protect"
                ? $"Ransomware_Protection_Log_{DateTime.Now:yyyyMMddHHmmss}{fileExtension}"
                : $"System_Hardening_Log_{DateTime.Now:yyyyMMddHHmmss}{fileExtension}";

            SaveFileDialog saveDialog = new SaveFileDialog
            {
                Filter = isCsv ? "CSV files (*.csv)|*.csv" : "Text files (*.txt)|*.txt",
                FileName = defaultFileName,
                Title = "Export Log"
            };

            // Cancelling the dialog exports nothing and shows no message.
            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                List<LogEntry> logsToExport;
                // The snapshot is taken under the lock and the file is written outside it, so
                // logging threads are not held up by disk I/O. Only entries still in memory are
                // exported, not the full log file.
                lock (_logLock)
                {
                    // 只导出当前标签页对应的日志
                    logsToExport = _logEntries.Where(l => l.Category == currentTabCategory).ToList();
                }

                // A file that is locked, read-only or in an unwritable folder is reported, not thrown
                try
                {
                    if (isCsv)
                    {
                        var csvLines = new List<string> { "Timestamp,Level,Category,Message" };
                        foreach (var log in logsToExport)
                        {
                            // Every field is quoted and quotes inside the message are doubled, so
                            // a message reading say "hi" becomes "say ""hi""" and stays one CSV
                            // field even if it holds commas.
                            csvLines.Add($"\"{log.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{log.Level}\",\"{log.Category}\",\"{log.Message.Replace("\"", "\"\"")}\"");
                        }
                        File.WriteAllLines(saveDialog.FileName, csvLines, Encoding.UTF8);
                    }
                    else
                    {
                        // Text export uses LogEntry.ToString, the same line format that the batch
                        // writer appends to the log files and the text boxes show.
                        File.WriteAllLines(saveDialog.FileName, logsToExport.Select(e => e.ToString()), Encoding.UTF8);
                    }

                    MessageBox.Show($"Export successful:\n{saveDialog.FileName}", "Info",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only I/O and access errors are caught here; any other exception propagates
                    // out of the menu click.
                    MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // 日志写入方法（优化去重逻辑）
        private void AddProtectLog(string message, LogLevel level = LogLevel.Info)
        {
            // Debug entries are dropped before sanitizing or aggregation, so they never reach
            // memory, the files or the cache.
            if (level == LogLevel.Debug) return;
            AddLogInternal(message, level, "Protect");
        }

        private void AddHardenLog(string message, LogLevel level = LogLevel.Info)
        {
            if (level == LogLevel.Debug) return; // 过滤Debug日志
            AddLogInternal(message, level, "Harden");
        }

        // 核心日志聚合逻辑（统一使用异步延迟写入）
        private void AddLogInternal(string message, LogLevel level, string category)
        {
            // Sanitizing before building the key makes messages that differ only in a path, user
            // name or IP share one aggregation slot.
            string sanitizedMessage = SanitizeLogMessage(message);
            // Category and level are part of the key, so the same text at two levels, or in both
            // categories, is aggregated separately.
            string aggregateKey = $"{category}|{sanitizedMessage}|{level}";

            lock (_logLock)
            {
                // 聚合日志（5秒内的相同日志）
                if (_logAggregationCache.TryGetValue(aggregateKey, out var cached))
                {
                    // A repeat inside the window only bumps the count and returns without
                    // scheduling another delayed flush; the flush scheduled by the first
                    // occurrence emits it.
                    if ((DateTime.Now - cached.FirstOccurrence).TotalMilliseconds < LOG_AGGREGATION_MS)
                    {
                        // The tuple is (Count, FirstOccurrence, Level); the first occurrence's
                        // time stays as the entry's timestamp.
                        _logAggregationCache[aggregateKey] = (cached.Count + 1, cached.FirstOccurrence, cached.Level);
                        return;
                    }
                    // 超过5秒，写出缓存的条目（单条也写出，否则在延迟写出前到来的重复会丢掉它）
                    else
                    {
                        // A stale cache slot whose delayed flush has not yet run is written out
                        // here, even with a count of 1, before the slot restarts with this
                        // message.
                        var aggLogEntry = new LogEntry
                        {
                            Timestamp = cached.FirstOccurrence,
                            Level = cached.Level,
                            Category = category,
                            Message = sanitizedMessage,
                            IsAggregated = cached.Count > 1,
                            AggregateCount = cached.Count
                        };
                        AddLogEntry(aggLogEntry);
                    }
                    // Removing the slot before re-adding it resets both the count and the window
                    // start to this call.
                    _logAggregationCache.Remove(aggregateKey);
                }

                // 添加新缓存
                _logAggregationCache[aggregateKey] = (1, DateTime.Now, level);
            }

            // 5秒后更新聚合日志
            Task.Delay(5100).ContinueWith(_ =>
            {
                // The continuation runs on a pool thread about 5.1 s later, so AddLogEntry takes
                // its BeginInvoke path. Example: occurrences at 0 s, 1 s and 2 s within the window
                // give one entry at 5.1 s with AggregateCount 3 and IsAggregated true.
                lock (_logLock)
                {
                    // A flush scheduled by an earlier occurrence can find a slot that was
                    // restarted later under the same key and write it out early; an
                    // already-removed slot is skipped.
                    if (_logAggregationCache.TryGetValue(aggregateKey, out var cached))
                    {
                        var aggLogEntry = new LogEntry
                        {
                            Timestamp = cached.FirstOccurrence,
                            Level = cached.Level,
                            Category = category,
                            Message = sanitizedMessage,
                            IsAggregated = cached.Count > 1,
                            AggregateCount = cached.Count
                        };
                        AddLogEntry(aggLogEntry);
                        _logAggregationCache.Remove(aggregateKey);
                    }
                }
            });
        }

        // 添加日志条目（带序列号）
        private void AddLogEntry(LogEntry entry)
        {
            lock (_logLock)
            {
                // The lock is re-entrant, so this works when called from AddLogInternal while it
                // already holds _logLock. The rising sequence is the only ordering the writer and
                // the display rely on.
                entry.Sequence = ++_logSequence;
                _logEntries.Add(entry);

                // 限制内存中的日志数量
                if (_logEntries.Count > 1000)
                {
                    // When the count reaches 1001, the oldest 501 entries are removed, leaving the
                    // newest 500.
                    _logEntries.RemoveRange(0, _logEntries.Count - 500);
                }
            }

            // 更新UI（在UI线程）
            if (this.InvokeRequired)
            {
                // BeginInvoke does not wait, so a caller on a worker thread, which may still hold
                // _logLock, returns at once without blocking on the UI thread.
                this.BeginInvoke((Action)(() => OnLogAdded(entry)));
            }
            else
            {
                // On the UI thread this refreshes right away, which may run while the caller still
                // holds _logLock; RefreshLogDisplay's own lock then re-enters.
                OnLogAdded(entry);
            }
        }

        // 日志添加事件处理
        private void OnLogAdded(LogEntry entry)
        {
            // Entries for the tab that is not shown, or added while the panel is hidden, cause no
            // redraw; they appear at the next tab switch or refresh.
            if (pnlLog.Visible && tabLogControl != null)
            {
                if (tabLogControl.SelectedTab == tabProtectLog && entry.Category == "Protect")
                {
                    RefreshLogDisplay();
                }
                else if (tabLogControl.SelectedTab == tabHardenLog && entry.Category == "Harden")
                {
                    RefreshLogDisplay();
                }
            }
        }

        private void LogBatchTimer_Tick(object sender, EventArgs e)
        {
            // The Windows Forms timer ticks on the UI thread; the write runs on the pool without
            // being awaited, and the same tick also refreshes the visible tab.
            if (_isLogWriting) return;

            // 异步写入文件，避免阻塞UI
            Task.Run(() => WriteLogsToFile());

            // 同时更新UI，但限制刷新频率
            if (pnlLog.Visible && !this.IsDisposed)
            {
                try
                {
                    // 确保在UI线程更新
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke((Action)RefreshLogDisplay);
                    }
                    else
                    {
                        RefreshLogDisplay();
                    }
                }
                catch { }
            }
        }

        // ============== WriteLogsToFile方法 ==============
        private async Task WriteLogsToFile()
        {
            // 防止并发写入
            if (_isLogWriting) return;
            // The flag makes a tick that arrives during a running write skip both the write and
            // the refresh.
            _isLogWriting = true;

            try
            {
                // 获取需要写入的新日志（过滤掉单条聚合日志）
                List<LogEntry> entriesToWrite;
                List<LogEntry> protectEntries;
                List<LogEntry> hardenEntries;

                // Only entries numbered above _lastWrittenSequence are taken, so each entry is
                // handed to a file once. The marker advances before the append, so a failed append
                // is not retried.
                lock (_logLock)
                {
                    // 仅保留：查询到的日志 & 未被聚合 或 聚合后数量>1的条目
                    entriesToWrite = _logEntries
                        .Where(e => e.Sequence > _lastWrittenSequence)
                        .Where(e => !e.IsAggregated || e.AggregateCount > 1) // 关键：聚合后仅写一次
                        .ToList();

                    if (entriesToWrite.Count == 0)
                    {
                        // The flag is cleared here and again in finally, so the early return
                        // cannot leave writing blocked.
                        _isLogWriting = false;
                        return;
                    }

                    // 按类别分组写入文件
                    protectEntries = entriesToWrite.Where(e => e.Category == "Protect").ToList();
                    hardenEntries = entriesToWrite.Where(e => e.Category == "Harden").ToList();

                    // 记录最后写入的序列号
                    _lastWrittenSequence = entriesToWrite.Max(e => e.Sequence);
                }

                // 异步写入文件
                if (protectEntries.Any())
                {
                    // Categories are written one after the other, each to its own file, outside
                    // the lock.
                    await WriteLogFileAsync(_protectLogFile, protectEntries);
                }

                if (hardenEntries.Any())
                {
                    await WriteLogFileAsync(_hardenLogFile, hardenEntries);
                }

                // 限制文件大小
                await Task.Run(() =>
                {
                    // Trimming runs after every batch that had new entries and checks both files,
                    // whichever ones received lines.
                    TruncateLogFile(_protectLogFile);
                    TruncateLogFile(_hardenLogFile);
                });
            }
            catch (Exception)
            {
                // 静默失败
            }
            finally
            {
                _isLogWriting = false;
            }
        }

        // ============== 辅助方法 ==============
        private async Task WriteLogFileAsync(string filePath, List<LogEntry> entries)
        {
            try
            {
                // Lines use LogEntry.ToString, the format LoadLogFile later parses back.
                var lines = entries.Select(e => e.ToString()).ToList();

                // 使用异步写入
                await Task.Run(() => File.AppendAllLines(filePath, lines, Encoding.UTF8));
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        private void TruncateLogFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;

                var fileInfo = new FileInfo(filePath);

                // 如果文件大于5MB，只保留最后500行
                if (fileInfo.Length > 5 * 1024 * 1024)
                {
                    // Trimming starts only above 5 MiB (5,242,880 bytes); the whole file is read
                    // to keep its last 500 lines.
                    var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    // A file over the size limit but with 500 lines or fewer is left as it is.
                    if (lines.Length > 500)
                    {
                        File.WriteAllLines(filePath,
                            lines.Skip(lines.Length - 500).ToArray(), Encoding.UTF8);
                    }
                }
            }
            catch { }
        }

        // 从文件加载日志
        private void LoadLogsFromFile()
        {
            try
            {
                lock (_logLock)
                {
                    // Memory and the sequence counter restart from zero before both files are
                    // read, so entries loaded from the files are numbered 1 upward, Protect first,
                    // then Harden.
                    _logEntries.Clear();
                    // Setting _lastWrittenSequence to the final count after loading keeps the
                    // batch writer from appending the loaded lines to the files again.
                    _logSequence = 0;
                }

                // 加载勒索防护日志
                LoadLogFile(_protectLogFile, "Protect");

                // 加载一键加固日志
                LoadLogFile(_hardenLogFile, "Harden");

                // Loaded entries are already in the files: the batch writer starts after them
                lock (_logLock) _lastWrittenSequence = _logSequence;
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        private void LoadLogFile(string filePath, string category)
        {
            if (!File.Exists(filePath)) return;

            try
            {
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                if (lines.Length == 0) return;

                // 只加载最后500行（避免加载太多）
                if (lines.Length > 500)
                {
                    lines = lines.Skip(lines.Length - 500).ToArray();
                }

                // The set starts with the messages already in memory, then collects raw lines, so
                // its main effect is that an identical raw line within one file loads only once.
                lock (_logLock)
                {
                    // 去重加载（避免重复加载相同日志）
                    var loadedMessages = new HashSet<string>(
                        _logEntries.Select(e => e.Message));

                    foreach (var line in lines)
                    {
                        string trimmedLine = line.Trim();
                        if (string.IsNullOrEmpty(trimmedLine)) continue;

                        // 判断是否为独立时间戳行（如[14:28:18]）
                        int lastBracketIdx = trimmedLine.LastIndexOf(']');
                        // A line ending in ']', such as "[14:28:18]", fails the bound check,
                        // and the line is trimmed, so text after the last ']' is never blank:
                        // the empty-message entry below is never added.
                        if (lastBracketIdx > 0 && lastBracketIdx < trimmedLine.Length - 1)
                        {
                            // 检查]后是否只有空格（判定为独立时间戳行）
                            string afterBracket = trimmedLine.Substring(lastBracketIdx + 1).TrimStart();
                            if (string.IsNullOrEmpty(afterBracket))
                            {
                                // 是独立时间戳行，创建默认日志条目
                                var timestampOnlyEntry = new LogEntry
                                {
                                    Timestamp = DateTime.Now, // 用当前时间
                                    Category = category,
                                    Level = LogLevel.Info,
                                    Message = "", // 空消息，仅保留时间戳
                                    IsAggregated = false,
                                    AggregateCount = 1,
                                    Sequence = ++_logSequence
                                };
                                _logEntries.Add(timestampOnlyEntry);
                                continue;
                            }
                        }

                        // 仅处理有效日志行（长度>20 + 未加载过）
                        if (line.Length > 20 && !loadedMessages.Contains(line))
                        {
                            // 解析并截断超长日志
                            DateTime entryTime = DateTime.Now;
                            // Only untrimmed lines longer than 20 characters and not seen before
                            // get here. A line that does not start with a parsable bracketed time
                            // keeps its whole text as the message and the current time as its
                            // timestamp.
                            string messageContent = line;

                            // 解析带时间戳的日志行（如[14:28:18] 执行备份命令...）
                            int timestampStartIdx = line.IndexOf('[');
                            // For "[14:28:18] Backup started" the text between brackets parses as
                            // that time of day on today's date, and the message becomes "Backup
                            // started".
                            int timestampEndIdx = line.IndexOf(']');
                            if (timestampStartIdx == 0 && timestampEndIdx > 0 &&
                                DateTime.TryParse(line.Substring(1, timestampEndIdx - 1), out var parsedTime))
                            {
                                entryTime = parsedTime;
                                // 提取消息正文：去掉所有时间戳标记，只保留核心内容
                                int contentStartIdx = timestampEndIdx + 1;

                                // 去掉第二个时间戳（聚合日志格式：[14:28:18] [14:28:18] 内容）
                                int secondBracketIdx = line.IndexOf(']', contentStartIdx);
                                // A second bracket block is stripped only when it follows the
                                // first one after exactly one space. In "[14:28:18] [14:28:18]
                                // Disk scan done" the second ']' is at index 20, so the text
                                // starts at index 22 with "Disk scan done".
                                if (secondBracketIdx > 0 && line.IndexOf(" [", contentStartIdx, StringComparison.Ordinal) == contentStartIdx)
                                {
                                    contentStartIdx = secondBracketIdx + 2;
                                }

                                // 截取正文并清理空白
                                if (contentStartIdx < line.Length)
                                {
                                    messageContent = line.Substring(contentStartIdx).TrimStart();
                                }
                                else
                                {
                                    // A line that ends right after its brackets keeps the raw line
                                    // as its message rather than loading an empty one.
                                    messageContent = line; // 无有效正文，保留原始行
                                }
                            }

                            // 只加载非空消息
                            if (!string.IsNullOrEmpty(messageContent))
                            {
                                // Every loaded entry is marked Info, whatever level it was written
                                // with. Messages longer than 200 characters are cut to 200 and
                                // marked with "...", giving 203.
                                var entry = new LogEntry
                                {
                                    Timestamp = entryTime,
                                    Category = category,
                                    Level = LogLevel.Info,
                                    Message = messageContent.Length > 200
                                        ? messageContent.Substring(0, 200) + "..."
                                        : messageContent,
                                    IsAggregated = false,
                                    AggregateCount = 1,
                                    Sequence = ++_logSequence
                                };

                                _logEntries.Add(entry);
                                // The raw line, not the parsed message, is added to the set, so a
                                // repeat of this exact line in the file is skipped.
                                loadedMessages.Add(line);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        // 日志脱敏方法
        private static string SanitizeLogMessage(string message)
        {
            try
            {
                // 简化脱敏，只移除敏感的用户路径信息

                // 简单的路径替换
                string pattern = @"[A-Za-z]:\\[^\s|]+";
                // The pattern takes a drive letter, a colon and a backslash, then everything up to
                // a space or '|'. "C:\Data\report.docx" becomes "***\report.docx", and in
                // "C:\Program Files\x" only "C:\Program" matches, giving "***\Program Files\x".
                message = Regex.Replace(message, pattern, match =>
                {
                    // 获取文件名部分
                    string fileName = Path.GetFileName(match.Value);
                    if (!string.IsNullOrEmpty(fileName))
                        return $"***\\{fileName}";
                    // A match ending in a backslash, such as "C:\Temp\", has no file name part and
                    // becomes "***FILE***".
                    return "***FILE***";
                });

                // 移除用户名
                string userName = Environment.UserName;
                // Names of one or two characters are skipped, since replacing them would mask many
                // ordinary words. The case-sensitive replace hits every occurrence, including
                // inside other words.
                if (!string.IsNullOrEmpty(userName) && userName.Length > 2)
                {
                    message = message.Replace(userName, "***USER***");
                }

                // 简单的用户目录替换
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // This runs after the user name replacement, so it only changes anything when the
                // profile folder's name differs from the user name.
                if (!string.IsNullOrEmpty(userProfile))
                {
                    string profileFolderName = Path.GetFileName(userProfile);
                    if (!string.IsNullOrEmpty(profileFolderName))
                    {
                        message = message.Replace(profileFolderName, "***USERNAME***");
                    }
                }

                // 移除IP地址
                message = Regex.Replace(message,
                    @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", "***IP***");
            }
            catch
            {
                // 脱敏失败返回原始消息
            }

            return message;
        }

        private void RefreshLogDisplay()
        {
            // Any worker-thread call is re-posted to the UI thread and returns at once, so callers
            // never touch the text boxes directly.
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)RefreshLogDisplay);
                return;
            }

            try
            {
                if (txtProtectLog.IsDisposed || txtHardenLog.IsDisposed) return;

                string currentTab = tabLogControl.SelectedTab == tabProtectLog ? "Protect" : "Harden";
                List<LogEntry> logsToShow;

                lock (_logLock)
                {
                    // The newest 300 entries of the selected category are taken by sequence, then
                    // put back into ascending order, so the oldest shown line is at the top.
                    logsToShow = _logEntries
                        .Where(e => e.Category == currentTab)
                        .OrderByDescending(e => e.Sequence)
                        .Take(300)
                        .OrderBy(e => e.Sequence)
                        .ToList();
                }

                var lines = logsToShow.Select(e => e.ToString()).ToArray();

                if (currentTab == "Protect")
                {
                    // Setting Lines replaces the whole text; moving the caret to the end and
                    // scrolling to it keeps the newest entry in view.
                    txtProtectLog.Lines = lines;
                    txtProtectLog.SelectionStart = txtProtectLog.Text.Length;
                    txtProtectLog.ScrollToCaret();
                }
                else
                {
                    txtHardenLog.Lines = lines;
                    txtHardenLog.SelectionStart = txtHardenLog.Text.Length;
                    txtHardenLog.ScrollToCaret();
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
    }
}
