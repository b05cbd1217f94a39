using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using TcpComm;
using Tools;
using Xunit;

namespace Tests
{
    // The server's jobs, each seen from a real Client over 127.0.0.1.
    public class ServerJobsTests
    {
        static Server.Session Session(Loopback lb, string id)
        {
            Server.Session s = null;
            Assert.True(lb.Server.GetSession(ref s, id), id + " is not connected.");
            return s;
        }

        [Fact]
        public void StartOverloadsStateVersionAndClose()
        {
            using (var lb = new Loopback())
            using (var own = new Loopback())
            using (var own2 = new Loopback())
            {
                string err = "";
                Assert.Equal(Server.ServerState.Idle, lb.Server.GetServerState());
                Assert.True(lb.Server.Start(lb.Port, IPAddress.Loopback));
                Loopback.Await(lb.Received, "Server Started.|SystemNotification");
                Assert.Equal(Server.ServerState.Running, lb.Server.GetServerState());
                Assert.False(lb.Server.Start(lb.Port, IPAddress.Loopback, ref err));
                Assert.Equal("The server is already running.", err);
                lb.Connect("st", new BlockingCollection<string>());
                lb.Server.Close();
                Loopback.Await(lb.Received, "Server Stopped.|SystemNotification");
                Assert.Equal(Server.ServerState.Stopped, lb.Server.GetServerState());
                lb.Connect("st2", new BlockingCollection<string>(), "", false);

                // Without an address the server listens on the machine's own address, if it has one.
                List<IPAddress> addresses = null;
                bool hasOwn = Utilities.GetLocalIpAddress(ref addresses);
                Assert.Equal(hasOwn, own.Server.Start(own.Port));
                Assert.Equal(hasOwn, own2.Server.Start(own2.Port, ref err));
                Assert.Equal(typeof(Server).Assembly.GetName().Version.ToString(), Server.GetVersion());
                Assert.Equal(Server.GetVersion(), Client.GetVersion());
            }
        }

        [Fact]
        public void WhitelistRefusesUnlistedAddresses()
        {
            using (var lb = new Loopback().Started())
            {
                var got = new BlockingCollection<string>();
                var s = lb.Server;
                string err = "";
                s.AddWhitelistIpAddress(IPAddress.Parse("192.0.2.1"));
                lb.Connect("w1", got, "", false);
                Assert.False(s.AddWhitelistIpAddress("not an address", ref err));
                Assert.NotEqual("", err);
                Assert.True(s.AddWhitelistIpAddress("127.0.0.1", ref err), err);
                lb.Connect("w2", got).Close(true, true);
                Assert.True(s.RemoveWhitelistAddress("127.0.0.1", ref err), err);
                Assert.False(s.RemoveWhitelistAddress("127.0.0.1", ref err));
                Assert.Equal("Address not found in whitelist", err);
                Assert.False(s.RemoveWhitelistAddress("nonsense", ref err));
                Assert.False(s.RemoveWhitelistAddress(IPAddress.Loopback));
                lb.Connect("w3", got, "", false);
                var listed = new List<IPAddress> { IPAddress.Loopback, IPAddress.Parse("192.0.2.2") };
                s.AddWhitelistedAddresses(listed);
                lb.Connect("w4", got).Close(true, true);
                s.RemoveWhitelistedAddresses(listed);
                lb.Connect("w5", got, "", false);
                Assert.True(s.RemoveWhitelistAddress(IPAddress.Parse("192.0.2.1")));
                lb.Connect("w6", got).Close(true, true);
                s.AddWhitelistIpAddress(IPAddress.Parse("192.0.2.1"));
                s.ClearWhitelist();
                lb.Connect("w7", got).Close(true, true);
            }
        }

        [Fact]
        public void SessionQueries()
        {
            using (var lb = new Loopback().Started())
            {
                var c = lb.Connect("q1", new BlockingCollection<string>());
                ICollection<Server.Session> sessions = null;
                lb.Server.GetConnectedSessions(ref sessions);
                Server.Session ses = Session(lb, "q1");
                Assert.Same(ses, sessions.Single());
                Assert.False(lb.Server.GetSession(ref ses, "nobody"));
                DateTime when;
                Assert.True(lb.Server.GetConnectionEventTime("q1", out when));
                Assert.Equal(sessions.Single().GetConnectionTime(), when);
                Assert.Equal(IPAddress.Loopback, lb.Server.GetCurrentSessionIPAddresses()["q1"]);
                c.Close(true, true);
                Loopback.Until(() => lb.Server.GetDisConnectedSessionIDs().Contains("q1"));
                Assert.True(lb.Server.GetConnectionEventTime("q1", out when));
                Assert.Equal(sessions.Single().GetDisconnectionTime(), when);
                Assert.False(lb.Server.GetConnectionEventTime("nobody", out when));
                Assert.Empty(lb.Server.GetCurrentSessionIPAddresses());
            }
        }

