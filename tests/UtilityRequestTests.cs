using System;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PriviTro;
using TcpComm;
using Xunit;

namespace Tests
{
    // The engineer's requests, typed into the support-server stand-in, answered by the support utility (FrmMain);
    // the replies cross from the utility's assembly to the support server's through RequestHandler's TypeConvertor.
    [Collection("Utility")]
    public class UtilityRequestTests
    {
        const string Id = "DALTEREL Support.Onsite Tech: 100 at 127.0.0.1";

        static UtilityHarness Connected()
        {
            var h = new UtilityHarness(true, true, true);
            Loopback.Await(h.Received, Id + " connected.", 30);
            Loopback.Until(() => h.Text("tbFieldTech") == "100");
            return h;
        }

        static void Raise(Control c, string onEvent, EventArgs e)
        {
            typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        [Fact]
        public void EngineerNameAndChatBothWays()
        {
            using (var h = Connected())
            {
                h.Type("Support Engineer Name Alice", "reply to Support Engineer Name: ok");
                Loopback.Until(() => h.Ui(() => h.Field<ToolStripItem>("tslStatus").Text) == "Alice has connected.");
                Assert.Equal("Alice", h.Text("tbSupportEngineerName"));
                Assert.Equal("Alice connected.", h.Ui(() => h.Field<frmNotification>("notification").Message));

                h.Type("Chat Text hello there", "reply to Chat Text: ok");
                Assert.EndsWith("Alice: hello there", h.Text("tbReceiveText"));
                Assert.True(h.Ui(() => h.Form.Visible && h.Field<TabControl>("tcMain").SelectedIndex == 1));

                var input = h.Field<TextBox>("tbNewChatText");
                h.Ui(() => input.Text = "   ");
                h.Ui(() => { h.Field<Button>("btSendChatText").PerformClick(); return 0; });
                h.Ui(() => input.Text = "hi from the field");
                h.Ui(() => { Raise(input, "OnKeyDown", new KeyEventArgs(Keys.Return)); return 0; });
                Assert.Contains("chat: hi from the field", Loopback.Await(h.Received, ": chat: "));
                Assert.EndsWith("Me: hi from the field", h.Text("tbReceiveText"));
                Assert.DoesNotContain("Me:  ", h.Text("tbReceiveText"));
                h.Ui(() => input.Text = "second");
                h.Ui(() => { h.Field<Button>("btSendChatText").PerformClick(); return 0; });
                Loopback.Await(h.Received, ": chat: second");
                var conversations = (System.Collections.IDictionary)typeof(Tools.RequestHandler).GetField("conversations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Field<Tools.RequestHandler>("reqhandler"));
                Loopback.Until(() => conversations.Count == 0);
            }
        }

        [Fact]
        public void InformationRequestsAreAnswered()
        {
            using (var h = Connected())
            {
                string pc = h.Type("Send PCInfo", "reply to Send PCInfo: ");
                Assert.Contains("PCInfo MachineName=" + Environment.MachineName + " wanIpAddress=127.0.0.1 addresses=", pc);
                Assert.Contains("127.0.0.1", pc.Substring(pc.IndexOf("addresses=")));
                Assert.EndsWith("reply to ver:: ver:1.0.0.0", h.Type("ver:", "reply to ver:"));
                string cfg = h.Type("GetConnectorConfig:", "reply to GetConnectorConfig:: ");
                Assert.Contains(" hostName=" + Dns.GetHostName() + " version=1.0.0.0-" + Client.GetVersion() + " sTunnels=", cfg);
                Assert.EndsWith("reply to newlocationid:: ok", h.Type("newlocationid: 42", "reply to newlocationid:"));
                Assert.EndsWith("reply to updateconfig:: ok", h.Type("updateconfig: a;b", "reply to updateconfig:"));
                Assert.EndsWith("\\engineer: <TunnelList></TunnelList>", h.Type("sendtunnellist:", "TunnelList"));
            }
        }

        [Fact]
        public void RemoteControlNoticeAndShutdown()
        {
            using (var h = Connected())
            {
                h.Type("Support Engineer Name Bob", "reply to Support Engineer Name: ok");
                h.Type("beginremotecontrol", "Sent beginremotecontrol");
                Loopback.Until(() => h.Ui(() => h.Field<LoginNotifyer>("loginNotifyer")?.EngineerName) == "Bob");
                h.Type("shutdown", "reply to shutdown: ok");
                Assert.Equal("Bob has logged off, support session shutting down.", h.Ui(() => h.Field<LoginNotifyer>("loginNotifyer").Message));
                Assert.NotNull(UtilityHarness.ScService("quasadex-support"));
                Loopback.Await(h.Received, "Session removed: " + Id, 15);
                Assert.True(h.Exited(10));
                Assert.Null(UtilityHarness.ScService("quasadex-support"));
            }
        }

        [Fact]
        public void TrayMenuAndToolbar()
        {
            using (var h = Connected())
            {
                Func<string, int> click = name => { h.Field<ToolStripItem>(name).PerformClick(); return 0; };
                h.Ui(() => click("tsbCancel"));
                Assert.False(h.Ui(() => h.Form.Visible));
                h.Ui(() => click("connectToolStripMenuItem"));
                Assert.True(h.Ui(() => h.Form.Visible));
                h.Ui(() => click("disconnectToolStripMenuItem"));
                Loopback.Await(h.Received, "Session removed: " + Id, 15);
                Assert.True(h.Ui(() => h.Field<ToolStripItem>("tsbOk").Enabled));
                h.Ui(() => click("tsbOk"));
                Loopback.Await(h.Received, Id + " connected.", 15);
                h.Ui(() => click("exitToolStripMenuItem"));
                Assert.True(h.Exited(10));
                Assert.Null(UtilityHarness.ScService("quasadex-support"));
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
        [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);

        [Fact]
        public void DraggingTheHeaderMovesTheWindow()
        {
            using (var h = Connected())
            {
                IntPtr x = XOpenDisplay(IntPtr.Zero);
                foreach (string header in new[] { "panel1", "label1" })
                {
                    Point from = h.Ui(() => h.Form.Location);
                    Point grab = h.Ui(() => h.Field<Control>(header).PointToScreen(new Point(5, 5)));
                    XTestFakeMotionEvent(x, -1, grab.X, grab.Y, 0);
                    XTestFakeButtonEvent(x, 1, true, 0);
                    XTestFakeMotionEvent(x, -1, grab.X - 100, grab.Y - 50, 50);
                    XFlush(x);
                    Loopback.Until(() => h.Ui(() => h.Form.Location) == new Point(from.X - 100, from.Y - 50));
                    XTestFakeButtonEvent(x, 1, false, 0);
                    XTestFakeMotionEvent(x, -1, grab.X, grab.Y, 50);
                    XFlush(x);
                    System.Threading.Thread.Sleep(300);
                    Assert.Equal(new Point(from.X - 100, from.Y - 50), h.Ui(() => h.Form.Location));
                }
                XCloseDisplay(x);
            }
        }
    }
}
