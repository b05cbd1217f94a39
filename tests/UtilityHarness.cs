using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PriviTro;
using TcpComm;
using Xunit;

namespace Tests
{
    // The FrmMain tests share port 12113 (fixed in FrmMain) and the WAN-IP page's port: they never run in parallel.
    [CollectionDefinition("Utility", DisableParallelization = true)]
    public class UtilityCollection { }

    // Runs the support utility (FrmMain, through Application.Run on its own STA thread, so Load runs) with a TcpComm
    // server on 127.0.0.1:12113 in place of the support server and the WAN-IP page stand-in (stubs/wanip) on the
    // port of the test settings (tests/App.config); Dispose closes the utilities, the server and the page.
    public class UtilityHarness : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public Server Server;
        public FrmMain Form;
        readonly List<KeyValuePair<FrmMain, Thread>> utilities = new List<KeyValuePair<FrmMain, Thread>>();
        Process wanPage, engineer;

        // With engineerConsole, the support-server stand-in (stubs/SupportServer) runs in place of Server: Type sends it a line.
        public UtilityHarness(bool supportServer = true, bool wanPage = true, bool engineerConsole = false)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            string err = "";
            Server = new Server((t, b, n, id) => Loopback.Record(Received, t, b, n, id));
            while (supportServer && !engineerConsole ? !Server.Start(12113, IPAddress.Loopback, ref err) : !PortFree(12113))
            {
                if (DateTime.Now > end) throw new Exception("Port 12113 stays busy: " + err);
                Thread.Sleep(500);
            }
            if (engineerConsole)
            {
                engineer = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs/SupportServer/bin/Debug/net48/SupportServer.exe") + "\"")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                engineer.OutputDataReceived += (o, e) => { if (e.Data != null) Received.Add(e.Data); };
                engineer.BeginOutputReadLine();
                Loopback.Await(Received, "Support server on 127.0.0.1:12113.", 30);
            }
            try
            {
                if (wanPage) StartWanPage();
                Form = Start();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        // Starts a support utility; Dispose closes it.
        public FrmMain Start()
        {
            FrmMain form = null;
            var created = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the process: each
                // utility's thread gets a context of its own, so that Form1_Load's awaits go on there.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                form = new FrmMain();
                SynchronizationContext.SetSynchronizationContext(new UiContext(form));
                form.HandleCreated += (s, e) => created.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            created.WaitOne();
            utilities.Add(new KeyValuePair<FrmMain, Thread>(form, thread));
            return form;
        }

        void StartWanPage()
        {
            int port = new Uri(ConfigurationManager.AppSettings["WanIpUrl"]).Port;
            Loopback.Until(() => PortFree(port), 30);
            wanPage = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs/wanip/wanip.py") + "\" " + port) { UseShellExecute = false });
            // Probed by connecting: a probe that binds the port could take it from the page as it starts.
            Loopback.Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return wanPage.HasExited; } }, 30);
            Assert.False(wanPage.HasExited, "The WAN-IP page did not start.");
        }

        static bool PortFree(int port)
        {
            try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
            catch (SocketException) { return false; }
        }

        // Types a command into the support-server stand-in and returns the first line after it that contains expect.
        public string Type(string command, string expect)
        {
            engineer.StandardInput.WriteLine(command);
            return Loopback.Await(Received, expect, 30);
        }

        // A private member of a utility (the first one by default).
        public T Field<T>(string name, FrmMain form = null)
        {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form ?? Form);
        }

        // Runs code on a utility's UI thread.
        public T Ui<T>(Func<T> code, FrmMain form = null)
        {
            return (T)(form ?? Form).Invoke(code);
        }

        public string Text(string control, FrmMain form = null)
        {
            return Ui(() => Field<Control>(control, form).Text, form);
        }

        // Waits for the message box with this caption, closes it and returns its text.
        public string CloseMessageBox(string caption, int seconds = 30)
        {
            Form box = null;
            Loopback.Until(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption))) != null, seconds);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
            box.Invoke(new Action(box.Close));
            // ShowDialog destroys the box's handle once its modal loop is over: a form closed inside that loop
            // would leave Mono's Application.Run waiting.
            Loopback.Until(() => !box.IsHandleCreated);
            return text;
        }

        // True once the utility's Application.Run has returned.
        public bool Exited(int seconds, FrmMain form = null)
        {
            return utilities.First(u => u.Key == (form ?? Form)).Value.Join(seconds * 1000);
        }

        // What the sc stand-in keeps of a service (binpath and state), or null when it has no such service.
        public static string ScService(string name)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("SC_STUB_DIR") ?? "/tmp/sc-stub", name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        class UiContext : SynchronizationContext
        {
            readonly Control control;
            public UiContext(Control control) { this.control = control; }
            public override void Post(SendOrPostCallback d, object state) { control.BeginInvoke(d, state); }
            public override void Send(SendOrPostCallback d, object state) { control.Invoke(d, state); }
        }

        public void Dispose()
        {
            foreach (var u in utilities)
            {
                if (!u.Value.IsAlive) continue;
                try { u.Key.BeginInvoke(new Action(u.Key.Close)); } catch (Exception) { }
                u.Value.Join(15000);
            }
            try { Server.Close(true); } catch (Exception) { }
            if (engineer != null) { engineer.StandardInput.Close(); engineer.WaitForExit(5000); }
            if (wanPage != null) { try { wanPage.Kill(); } catch (Exception) { } wanPage.WaitForExit(5000); }
        }
    }
}