        [Fact]
        public void LicensingRequestsAndReleases()
        {
            using (var lb = new Loopback().Started())
            {
                int tunnelLicences = 2;
                var released = new ConcurrentQueue<string>();
                Server.ConnectorConnectionRequest connReq = id => !id.StartsWith("nolic");
                Server.TunnelCreationRequest tunReq = id => --tunnelLicences >= 0;
                Server.ConsoleConnectionRequest consReq = id => true;
                lb.Server.LicensingRequests(ref connReq, ref tunReq, ref consReq);
                Server.ConnectorConnectionRelease connRel = n => released.Enqueue("connectors:" + n);
                Server.TunnelCreationRelease tunRel = n => released.Enqueue("tunnels:" + n);
                Server.ConsoleConnectionRelease consRel = n => released.Enqueue("consoles:" + n);
                lb.Server.LicensingReleases(ref connRel, ref tunRel, ref consRel);
                lb.Server.AlwaysAllowSessionsToConnect(new[] { "VIP" });

                string err = "";
                foreach (string id in new[] { "nolic-1", "nolic-VIP", "lic-1" })
                    Assert.True(new Client((t, b, n, s) => { }, id, "", false, 5).Connect(lb.Port, IPAddress.Loopback, ref err, 3), err);
                Assert.Equal(0, Session(lb, "(Unlicensed).nolic-1").GetUsedTunnelLicenseCount());
                Assert.Equal(2, Session(lb, "nolic-VIP").GetUsedTunnelLicenseCount());
                Assert.Equal(0, Session(lb, "lic-1").GetUsedTunnelLicenseCount());
                Assert.Empty(released);

                // Leaving, the connector tells how many licensed connectors remain and gives back its tunnel licences one by one.
                foreach (string id in new[] { "nolic-VIP", "(Unlicensed).nolic-1", "lic-1" })
                    Assert.True(lb.Server.CloseSession(id, ref err), err);
                Assert.Equal(new[] { "connectors:1", "tunnels:1", "tunnels:0", "connectors:0" }, released);
            }
        }

        [Fact]
        public void MaximumConnectedClientsAndAlwaysAllow()
        {
            using (var lb = new Loopback().Started())
            {
                var got = new BlockingCollection<string>();
                string err = "";
                Assert.False(lb.Server.SetMaximumConnectedClients(-1));
                Assert.True(lb.Server.SetMaximumConnectedClients(1));
                lb.Server.AlwaysAllowSessionsToConnect(new[] { "VIP" });
                lb.Connect("m1", got);
                lb.Connect("m2", got, "", false);
                Assert.Equal("The maximum number of connected sessions has been reached.", lb.LastError);
                lb.Connect("VIP-m3", got);
                lb.Connect("m4", got, "", false);
                Assert.True(lb.Server.CloseSession("m1", ref err), err);
                lb.Connect("m4", got);
                Assert.True(lb.Server.SetMaximumConnectedClients(0));
                lb.Connect("m5", got);
                Assert.Equal(3, lb.Server.GetConnectedSessionIDs().Count);
            }
        }

