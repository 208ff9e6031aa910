/*
 * Drives the main window of Form1 end to end through the App helpers: page navigation, starting
 * and stopping protection from the top button and the tray menu, trial expiry, alert popups, block
 * statistics and shutdown. Tests read and write private fields by name and call private methods
 * either directly or from a worker task. They use App.WaitFor and App.Pump so that timers and UI
 * updates run before the asserts. Dialog replies come from App.Answer, and the messages shown are
 * collected in App.Dialogs. Each test closes or disposes its form, and the trial helper deletes
 * the registry key it writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WinRansomProtect.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// The active navigation color is read from the form itself, so the comparisons keep
        /// holding if that value changes.
        /// </summary>
        private static Color Active(Form1 form) => App.Get<Color>(form, "COLOR_NAV_ACTIVE");
        private static string Status(Form1 form) => App.Get<Label>(form, "lblStatusGlobal").Text;
        /// <summary>
        /// Items are matched by prefix because some tray texts carry a changing count, such as
        /// "Today's Blocks: 3".
        /// </summary>
        private static ToolStripMenuItem TrayItem(Form1 form, string text) =>
            App.Get<ContextMenuStrip>(form, "_trayMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));

        [Fact]
        public void NavButtonsShowEachPage()
        {
            var form = App.Start();
            try
            {
                Assert.True(App.Get<Panel>(form, "pnlProtect").Visible);
                // The list ends with btnProtect, so the form finishes back on the protection page.
                // After each click the page must be visible and its button painted in the active
                // color.
                foreach (var (button, panel) in new[] { ("btnHarden", "pnlHarden"), ("btnLog", "pnlLog"), ("btnSetting", "pnlSetting"), ("btnAbout", "pnlAbout"), ("btnProtect", "pnlProtect") })
                {
                    App.Get<Button>(form, button).PerformClick();
                    App.Pump();
                    Assert.True(App.Get<Panel>(form, panel).Visible, panel);
                    Assert.Equal(Active(form), App.Get<Button>(form, button).BackColor);
                }
                // The texts of the controls in the About panel are joined with "|", so each
                // expected phrase is found wherever it sits.
                var about = string.Join("|", App.Controls(App.Get<Panel>(form, "pnlAbout")).Select(c => c.Text));
                Assert.Contains("WinRansomProtect V1.0.2", about);
                Assert.Contains("Ransomware Protection & System Hardening", about);
                Assert.Contains("no expiry date", about);
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void TopButtonStartsAndStopsProtectionAndStatusFollows()
        {
            var form = App.Start();
            try
            {
                Assert.Equal("Protection Status: Inactive", Status(form));
                // 27 of 32 rules is 84.375, which is displayed as 84.
                Assert.Equal("Protection Score: 84", App.Get<Label>(form, "lblScore").Text); // Standard plan: 27 of 32 rules
                App.Get<Button>(form, "btnTopStart").PerformClick();
                // The prefix "Active for 0d 00:00:0" only matches within the first ten seconds of
                // running time.
                Assert.True(App.WaitFor(() => Status(form).StartsWith("Protection Status: Active for 0d 00:00:0")));
                string first = Status(form);
                // Waits up to 3000 ms for the text to change, which shows that a timer keeps
                // refreshing the running time.
                Assert.True(App.WaitFor(() => Status(form) != first, 3000), "running time is not refreshed");
                Assert.Contains("Stop", App.Get<Button>(form, "btnTopStart").Text);

                App.Set(form, "_todayBlockCount", 3);
                App.Set(form, "_totalBlockCount", 7);
                // UpdateGlobalStatus runs on a thread-pool task rather than the UI thread, so the
                // label is polled with WaitFor before the tray item showing the same count is
                // checked.
                Task.Run(() => App.Call(form, "UpdateGlobalStatus")).Wait();
                Assert.True(App.WaitFor(() => App.Get<Label>(form, "lblTodayBlock").Text == "Today's Blocks: 3"));
                Assert.Equal("Total Blocks: 7", App.Get<Label>(form, "lblTotalBlock").Text);
                Assert.Equal("Today's Blocks: 3", TrayItem(form, "Today's Blocks").Text);

                App.Get<Button>(form, "btnTopStart").PerformClick();
                Assert.True(App.WaitFor(() => !App.Get<bool>(form, "_isRunning")));
                // Pumps messages for 1500 ms before checking the status label, giving the stop
                // time to reach it.
                App.Pump(1500);
                Assert.Equal("Protection Status: Inactive", Status(form));

                // The services refuse to start while their lock is held: the status stays inactive
                App.Set(form, "_serviceStartLock", 1);
                App.Get<Button>(form, "btnTopStart").PerformClick();
                // The start attempt is over once _isStartingProtect is false. The lock is released
                // before the asserts so that a failure does not leave it held.
                Assert.True(App.WaitFor(() => !App.Get<bool>(form, "_isStartingProtect")));
                App.Pump(300);
                App.Set(form, "_serviceStartLock", 0);
                Assert.False(App.Get<bool>(form, "_isRunning"));
                Assert.Equal("Protection Status: Inactive", Status(form));
            }
            finally { App.Close(form); }
        }

        private static void WithExpiredTrial(Action run)
        {
            // A throwaway Form1 is used only to write a trial end date of yesterday through
            // SaveTrialToRegistry.
            var probe = new Form1();
            App.Call(probe, "SaveTrialToRegistry", DateTime.Now.AddDays(-1));
            probe.Dispose();
            // The key under HKLM is deleted even if run throws. Passing false makes
            // DeleteSubKeyTree ignore a key that is already gone.
            try { run(); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DeviceMetadataCache", false); }
        }

        /// <summary>
        /// Checks that the window is locked on the About page with protection stopped and the key
        /// box focused. Even a direct SwitchPage to Protection must leave the protect panel hidden.
        /// </summary>
        private static void AssertLockedOnAbout(Form1 form)
        {
            Assert.True(App.Get<Panel>(form, "pnlAbout").Visible);
            Assert.False(App.Get<bool>(form, "_isRunning"));
            Assert.Contains(App.Dialogs, d => d.StartsWith("WinRansomProtect - Trial Expired"));
            Assert.Same(App.Get<TextBox>(form, "txtLicenseKey"), form.ActiveControl);
            Assert.Contains("expired", App.Get<TextBox>(form, "lblAuthState").Text);
            Assert.False(App.Get<Button>(form, "btnProtect").Enabled);
            Assert.True(App.Get<Button>(form, "btnAbout").Enabled);
            App.Call(form, "SwitchPage", "Protection");
            Assert.False(App.Get<Panel>(form, "pnlProtect").Visible);
        }

        [Fact]
        public void ExpiredTrialAtStartKeepsUserOnAboutPage()
        {
            WithExpiredTrial(() =>
            {
                var form = App.Start();
                try
                {
                    // The lock takes effect after start, so the test waits for the About panel
                    // before checking.
                    Assert.True(App.WaitFor(() => App.Get<Panel>(form, "pnlAbout").Visible));
                    AssertLockedOnAbout(form);
                }
                finally { App.Close(form); }
            });
        }

        [Fact]
        public void TrialExpiringWhileRunningStopsProtection()
        {
            var form = App.Start();
            try
            {
                App.Get<Button>(form, "btnTopStart").PerformClick();
                Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning")));
                WithExpiredTrial(() =>
                {
                    // Calls the licence timer handler directly with a null sender instead of
                    // waiting for the timer, then pumps for 300 ms so the stop and the page switch
                    // are processed.
                    App.Call(form, "LicenseTimer_Tick", null, EventArgs.Empty);
                    App.Pump(300);
                    AssertLockedOnAbout(form);
                });
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void TrayMenuItemsDoTheirJobs()
        {
            var form = App.Start();
            try
            {
                TrayItem(form, "Start Protection").PerformClick();
                // Waits until the form is both running and no longer starting, so the stop click
                // does not land mid-start.
                Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning") && !App.Get<bool>(form, "_isStartingProtect")));
                TrayItem(form, "Stop Protection").PerformClick();
                Assert.True(App.WaitFor(() => !App.Get<bool>(form, "_isRunning")));

                // A user's click, which also flips CheckOnClick (Mono's PerformClick does not)
                typeof(ToolStripItem).GetMethod("HandleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(TrayItem(form, "Silent Mode"), new object[] { 1, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                // Silent mode must turn off ShowAlert in the config and uncheck the matching
                // settings box.
                Assert.False(form.Config.ShowAlert);
                Assert.False(App.Get<CheckBox>(form, "chkShowAlert").Checked);

                // With CloseToTray set, minimizing must hide the window, and Show Window must
                // bring it back.
                form.Config.CloseToTray = true;
                form.WindowState = FormWindowState.Minimized;
                App.Pump();
                Assert.False(form.Visible);
                TrayItem(form, "Show Window").PerformClick();
                App.Pump();
                Assert.True(form.Visible);

                // Exit must persist counters and config. The total of 5 is expected on the second
                // line of stats.dat, after the date line.
                App.Set(form, "_totalBlockCount", 5);
                TrayItem(form, "Exit").PerformClick();
                App.Pump();
                // Exit may dispose the form, so the finally block only closes it while it is still
                // alive.
                Assert.True(form.IsDisposed || !form.Visible);
                Assert.Equal("5", File.ReadAllLines(Path.Combine(App.DataDir, "stats.dat"))[1]);
                Assert.Contains("<ShowAlert>false</ShowAlert>", File.ReadAllText(Path.Combine(App.DataDir, "config.xml")));
            }
            finally { if (!form.IsDisposed) App.Close(form); }
        }

        /// <summary>
        /// Returns the first popup that App tracks, or null when none is open.
        /// </summary>
        private static Form Popup() => App.Popups.FirstOrDefault();

        [Fact]
        public void AlertPopupSlidesInAndViewLogOpensLogCenter()
        {
            var form = App.Start();
            try
            {
                // The first popup is raised from a worker task while WaitFor keeps the UI pumping.
                // It must reach an opacity above 0.9 within 8000 ms as it slides in.
                Task.Run(() => App.Call(form, "ShowAlertPopup", "Ransomware - Blocked: a.txt", false));
                Assert.True(App.WaitFor(() => Popup() != null && Popup().Opacity > 0.9, 8000));
                var popup = Popup();
                // View Log must dispose the popup and open the log page with its navigation button
                // active.
                App.Controls(popup).OfType<Button>().First(b => b.Text == "View Log").PerformClick();
                App.Pump(300);
                Assert.True(popup.IsDisposed);
                Assert.True(App.Get<Panel>(form, "pnlLog").Visible);
                Assert.Equal(Active(form), App.Get<Button>(form, "btnLog").BackColor);

                // This second popup is left alone and must close by itself within 8000 ms.
                App.Call(form, "ShowAlertPopup", "DLL injection blocked", false);
                Assert.NotNull(Popup());
                Assert.True(App.WaitFor(() => Popup() == null, 8000), "popup does not close by itself");
            }
            finally { App.Close(form); }
        }

        /// <summary>
        /// With alerts off, no popup is shown. With high-risk-only set, the generic suspicious-file
        /// notice is filtered out, while the ransomware block and the DLL injection messages still
        /// pop up.
        /// </summary>
        [Theory]
        [InlineData(false, false, "Notice", false)]
        [InlineData(true, true, "Suspicious file blocked", false)]
        [InlineData(true, true, "Ransomware - Blocked: x.txt (quarantined)", true)]
        [InlineData(true, true, "DLL injection blocked", true)]
        public void AlertSettingsFilterPopups(bool showAlert, bool highRiskOnly, string message, bool shown)
        {
            var form = App.Start();
            try
            {
                form.Config.ShowAlert = showAlert;
                form.Config.HighRiskAlertOnly = highRiskOnly;
                App.Call(form, "ShowAlertPopup", message, false);
                // Any popup is disposed in finally, so it does not carry over into the next row.
                Assert.Equal(shown, Popup() != null);
            }
            finally { Popup()?.Dispose(); App.Close(form); }
        }

        [Fact]
        public void BlockCountsSurviveRestartAndResetClearsThem()
        {
            var form = App.Start();
            App.Set(form, "_todayBlockCount", 2);
            App.Set(form, "_totalBlockCount", 9);
            App.Close(form);

            // Reopening with fresh: false must restore both counts that were saved at close.
            form = App.Start(fresh: false);
            try
            {
                Assert.Equal(2, App.Get<int>(form, "_todayBlockCount"));
                Assert.Equal(9, App.Get<int>(form, "_totalBlockCount"));
                App.Get<Button>(form, "btnSetting").PerformClick();
                App.Get<Button>(form, "btnResetStats").PerformClick();
                Assert.Equal(0, App.Get<int>(form, "_totalBlockCount"));
                Assert.Equal("Today's Blocks: 0", App.Get<Label>(form, "lblTodayBlock").Text);
            }
            finally { App.Close(form); }

            // stats.dat holds a date line and then the total. Dating it yesterday with 4, and
            // writing 3 to stats.dat.today, means the next start must keep the total at 4 but
            // reset today's count to 0.
            File.WriteAllLines(Path.Combine(App.DataDir, "stats.dat"), new[] { DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), "4" });
            File.WriteAllText(Path.Combine(App.DataDir, "stats.dat.today"), "3");
            form = App.Start(fresh: false);
            try
            {
                Assert.Equal(0, App.Get<int>(form, "_todayBlockCount"));
                Assert.Equal(4, App.Get<int>(form, "_totalBlockCount"));
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void ClosingAsksWhileRunningThenStopsAndSavesEverything()
        {
            var form = App.Start();
            App.Get<Button>(form, "btnTopStart").PerformClick();
            Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning")));
            // Answering No to the exit prompt cancels the close, so the window, protection and
            // licence timer all keep running.
            App.Answer = DialogResult.No;
            form.Close();
            Assert.True(form.Visible);
            Assert.True(App.Get<bool>(form, "_isRunning"));
            Assert.True(App.Get<System.Windows.Forms.Timer>(form, "_licenseTimer").Enabled);

            // Yes must stop protection before closing, and the prompt text must contain "confirm
            // exit?".
            App.Answer = DialogResult.Yes;
            form.Close();
            Assert.False(App.Get<bool>(form, "_isRunning"));
            Assert.Contains(App.Dialogs, d => d.Contains("confirm exit?"));
            // Each state file must exist after exit, and the temporary ~wrp.tmp must be gone.
            foreach (var file in new[] { "stats.dat", "stats.dat.today", "config.xml", "license.xml", "harden_history.xml" })
                Assert.True(File.Exists(Path.Combine(App.DataDir, file)), file);
            Assert.False(File.Exists(Path.Combine(App.DataDir, "~wrp.tmp")));
            // This test has no finally block, so the form is disposed directly at the end.
            form.Dispose();
        }
    }
}
