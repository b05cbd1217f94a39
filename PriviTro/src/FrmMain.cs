using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.IO;
using Tools;
using TcpComm;



namespace PriviTro {
    public partial class FrmMain : Form {

        public bool leftMouseButtonDown = false;
        private Point currentLocation;
        private Point normalPosition;
        private RequestHandler reqhandler = new RequestHandler();
        private ConcurrentDictionary<string, Tunnel> portTunnels = new ConcurrentDictionary<string, Tunnel>();
        private string version = "1.0.0.0";
        private string locationId = "";
        private bool closing = false;
        private TcpComm.Client client;
        private Tools.MouseHandler mouseHandler;
        private frmNotification notification;
        private LoginNotifyer loginNotifyer;
        private string sessionId = "";
        private string partnerId = "";
        private string username = "";
        private string currentFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private string vncPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "quasadex-uvnc.exe");


        private List<Process> startedApplications = new List<Process>();

        /*********************************************************************************************/

        [Serializable]
        public class PCInfo {
            public List<string> addresses;
            public string MachineName; 
            public string wanIpAddress;
        }

        /*********************************************************************************************/

        private PCInfo GetPcInfo() {
            PCInfo pcInfo = new PCInfo();
            pcInfo.addresses = new List<string>();
            Tools.NicConfiguration nicConfig = new NicConfiguration();
            foreach (KeyValuePair<string, string> d in nicConfig.GetNetworkAdapterDescriptors(false)) {
                foreach (KeyValuePair<string, string> i in nicConfig.GetIpAddressesOnAdapterByName(d.Key)) {
                    pcInfo.addresses.Add(i.Key);
                }
            }
            pcInfo.wanIpAddress = GetWanIP();
            pcInfo.MachineName = Environment.MachineName;
            return pcInfo;
        }

        /*********************************************************************************************/