        [Fact]
        public void SessionListCommands()
        {
            using (var lb = new Loopback().Started())
            {
                var a = new BlockingCollection<string>();
                var ca = lb.Connect("la", a);
                var cc = lb.Connect("lc", new BlockingCollection<string>());
                lb.Connect("lb", new BlockingCollection<string>()).Close(true, true);
                Loopback.Until(() => lb.Server.GetDisConnectedSessionIDs().Contains("lb"));
                string err = "";

                Assert.True(ca.SendCmd("cmd=getsessionlist;sessionname=la;taskid=1", ref err), err);
                string list = Loopback.Await(a, "taskid=1");
                Assert.StartsWith("cmd|la|cmd=taskresponse;taskid=1;response=SessionList:", list);
                Assert.Equal(new[] { "la", "lc" }, list.Split(':')[1].Split('\\').OrderBy(x => x));

                ca.SendCmd("cmd=removedisconnectedclient;sessionname=la:::lb;taskid=2", ref err);
                Assert.EndsWith("taskid=2;response=ok", Loopback.Await(a, "taskid=2"));
                Assert.Empty(lb.Server.GetDisConnectedSessionIDs());
                ca.SendCmd("cmd=removedisconnectedclient;sessionname=la:::lb;taskid=3", ref err);
                Assert.EndsWith("taskid=3;response=fail", Loopback.Await(a, "taskid=3"));
                ca.SendCmd("cmd=removedisconnectedclient;sessionname=la;taskid=4", ref err);
                Assert.EndsWith("taskid=4;response=fail", Loopback.Await(a, "taskid=4"));

                Assert.True(Session(lb, "la").CreateDataStream("updates", ref err), err);
                ca.SendCmd("cmd=startsessionlistupdates;streamname=updates", ref err);
                string update = Loopback.Await(a, "sessionlistupdate;");
                Assert.StartsWith("data|la\\updates|cmd=sessionlistupdate;", update);
                Assert.Contains("lc", update);
                cc.Close(true, true);
                Assert.Equal("data|la\\updates|cmd=sessionlistupdate;la;cmd=disconnectedsessionlistupdate;lc", Loopback.Await(a, "sessionlistupdate;"));
            }
        }

        [Fact]
        public void ForwardingMsgAndShutdown()
        {
            using (var lb = new Loopback().Started())
            {
                var a = new BlockingCollection<string>();
                var b = new BlockingCollection<string>();
                var ca = lb.Connect("fa", a);
                var cb = lb.Connect("fb", b);
                string err = "";
                Assert.True(ca.SendCmd("cmd=ping;targetclient=fb;sessionname=fa;taskid=9", ref err), err);
                Assert.Equal("cmd|fb|cmd=ping;targetclient=fb;sessionname=fa;taskid=9", Loopback.Await(b, "ping"));
                ca.SendCmd("cmd=ping;targetclient=nobody;sessionname=fa;taskid=10", ref err);
                Assert.Equal("cmd|fa|cmd=taskresponse;taskid=10;response=Session not found", Loopback.Await(a, "taskid=10"));
                ca.SendCmd("msg=hello server", ref err);
                Assert.Equal("cmdMsg:hello server|fa|", Loopback.Await(lb.Received, "cmdMsg:"));

                cb.SendCmd("cmd=shutdown", ref err);
                Loopback.Await(b, "Disconnected.|fb");
                Assert.Equal(Server.Session.SessionState.Closed, cb.State);
                Assert.Equal(new[] { "fa" }, lb.Server.GetConnectedSessionIDs());
            }
        }

        [Fact]
        public void RelayPairAndCloseDataStream()
        {
            using (var lb = new Loopback().Started())
            {
                var a = new BlockingCollection<string>();
                var b = new BlockingCollection<string>();
                var ca = lb.Connect("ra", a);
                var cb = lb.Connect("rb", b);
                string err = "";
                Loopback.Relay(ca, "ra", cb, "rb", "pipe", a);
                Assert.True(ca.SendText("ping", "pipe", ref err), err);
                Assert.Equal("data|rb\\pipe|ping", Loopback.Await(b, "ping"));
                Assert.True(cb.SendText("pong", "pipe", ref err), err);
                Assert.Equal("data|ra\\pipe|pong", Loopback.Await(a, "pong"));
                ca.SendCmd("cmd=createrelaypair;sessionname=ra;remotesessionname=nobody;taskid=5;streamname=x", ref err);
                Assert.EndsWith("taskid=5;response=Session nobody was not found in the collection.", Loopback.Await(a, "taskid=5"));

                // Closing a paired stream, naming the remote session, closes the far end as well.
                Assert.True(ca.CloseDataStream("pipe", ref err, "rb"), err);
                Loopback.Until(() => !cb.dataStreamCollection.ContainsKey("pipe") && Session(lb, "rb").dataStreamCollection.IsEmpty);
                Assert.Empty(Session(lb, "ra").dataStreamCollection);

                Assert.True(Session(lb, "ra").CreateDataStream("solo", ref err), err);
                Loopback.Until(() => ca.dataStreamCollection.ContainsKey("solo"));
                Assert.True(ca.CloseDataStream("solo", ref err), err);
                Loopback.Until(() => Session(lb, "ra").dataStreamCollection.IsEmpty);
            }
        }

