/*
 * Holds the settings, records and log entries the program keeps, plus a dialog that picks a
 * rollback point from a list of hardening records. RollbackDialog collects the distinct record
 * times, newest first, and lists them under one leading entry that stands for all records. When OK
 * is clicked, it maps the chosen list row back to a time, or to null for the leading entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WinRansomProtect
{
    // 程序设置（SaveConfig 以 XmlSerializer 写入 _configFile）
    public class AppConfig
    {
        /// <summary>
        /// Initializers act as defaults: XmlSerializer builds the object through the parameterless
        /// constructor and overwrites only properties present in the file, so a file lacking these
        /// elements keeps ShowAlert and FileMonitorEnabled on.
        /// </summary>
        public bool ShowAlert { get; set; } = true;
        public bool HighRiskAlertOnly { get; set; }
        public bool CloseToTray { get; set; }
        public bool AutoStart { get; set; }
        public bool AutoStartProtect { get; set; }
        public bool AutoStartMinTray { get; set; }
        public bool SelfProtect { get; set; }
        public bool LightweightMode { get; set; }
        public bool FileMonitorEnabled { get; set; } = true;
        public bool DirSubInheritTrust { get; set; }
        /// <summary>
        /// Computed from Application.StartupPath each time an AppConfig is created, so a saved path
        /// replaces it, while a missing one falls back to the Quarantine folder beside the
        /// executable.
        /// </summary>
        public string QuarantinePath { get; set; } = Path.Combine(Application.StartupPath, "Quarantine");
        public bool PendingRebootRequired { get; set; }
        public DateTime PendingRebootTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The three trust lists start empty rather than null, so code can add to a new config's
        /// lists without a null check.
        /// </summary>
        public List<string> TrustedFiles { get; set; } = new List<string>();
        public List<string> TrustedDirs { get; set; } = new List<string>();
        public List<string> TrustedProcesses { get; set; } = new List<string>();
    }

    // 授权信息（SaveLicense 以 XmlSerializer 写入 _licenseFile）
    public class LicenseConfig
    {
    }

    // 一条加固记录：Commands 为回滚时执行的撤销命令
    public class HardenRecord
    {
        public string ItemKey { get; set; }
        public string ItemName { get; set; }
        public string ActionType { get; set; }
        public string OriginalValue { get; set; }
        public DateTime Time { get; set; }
        public List<string> Commands { get; set; } = new List<string>();
        public bool IsRolledBack { get; set; }
    }

    public class HardenItemInfo
    {
        public string GroupKey { get; set; }
        public string ItemKey { get; set; }
        public bool NeedReboot { get; set; }
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public Form1.LogLevel Level { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public bool IsAggregated { get; set; }
        public int AggregateCount { get; set; }
        public int Sequence { get; set; }

        // One line per entry, "[time] [level] message", as LoadLogFile reads it back
        public override string ToString()
        {
            // Aggregated entries put the count after the level, so an entry with AggregateCount 3
            // shows its level name followed by x3 inside the brackets; other entries show only the
            // level name.
            string level = IsAggregated ? $"{Level} x{AggregateCount}" : Level.ToString();
            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{level}] {Message}";
        }
    }

    public class PowerHelpButton : Button
    {
    }

    // 回滚时间点选择：SelectedTime 为 null 表示回滚全部
    public class RollbackDialog : Form
    {
        private readonly ListBox lstPoints;
        private readonly List<DateTime> _times;

        public DateTime? SelectedTime { get; private set; }

        public RollbackDialog(List<HardenRecord> records)
        {
            Text = "Rollback Hardening";
            Size = new Size(420, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);

            // Records sharing exactly the same Time form one point, newest first, so list row i+1
            // matches _times[i] and row 0 is the all entry.
            _times = records.Select(r => r.Time).Distinct().OrderByDescending(t => t).ToList();
            var lbl = new Label { Text = "Roll back to a time point (it and everything after it):", Location = new Point(12, 12), AutoSize = true };
            lstPoints = new ListBox { Location = new Point(12, 36), Size = new Size(380, 230) };
            lstPoints.Items.Add($"All hardening operations ({records.Count})");
            foreach (var t in _times)
                lstPoints.Items.Add($"{t:yyyy-MM-dd HH:mm:ss} ({records.Count(r => r.Time == t)} operations)");
            lstPoints.SelectedIndex = 0;

            var btnOk = new Button { Text = "Rollback", DialogResult = DialogResult.OK, Location = new Point(216, 280), Size = new Size(85, 30) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(307, 280), Size = new Size(85, 30) };
            // Runs only on OK, including Enter through AcceptButton. Row 0, or no selection (index
            // -1), yields null; row 2 yields _times[1], the second newest point. Cancel leaves
            // SelectedTime null.
            btnOk.Click += (s, e) => SelectedTime = lstPoints.SelectedIndex > 0 ? _times[lstPoints.SelectedIndex - 1] : (DateTime?)null;
            AcceptButton = btnOk; CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lbl, lstPoints, btnOk, btnCancel });
        }
    }
}