        public static void AddDirectorySecurity(string FileName, string Account, System.Security.AccessControl.FileSystemRights Rights, System.Security.AccessControl.AccessControlType ControlType) {
            var dInfo = new DirectoryInfo(FileName);
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, Rights, ControlType));
            dInfo.SetAccessControl(dSecurity);
        }

        /*********************************************************************************************/

        public static void RemoveDirectorySecurity(string FileName, string Account, System.Security.AccessControl.FileSystemRights Rights, System.Security.AccessControl.AccessControlType ControlType) {
            var dInfo = new DirectoryInfo(FileName);
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.RemoveAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, Rights, ControlType));
            dInfo.SetAccessControl(dSecurity);
        }

        /*********************************************************************************************/

        public void UI(Action action) {
            if (closing) return;
            if (InvokeRequired) {
                try {
                    MethodInvoker ui = delegate { action.Invoke(); };
                    this.Invoke(ui);
                } catch (Exception) {}
            } else {
                action.Invoke();
            }
        }

        /*********************************************************************************************/

        private PortTunnel GetRawTunnel(Tunnel tunnel) {
            PortTunnel pt = null;
            try {
                client.GetPortTunnels().TryGetValue(tunnel.GetRawTunnelId(), out pt);
            } catch (Exception) {}
            return pt;
        }

        /*********************************************************************************************/

        public ConnectorConfigCore GetConnectorConfig() {
            string errMsg = "";
            ConnectorConfigCore cfg = new ConnectorConfigCore();
            List<IPAddress> locIps = new List<IPAddress>();
            bool getAddressesResult;
            string addressesText = "";
            string hostName = Dns.GetHostName();
            string tcpCommVersion = Client.GetVersion();
            PortTunnel ptun = null;
            getAddressesResult = Utilities.GetLocalIpAddress(ref locIps, ref errMsg);
            if (!getAddressesResult) {
                locIps.Clear();
                locIps.Add(IPAddress.Parse("127.0.0.1"));
            }
            foreach (IPAddress locip in locIps) {
                if (addressesText.Equals("")) {
                    addressesText = locip.ToString();
                } else {
                    addressesText = addressesText + "," + locip.ToString();
                }
            }
            cfg.id = locationId;
            cfg.ipAddresses = addressesText;
            cfg.hostName = hostName;
            cfg.version = version+"-"+tcpCommVersion;
            // Load the tunnels
            ICollection<string> ex = new List<string>();
            client.GetPortTunnelNames(ref ex, ref errMsg);
            foreach (Tunnel t in portTunnels.Values) {
                ptun = GetRawTunnel(t);
                if (ptun != null)
                    t.SetState(ptun.IsRunning(), true, ptun.IsListening());
                cfg.sTunnels.Add(t.name, t.GetIniEntry() +
                    "<state>" + (ptun != null && ptun.IsRunning()).ToString() + ";" + true.ToString() + ";" + (ptun != null && ptun.IsListening()).ToString() + "</state>");
            }
            return cfg;
        }

        /*********************************************************************************************/

        private string ReadTextFromURL(string url) {
            string text = "";
            WebRequest req = WebRequest.Create(url);
            try {
                using (WebResponse response = req.GetResponse()) {
                    using (Stream stream = response.GetResponseStream()) {
                        using (StreamReader sr = new StreamReader(stream)) {
                            text = sr.ReadToEnd();
                        }
                    }
                }
            } catch (Exception) {
            }
            return text;
        }

        /*********************************************************************************************/

        
        private string GetWanIP() {
            string _wanip = ReadTextFromURL(System.Configuration.ConfigurationManager.AppSettings["WanIpUrl"]);
            try {
                _wanip = (_wanip != "") ? Regex.Split(_wanip, "<title>")[1] : "";
                _wanip = Regex.Split(_wanip, "</title>")[0]; 
            } catch(Exception ex) {
                _wanip = "";
            }
            return _wanip;
        }


        /*********************************************************************************************/

        private Task tsk(Action code) {
            return Task.Factory.StartNew(code, TaskCreationOptions.PreferFairness);
        }

        /*********************************************************************************************/

        private Task longTsk(Action code) {
            return Task.Factory.StartNew(code, TaskCreationOptions.LongRunning);
        }

        /*********************************************************************************************/

        private void StartApplication(string exeName, string containingfolder, string arguments) {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.Arguments = arguments;
            psi.FileName = exeName;
            psi.WorkingDirectory = containingfolder;
            psi.WindowStyle = ProcessWindowStyle.Normal;
            startedApplications.Add(Process.Start(psi));
        }

        /*********************************************************************************************/

        /*********************************************************************************************/

        private void TcpCommCallback(string tag, byte[] bytes, int numBytesContained, string sessionId) {
            string s = "";
            if (tag == "data") {
                RequestHandler.Request req;
                string streamId = "";
                string errMsg = "";
                if (sessionId.Contains(@"\")) streamId = Regex.Split(sessionId, @"\\")[1];
                if (RequestHandler.IsRequest(bytes, numBytesContained, out req)) {
                    if (req.GetState() == RequestHandler.Request.State.Complete) {
                        // Update a conversation.
                        reqhandler.UpdateConversation(bytes, numBytesContained, out errMsg);
                    } else if (req.tag == "newlocationid:") {
                        tsk(new Action(delegate {
                            try {
                                client.SendArray(reqhandler.CreateReply(req, "ok", true), streamId, ref errMsg);
                            } catch (Exception ex) {
                            }
                        }));
                    } else if (req.tag == "updateconfig:") {
                        string[] data = Regex.Split((string)req.query, ";");
                        try {
                            client.SendArray(reqhandler.CreateReply(req, "ok", true), streamId, ref errMsg);
                        } catch (Exception) {
                        }
                    } else if (req.tag == "ver:") {
                        client.SendArray(reqhandler.CreateReply(req, "ver:" + version, true), streamId, ref errMsg);
                    } else if (req.tag.StartsWith("GetConnectorConfig:")) {
                        try {
                            client.SendArray(reqhandler.CreateReply(req, GetConnectorConfig(), true), streamId, ref errMsg);
                        } catch (Exception ex) {
                            client.SendArray(reqhandler.CreateReply(req, ex.Message, true), streamId, ref errMsg);
                        }
                    } else if (req.tag == "UnlicenseTunnel:") {
                    } else if (req.tag == "LicenseTunnel:") {
                    } else if (req.tag == "EnableTunnel:") {
                    } else if (req.tag == "DisableTunnel:") {
                    } else if (req.tag == "newtunnel:") {
                    } else if (req.tag == "chat:") {
                    }
                    else if (req.tag == "beginremotecontrol") {
                        UI(new Action(delegate {
                            if (loginNotifyer == null) {
                                loginNotifyer = new LoginNotifyer(tbSupportEngineerName.Text);
                                loginNotifyer.Show();
                            } else {
                                loginNotifyer.EngineerName = tbSupportEngineerName.Text;
                                loginNotifyer.Visible = true;
                            }
                        }));
                    } else if (req.tag == "endremotecontrol") {
                    } else if (req.tag == "shutdown") {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                            UI(new Action(delegate {
                                if (loginNotifyer == null) {
                                    loginNotifyer = new LoginNotifyer(tbSupportEngineerName.Text);
                                    loginNotifyer.Show();
                                } else {
                                    loginNotifyer.EngineerName = tbSupportEngineerName.Text;
                                    loginNotifyer.Visible = true;
                                }
                                loginNotifyer.Opacity = 1;
                                loginNotifyer.SetToCenterScreen();
                                loginNotifyer.Message = tbSupportEngineerName.Text + " has logged off, support session shutting down.";
                            }));
                            RequestHandler.Request r = (RequestHandler.Request)o;
                            client.SendArray(reqhandler.CreateReply(r, "ok", true), streamId, ref errMsg);
                            Thread.Sleep(3000);
                            ShutDown();
                        }), req);
                    } else if (req.tag == "Send PCInfo") {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                            RequestHandler.Request r = (RequestHandler.Request)o;
                            client.SendArray(reqhandler.CreateReply(r, GetPcInfo(), true), streamId, ref errMsg);
                        }), req);
                    } else if (req.tag == "Chat Text") {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                            RequestHandler.Request tReq = (RequestHandler.Request)o;
                            UI(new Action(delegate {
                                tbReceiveText.Text = tbReceiveText.Text + Environment.NewLine + Environment.NewLine + tbSupportEngineerName.Text + ": " + (string)tReq.query;
                                Unhide();
                                tcMain.SelectedIndex = 1;
                                WindowState = FormWindowState.Minimized;
                                Show();
                                WindowState = FormWindowState.Normal;
                                client.SendArray(reqhandler.CreateReply(tReq, "ok", true), streamId, ref errMsg);
                                tbNewChatText.Focus();
                            }));
                        }), req);
                    } else if (req.tag == "Support Engineer Name") {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                            RequestHandler.Request tReq = (RequestHandler.Request)o;
                            UI(new Action(delegate {
                                string name = (string)tReq.query;
                                tbSupportEngineerName.Text = name;
                                tslStatus.Text = name + " has connected.";
                                partnerId = streamId;
                                if (notification != null)
                                    notification.Opacity = 0.8;
                                ShowNotification(name + " connected.", 4);
                            }));
                        }), req);
                        client.SendArray(reqhandler.CreateReply(req, "ok", true), streamId, ref errMsg);
                    }
                } else {
                    if (numBytesContained > 0 & bytes != null) {
                        s = Utilities.BytesToString(bytes, numBytesContained, true);
                    }
                    if (s.Contains("sendtunnellist:")) {
                        s = "";
                        XmlObject tunList = new XmlObject("TunnelList");
                        int n = 0;
                        foreach (KeyValuePair<string, Tunnel> p in portTunnels) {
                            tunList = tunList.CreateChildElement("T" + n.ToString());
                            tunList.AddTextContent(p.Value.GetIniEntry());
                            tunList = tunList.parent;
                            n++;
                        }
                        try {
                            client.SendText(tunList.ToString(false, false), streamId, ref errMsg);
                        } catch (Exception) {
                        }
                        s = "";
                    }
                }
            }
        }


        /*********************************************************************************************/

        
        public FrmMain() {
            InitializeComponent();
            this.Visible = false;
            this.Opacity = 0;
        }



        /*********************************************************************************************/

        private string wanip = "";

        /*********************************************************************************************/


        bool DoesServiceExist(string serviceName = "uvnc_service", string machineName = ".") {
            System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices(machineName);
            var service = services.FirstOrDefault(s => s.ServiceName == serviceName);
            return service != null;
        }

        /*********************************************************************************************/


        private async void Form1_Load(object sender, EventArgs e) {
            ShowNotification("Harbor Alarm & Safety Support: Started", 4);
            await Task.Delay(300);
            mouseHandler = new MouseHandler(this);
            wanip = GetWanIP();
            if (wanip.Trim().Equals("")) {
                MessageBox.Show("This PC is not connected to the internet. Please connect to the internet and start the support utility again.", "Harbor Alarm and Safety Support Utility", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Task.Run(new Action(() => {
                    Thread.Sleep(1000);
                    this.Invoke(new MethodInvoker(delegate { try { this.Close(); } catch (Exception ex) { } }));
                }));                
                return;
            }
            var screen = Screen.GetWorkingArea(this);
            Location = new Point(screen.Right - Size.Width, screen.Bottom - Size.Height);
            nIcon.Text = "Harbor Alarm & Safety Support Utility";
            nIcon.Visible = true;
            ShowNotification("Installing Service...", 4);
            await Task.Delay(300);
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                WinService.KillProcess("winvnc", true);
                WinService.InstallService("quasadex-support", vncPath);
                WinService.StartService("quasadex-support");
                UI(new Action(() => Connect()));
            }));
            ShowNotification("Running", 4);
        }


        /*********************************************************************************************/

        private void ShowNotification(string message, int seconds = 4) {
            UI(() => {
                if (notification == null) {
                    notification = new frmNotification(message); notification.Show(); notification.seconds = seconds; notification.BringToFront(); 
                } else {
                    notification.seconds = seconds; notification.Message = message; notification.BringToFront();
                }
            });
        }

        /*********************************************************************************************/

        private void panel1_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                mouseHandler.StartDragging();
            }
        }

        /*********************************************************************************************/

        private void panel1_MouseUp(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                mouseHandler.StopDragging();
            }
        }

        /*********************************************************************************************/

        private void tsbCancel_Click(object sender, EventArgs e) {
            Visible = false;
        }

        /*********************************************************************************************/

        private void tsbOk_Click(object sender, EventArgs e) {
            Connect();    
        }

        /*********************************************************************************************/

        private void Connect() {

            string errMsg = "";
            Random rand = new Random();
            int usernumber = 100;
            tsbOk.Enabled = false;
            username = usernumber.ToString();
            sessionId = "DALTEREL Support.Onsite Tech: " + username + " at " + wanip;
            client = new Client(TcpCommCallback, sessionId, "<tcpcomm-password>", false, 30);
            while (!client.Connect(12113, IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["SupportServerAddress"]), ref errMsg, 0)) {
                if (errMsg.Equals("Duplicate session.")) {
                    usernumber = rand.Next(1000000);
                    username = usernumber.ToString();
                    sessionId = "DALTEREL Support.Onsite Tech: " + username + " at " + wanip;
                    client.Close(false, true);
                    client = new Client(TcpCommCallback, sessionId, "<tcpcomm-password>", false, 30);
                }
                else {
                    MessageBox.Show("Couldn't connect to the support server: " + errMsg, "Connection Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    tsbOk.Enabled = true;
                    return;
                }
            }
            tbFieldTech.Text = username;
        }

        /*********************************************************************************************/

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e) {
            closing = true;
            ShutDown();
        }

        /*********************************************************************************************/

        private void connectToolStripMenuItem_Click(object sender, EventArgs e) {
            Unhide();
        }

        /*********************************************************************************************/

        private void Unhide() {
            var screen = Screen.GetWorkingArea(this);
            Location = new Point(screen.Right - Size.Width, screen.Bottom - Size.Height);
            this.Visible = true; Opacity = 100d; 
        }

        /*********************************************************************************************/

        private void disconnectToolStripMenuItem_Click(object sender, EventArgs e) {
            client?.Close(false, true);
            tsbOk.Enabled = true;
        }

        /*********************************************************************************************/

        private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            Close();
        }

        /*********************************************************************************************/

        private void ShutDown() {
            Action code = new Action(delegate {
                client?.Close(false, true);
                Visible = false;
                nIcon.Visible = false;
                notification?.ShutDown();

                WinService.KillProcess("quasadex-uvnc", true);
                WinService.RemoveService("quasadex-support");
            });
            if (this.InvokeRequired) {
                UI(new Action(delegate {
                    code.Invoke();
                    Application.Exit();
                }));
            } else {
                code.Invoke();
            }
        }

        /*********************************************************************************************/

        private void label1_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                mouseHandler.StartDragging();
            }
        }

        /*********************************************************************************************/

        private void label1_MouseUp(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                mouseHandler.StopDragging();
            }
        }

        /*********************************************************************************************/

        private void panel1_Paint(object sender, PaintEventArgs e) {

        }

        /*********************************************************************************************/

        private void tbSendText_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                if (tbNewChatText.Text.Trim().Length>0) {
                    SendChatText();
                }
            }
        }

        /*********************************************************************************************/

        private void SendChatText() {
            string errMsg = "";
            string text = tbNewChatText.Text.Trim();
            client?.SendArray(reqhandler.CreateConversation(text, "Chat Text", (o, b) => { }), partnerId, ref errMsg);
            tbNewChatText.Text = "";
            tbReceiveText.Text = tbReceiveText.Text + Environment.NewLine + Environment.NewLine + "Me: " + text;
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object o) {
                Thread.Sleep(250);
                UI(new Action(() => tbNewChatText.Focus()));
            }));
        }

        /*********************************************************************************************/

        private void btSendChatText_Click(object sender, EventArgs e) {
            if (tbNewChatText.Text.Trim().Length > 0) {
                SendChatText();
            }
        }

        /*********************************************************************************************/

        private void tsMain_ItemClicked(object sender, ToolStripItemClickedEventArgs e) {

        }

    }
}