        [Fact]
        public void SendDirectoryContents()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tcpcomm-dir-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "f.txt"), "12345");
            using (var lb = new Loopback().Started())
            {
                var got = new BlockingCollection<string>();
                var c = lb.Connect("d1", got);
                string err = "";
                // The answer comes to the session named by sessionname, on its automatic stream.
                c.SendCmd("cmd=senddirectorycontents;sessionname=d1;taskid=1;directory=" + dir, ref err);
                Assert.Equal("data|d1\\SYSTEM_AUTO_UTILITY_STREAM|DIRECTORY_CONTENTS:://sub::FILES:://f.txt:5", Loopback.Await(got, "DIRECTORY_CONTENTS"));
                c.SendCmd("cmd=senddirectorycontents;sessionname=d1;taskid=2;directory=" + Path.Combine(dir, "none"), ref err);
                Assert.Equal("data|d1\\SYSTEM_AUTO_UTILITY_STREAM|DIRECTORY_CONTENTS::::FILES::", Loopback.Await(got, "DIRECTORY_CONTENTS"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SessionSendsStreamsAndCloseSession()
        {
            using (var lb = new Loopback().Started())
            {
                var got = new BlockingCollection<string>();
                var c = lb.Connect("s1", got);
                var ses = Session(lb, "s1");
                string err = "";
                Assert.True(ses.SendCmd("cmd=hello", ref err), err);
                Assert.Equal("cmd|s1|cmd=hello", Loopback.Await(got, "hello"));
                Assert.True(ses.MsgThroughCmdStream("note", ref err), err);
                Assert.Equal("cmd|s1|msg=note", Loopback.Await(got, "note"));

                Assert.True(ses.CreateDataStream("named", ref err), err);
                Assert.False(ses.CreateDataStream("named", ref err));
                Assert.Equal("Stream already exists:named", err);
                Assert.True(lb.Server.SendText("text", "s1", "named", ref err), err);
                Assert.Equal("data|s1\\named|text", Loopback.Await(got, "text"));
                Assert.True(lb.Server.SendArray(new byte[] { 65, 66, 67 }, 2, "s1", "named", ref err), err);
                Assert.Equal("data|s1\\named|AB", Loopback.Await(got, "AB"));
                Assert.False(lb.Server.SendArray(new byte[] { 65 }, 2, "s1", "named", ref err));
                Assert.Equal("You can not send 2 when the array only contains 1 bytes.", err);
                Assert.False(lb.Server.SendText("", "s1", "named", ref err));
                Assert.False(lb.Server.SendText("x", "nobody", "named", ref err));
                Assert.Equal("No session with that Id found in the session collection.", err);

                Assert.True(ses.CloseDataStream("named", ref err), err);
                Assert.Equal("Stream Closed.|s1\\named|", Loopback.Await(got, "Stream Closed."));
                Loopback.Until(() => !c.dataStreamCollection.ContainsKey("named"));
                Assert.False(ses.CloseDataStream("named", ref err));
                Assert.Equal("Datastream not found in the collection.", err);

                Assert.True(lb.Server.CloseSession("s1", ref err), err);
                Loopback.Await(got, "Disconnected.|s1");
                Assert.False(lb.Server.CloseSession("s1", ref err));
                Assert.Empty(lb.Server.GetConnectedSessionIDs());
            }
        }

        [Fact]
        public void EnableLoggingWritesToTheEventLog()
        {
            using (var lb = new Loopback())
            {
                lb.Server.EnableLogging("TcpComm Tests");
                lb.Started();
                string id = "log-" + Guid.NewGuid().ToString("N");
                lb.Connect(id, new BlockingCollection<string>()).Close(true, true);
                Loopback.Until(() =>
                {
                    try
                    {
                        return new EventLog("Application").Entries.Cast<EventLogEntry>()
                            .Any(e => e.Source == "TcpComm Tests" && e.Message == "Connection accepted from " + id + " (127.0.0.1).");
                    }
                    catch (Exception)
                    {
                        return false; // the log does not exist yet, or (under Mono) an entry is still being written
                    }
                });
            }
        }
    }
}
