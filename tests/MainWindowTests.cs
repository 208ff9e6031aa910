using System.Windows.Forms;
using Xunit;

namespace WinRansomProtect.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void NavButtonsShowEachPage()
        {
            var form = App.Start();
            try
            {
                Assert.True(App.Get<Panel>(form, "pnlProtect").Visible);
                foreach (var (button, panel) in new[] { ("btnHarden", "pnlHarden"), ("btnLog", "pnlLog"), ("btnSetting", "pnlSetting"), ("btnAbout", "pnlAbout"), ("btnProtect", "pnlProtect") })
                {
                    App.Get<Button>(form, button).PerformClick();
                    App.Pump();
                    Assert.True(App.Get<Panel>(form, panel).Visible, panel);
                    Assert.Equal(Form1ColorActive(form), App.Get<Button>(form, button).BackColor);
                }
            }
            finally { App.Close(form); }
        }

        private static System.Drawing.Color Form1ColorActive(Form1 form) => App.Get<System.Drawing.Color>(form, "COLOR_NAV_ACTIVE");
    }
}
