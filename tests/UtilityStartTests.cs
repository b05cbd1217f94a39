using System.Drawing;
using System.Windows.Forms;
using PriviTro;
using Xunit;

namespace Tests
{
    [Collection("Utility")]
    public class UtilityStartTests
    {
        [Fact]
        public void StartConnectsAsFieldTech100AndASecondUtilityGetsARandomId()
        {
            using (var h = new UtilityHarness())
            {
                Loopback.Await(h.Received, "DALTEREL Support.Onsite Tech: 100 at 127.0.0.1 connected.", 30);
                Loopback.Until(() => h.Text("tbFieldTech") == "100");
                Assert.Contains("state=RUNNING", UtilityHarness.ScService("quasadex-support"));
                Assert.NotNull(h.Field<Form>("notification"));
                Assert.True(h.Ui(() => h.Field<NotifyIcon>("nIcon").Visible));
                Rectangle screen = h.Ui(() => Screen.GetWorkingArea(h.Form));
                Assert.Equal(new Point(screen.Right - h.Form.Width, screen.Bottom - h.Form.Height), h.Ui(() => h.Form.Location));

                FrmMain second = h.Start();
                Loopback.Until(() => h.Text("tbFieldTech", second) != "Unspecified", 30);
                string id = h.Text("tbFieldTech", second);
                Assert.NotEqual("100", id);
                Assert.Contains("DALTEREL Support.Onsite Tech: " + id + " at 127.0.0.1", h.Server.GetConnectedSessionIDs());
            }
        }

        [Fact]
        public void WithoutTheWanPageOrTheSupportServerABoxSaysSo()
        {
            using (var h = new UtilityHarness(false, false))
            {
                Assert.StartsWith("This PC is not connected to the internet.", h.CloseMessageBox("Harbor Alarm and Safety Support Utility"));
                Assert.True(h.Exited(10));
            }
            using (var h = new UtilityHarness(false))
            {
                Assert.StartsWith("Couldn't connect to the support server: ", h.CloseMessageBox("Connection Failure"));
                Assert.Equal("Unspecified", h.Text("tbFieldTech"));
                Assert.True(h.Ui(() => h.Field<ToolStripItem>("tsbOk").Enabled));
            }
        }
    }
}
