/*
 * Drives the settings panel of Form1 through its own controls and checks that each change reaches
 * the live config, the config.xml file under App.DataDir, and the next App.Start(fresh: false).
 * Dialog answers modal file, folder and input boxes from a polling timer while the clicked button
 * blocks, and it fills in their fields found by reflection. The helpers find panel controls by
 * label, read the saved XML back from disk, and raise protected key handlers. Each test closes its
 * form in finally, so the next test starts from a known state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WinRansomProtect.Tests
{
    // Answers the modal dialogs Mono draws itself (file, folder and input boxes) from a timer, as a user would
    internal static class Dialog
    {
        /// <summary>
        /// The timer must start before action, because action blocks in the modal loop where Tick
        /// still fires. Each open form is offered to answer until one returns true, and then
        /// polling stops. ToList takes a snapshot because answering can close a form and change
        /// OpenForms. The finally block disposes the timer, so a failed action leaves nothing
        /// polling into later tests.
        /// </summary>
        public static void Answering(Func<Form, bool> answer, Action action)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => { if (Application.OpenForms.Cast<Form>().ToList().Any(answer)) timer.Stop(); };
            timer.Start();
            try { action(); } finally { timer.Dispose(); }
        }

        /// <summary>
        /// Walks up the base types because GetField with NonPublic never returns private fields
        /// declared on a base class. It throws MissingFieldException when no type in the chain has
        /// the field.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is FieldInfo f) return (T)f.GetValue(o);
            throw new MissingFieldException(name);
        }

        // Mono's file dialogs: type the path into the file name box and press Open/Save; the folder dialog: pick the path, press OK
        public static bool File(Form f, string path)
        {
            // Returning false for any other form keeps the timer polling until the dialog form
            // appears.
            if (f.GetType().Name != "DialogForm") return false;
            // The owner field links the drawn form back to the CommonDialog it belongs to.
            var dialog = Field<CommonDialog>(f, "owner");
            if (dialog is FolderBrowserDialog folder)
            {
                folder.SelectedPath = path;
                Field<Button>(folder, "okButton").PerformClick();
            }
            else
            {
                Field<ComboBox>(dialog, "fileNameComboBox").Text = path;
                Field<Button>(dialog, "openSaveButton").PerformClick();
            }
            return true;
        }

        // Interaction.InputBox on Mono: a plain form titled as asked, with one text box and OK
        public static bool Input(Form f, string title, string text)
        {
            // Matches the form by its title only, and Single throws unless the form has exactly
            // one text box and one OK button.
            if (f.Text != title) return false;
            App.Controls(f).OfType<TextBox>().Single().Text = text;
            App.Controls(f).OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
            return true;
        }
    }

    public class SettingsTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Clicking btnSetting brings up the settings panel, so every Box lookup depends on this
        /// click.
        /// </summary>
        private static Form1 OpenSettings(bool fresh = true)
        {
            var form = App.Start(fresh);
            App.Get<Button>(form, "btnSetting").PerformClick();
            return form;
        }

        /// <summary>
        /// Matches on the start of the label, so the text passed in can be a prefix. Single throws
        /// when zero or several check boxes match.
        /// </summary>
        private static CheckBox Box(Form1 form, string text) =>
            App.Controls(App.Get<Panel>(form, "pnlSetting")).OfType<CheckBox>().Single(c => c.Text.StartsWith(text));

        /// <summary>
        /// Deserializes the file on disk rather than using form.Config, so the asserts prove the
        /// setting was actually written.
        /// </summary>
        private static AppConfig Saved() =>
            (AppConfig)new System.Xml.Serialization.XmlSerializer(typeof(AppConfig)).Deserialize(new StringReader(File.ReadAllText(Path.Combine(App.DataDir, "config.xml"))));

        private static object Value(AppConfig config, string name) => typeof(AppConfig).GetProperty(name).GetValue(config);

        [Theory]
        [InlineData("Show popup notifications", "ShowAlert", false)]
        [InlineData("Only show popups for high-risk", "HighRiskAlertOnly", true)]
        [InlineData("Hide to system tray", "CloseToTray", true)]
        [InlineData("Enable self-protection", "SelfProtect", true)]
        [InlineData("Lightweight mode", "LightweightMode", true)]
        [InlineData("Disable file monitoring", "FileMonitorEnabled", false)]
        [InlineData("Auto-inherit trust", "DirSubInheritTrust", true)]
        public void CheckboxSetsSavesAndReadsBackItsSetting(string text, string setting, bool value)
        {
            var form = OpenSettings();
            try
            {
                // Each case expects value after a single toggle, so the setting must start at the
                // opposite value. For example, "Disable file monitoring" must leave
                // FileMonitorEnabled false once checked.
                var box = Box(form, text);
                box.Checked = !box.Checked;
                Assert.Equal(value, Value(form.Config, setting));
                Assert.Equal(value, Value(Saved(), setting));
                // Records the box state so that after the restart the check box can be compared
                // with the reloaded setting.
                bool shown = box.Checked;
                App.Close(form);
                form = OpenSettings(fresh: false);
                Assert.Equal(value, Value(form.Config, setting));
                Assert.Equal(shown, Box(form, text).Checked);
            }
            finally { App.Close(form); }
        }

        /// <summary>
        /// Returns null when either the key or the value is missing.
        /// </summary>
        private static object RunValue() => Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue("WinRansomProtect");

        [Fact]
        public void AutoStartRegistersTheRunValueAndTheNextStartProtectsHiddenInTheTray()
        {
            var form = OpenSettings();
            try
            {
                Box(form, "Auto-start real-time").Checked = true;
                Box(form, "Minimize to system tray").Checked = true;
                // The Run value is the executable path wrapped in double quotes.
                Assert.Equal($"\"{Application.ExecutablePath}\"", RunValue());
                App.Close(form);
                form = App.Start(fresh: false);
                // Waits for protection to start on its own, because with auto-start on, the
                // restart should begin protecting without a click.
                Assert.True(App.WaitFor(() => App.Get<bool>(form, "_isRunning")));
                Assert.False(form.Visible);
                Assert.True(App.Get<NotifyIcon>(form, "_trayIcon").Visible);
                Box(form, "Auto-start real-time").Checked = false;
                // Unchecking auto-start removes the Run value entirely.
                Assert.Null(RunValue());
            }
            finally { App.Close(form); }
        }

        [Fact]
        public void SubfolderTrustFollowsItsCheckbox()
        {
            var form = OpenSettings();
            string dir = Path.Combine(App.DataDir, "trusted");
            try
            {
                // Adding to TrustedDirs directly skips the UI and tests only the trust rule.
                form.Config.TrustedDirs.Add(dir);
                Assert.True((bool)App.Call(form, "IsPathTrusted", Path.Combine(dir, "a.doc")));
                // A nested subfolder is not trusted until inheritance is switched on, while a
                // direct child is.
                Assert.False((bool)App.Call(form, "IsPathTrusted", Path.Combine(dir, "sub", "a.doc")));
                Box(form, "Auto-inherit trust").Checked = true;
                Assert.True((bool)App.Call(form, "IsPathTrusted", Path.Combine(dir, "sub", "a.doc")));
            }
            finally { App.Close(form); }
        }

        private static string[] Items(Form1 form) => App.Get<ListBox>(form, "lstWhitelist").Items.Cast<string>().ToArray();

        [Fact]
        public void AddButtonsFillTheTrustedZoneAndItSurvivesARestart()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "zone");
            string file = Path.Combine(dir, "tool.bin");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, "x");
            var form = OpenSettings();
            try
            {
                Dialog.Answering(f => Dialog.File(f, file), () => App.Get<Button>(form, "btnAddFile").PerformClick());
                Dialog.Answering(f => Dialog.File(f, dir), () => App.Get<Button>(form, "btnAddDir").PerformClick());
                // The entry is typed as " Tool.exe " and read back as "Tool", so trimming and
                // removal of .exe are expected. The later "tool" is then rejected as a duplicate
                // despite the different case.
                Dialog.Answering(f => Dialog.Input(f, "Add Process", " Tool.exe "), () => App.Get<Button>(form, "btnAddProcess").PerformClick());
                Dialog.Answering(f => Dialog.Input(f, "Add Process", "tool"), () => App.Get<Button>(form, "btnAddProcess").PerformClick());
                Assert.Contains(App.Dialogs, d => d.Contains("Process already in whitelist"));
                App.Close(form);
                form = OpenSettings(fresh: false);
                // Entries appear in the order files, then folders, then processes.
                Assert.Equal(new[] { file, dir, "Tool" }, Items(form));
                Assert.True((bool)App.Call(form, "IsProcessTrusted", "tool"));
            }
            finally { App.Close(form); }
        }

        /// <summary>
        /// Raises the protected OnKeyDown handler through reflection, because the test has no real
        /// keyboard.
        /// </summary>
        private static void Key(Control c, Keys keys) =>
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(keys) });

        /// <summary>
        /// Three entries are seeded. Deleting all of them leaves 0, deleting the second leaves 2,
        /// the button with nothing selected leaves 3, and Clear All empties the list.
        /// </summary>
        [Theory]
        [InlineData("ctrl+a", "key", 0)]
        [InlineData("menu", "menu", 0)]
        [InlineData("second", "button", 2)]
        [InlineData("none", "button", 3)]
        [InlineData("none", "clear", 0)]
        public void SelectedEntriesAreDeletedAndSaved(string select, string delete, int remaining)
        {
            var form = OpenSettings();
            try
            {
                form.Config.TrustedFiles.Add("/srv/a.doc");
                form.Config.TrustedDirs.Add("/srv/docs");
                form.Config.TrustedProcesses.Add("tool");
                App.Call(form, "SaveConfig");
                // After the refresh, index 1 holds "/srv/docs", which the "second" case selects.
                App.Call(form, "RefreshWhitelistUI");
                var list = App.Get<ListBox>(form, "lstWhitelist");
                // Null texts, as on separators, become "", so ToDictionary does not fail on a null
                // key.
                var menu = list.ContextMenuStrip.Items.Cast<ToolStripItem>().ToDictionary(i => i.Text ?? "");
                if (select == "ctrl+a") Key(list, Keys.Control | Keys.A);
                if (select == "menu") menu["Select All"].PerformClick();
                if (select == "second") list.SetSelected(1, true);
                if (delete == "key") Key(list, Keys.Delete);
                if (delete == "menu") menu["Delete Selected"].PerformClick();
                if (delete == "button") App.Get<Button>(form, "btnDeleteWhitelist").PerformClick();
                if (delete == "clear") menu["Clear All"].PerformClick();
                var saved = Saved();
                Assert.Equal(remaining, list.Items.Count);
                Assert.Equal(remaining, saved.TrustedFiles.Count + saved.TrustedDirs.Count + saved.TrustedProcesses.Count);
                if (select == "second") Assert.DoesNotContain("/srv/docs", saved.TrustedDirs);
                // The prompt is expected only when nothing is selected and the delete is not Clear
                // All.
                Assert.Equal(select == "none" && delete != "clear", App.Dialogs.Any(d => d.Contains("Please select items first")));
            }
            finally { App.Close(form); }
        }
    }
}
