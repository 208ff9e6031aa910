using System;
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
        public static void Answering(Func<Form, bool> answer, Action action)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => { if (Application.OpenForms.Cast<Form>().ToList().Any(answer)) timer.Stop(); };
            timer.Start();
            try { action(); } finally { timer.Dispose(); }
        }

        private static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is FieldInfo f) return (T)f.GetValue(o);
            throw new MissingFieldException(name);
        }

        // Mono's file dialogs: type the path into the file name box and press Open/Save; the folder dialog: pick the path, press OK
        public static bool File(Form f, string path)
        {
            if (f.GetType().Name != "DialogForm") return false;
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
            if (f.Text != title) return false;
            App.Controls(f).OfType<TextBox>().Single().Text = text;
            App.Controls(f).OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
            return true;
        }
    }

    public class SettingsTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static Form1 OpenSettings(bool fresh = true)
        {
            var form = App.Start(fresh);
            App.Get<Button>(form, "btnSetting").PerformClick();
            return form;
        }

        private static CheckBox Box(Form1 form, string text) =>
            App.Controls(App.Get<Panel>(form, "pnlSetting")).OfType<CheckBox>().Single(c => c.Text.StartsWith(text));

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
                var box = Box(form, text);
                box.Checked = !box.Checked;
                Assert.Equal(value, Value(form.Config, setting));
                Assert.Equal(value, Value(Saved(), setting));
                bool shown = box.Checked;
                App.Close(form);
                form = OpenSettings(fresh: false);
                Assert.Equal(value, Value(form.Config, setting));
                Assert.Equal(shown, Box(form, text).Checked);
            }
            finally { App.Close(form); }
        }
    }
}
