using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TcpComm;
using Xunit;

namespace Tests
{
    public class ClientServerTests
    {
        // Records the licences that the server gives back.
        static ConcurrentQueue<string> Releases(Server server)
        {
            var released = new ConcurrentQueue<string>();
            Server.ConnectorConnectionRelease connRel = n => released.Enqueue("connectors:" + n);
            Server.TunnelCreationRelease tunRel = n => released.Enqueue("tunnels:" + n);
            Server.ConsoleConnectionRelease consRel = n => { };
            server.LicensingReleases(ref connRel, ref tunRel, ref consRel);
            return released;
        }

        [Fact]
        public void LoginIsAnnouncedAndADuplicateIdIsRefused()
        {
            using (var lb = new Loopback().Started())
            {
                var added = new BlockingCollection<string>();
                Server.SessionAdded sa = s => added.Add(s.SessionId);
                Server.SessionRemoved sr = s => { };
                lb.Server.ReceiveConnectionNotifications(ref sa, ref sr);
                var released = Releases(lb.Server);
                var c = lb.Connect("one", new BlockingCollection<string>());
                Loopback.Await(lb.Received, "one connected.");
                Loopback.Await(added, "one");
                Assert.Contains("one", lb.Server.GetConnectedSessionIDs());
                string err = "";
                Assert.False(new Client((t, b, n, s) => { }, "one", "", false, 5).Connect(lb.Port, IPAddress.Loopback, ref err, 2));
                Assert.Equal("Duplicate session.", err);
                // The refused login gives back the connector and tunnel licences that it was granted.
                Loopback.Until(() => released.Count == 3);
                Assert.Equal(new[] { "connectors:1", "tunnels:1", "tunnels:0" }, released);
                c.Close(true, true);
            }
        }

        [Fact]
        public void TextAndArraysCrossTheStreamBothWays()
        {
            using (var lb = new Loopback().Started())
            {
                var got = new BlockingCollection<string>();
                var c = lb.Connect("two", got);
                string err = "";
                Assert.True(lb.Server.SendText("hello", "two", ref err), err);
                string line = Loopback.Await(got, "hello");
                Assert.StartsWith("data|two\\SYSTEM_AUTO_UTILITY_STREAM|", line);
                Assert.True(c.SendText("answer", "SYSTEM_AUTO_UTILITY_STREAM", ref err), err);
                Assert.StartsWith("data|two\\SYSTEM_AUTO_UTILITY_STREAM|answer", Loopback.Await(lb.Received, "answer"));
                Assert.True(lb.Server.SendArray(new byte[] { 65, 66 }, "two", "SYSTEM_AUTO_UTILITY_STREAM", ref err), err);
                Loopback.Await(got, "|AB");
                Assert.True(c.SendArray(new byte[] { 67, 68 }, "SYSTEM_AUTO_UTILITY_STREAM", ref err), err);
                Loopback.Await(lb.Received, "|CD");
                c.Close(true, true);
            }
        }
            [Fact]
        public void EncryptedSessionsWorkWithTheSameKeyAndRefuseAnother()
        {
            using (var lb = new Loopback(true, "secret").Started())
            {
                var got = new BlockingCollection<string>();
                var c = lb.Connect("enc", got, "secret");
                string err = "";
                Assert.True(lb.Server.SendText("ciphered", "enc", ref err), err);
                Loopback.Await(got, "ciphered");
                Assert.True(c.SendText("back", "SYSTEM_AUTO_UTILITY_STREAM", ref err), err);
                Loopback.Await(lb.Received, "|back");
                var released = Releases(lb.Server);
                lb.Connect("intruder", new BlockingCollection<string>(), "wrong", false);
                Assert.DoesNotContain("intruder", lb.Server.GetConnectedSessionIDs());
                Loopback.Until(() => released.Contains("connectors:1"));
                c.Close(true, true);
            }
            // Without a key there is no key that a client could know.
            using (var lb = new Loopback(true).Started())
                lb.Connect("nokey", new BlockingCollection<string>(), "", false);
        }

        [Fact]
        public void KeepaliveHoldsAnIdleClientWhileSilentAndClosedOnesAreRemoved()
        {
            using (var lb = new Loopback().Started())
            {
                var removed = new BlockingCollection<string>();
                Server.SessionAdded sa = s => { };
                Server.SessionRemoved sr = s => removed.Add(s.SessionId);
                lb.Server.ReceiveConnectionNotifications(ref sa, ref sr);
                var idle = lb.Connect("idle", new BlockingCollection<string>());
                var leaving = lb.Connect("leaving", new BlockingCollection<string>());

                // A connection that logs in by hand and then never sends a keepalive.
                var raw = new TcpClient();
                raw.Connect(IPAddress.Loopback, lb.Port);
                byte[] login = Tools.Utilities.CreateCmdPacket("<cmd>roll=cmd;Sesid=silent;Strid=S;tunnels=0</cmd>", false, null, "");
                raw.GetStream().Write(login, 0, login.Length);
                Loopback.Await(lb.Received, "silent connected.");

                leaving.Close(true, false);
                Loopback.Await(removed, "leaving");
                Assert.Contains("leaving", lb.Server.GetDisConnectedSessionIDs());
                Loopback.Await(removed, "silent", 20);
                Thread.Sleep(10000);
                Assert.Contains("idle", lb.Server.GetConnectedSessionIDs());
                Assert.Equal(Server.Session.SessionState.Running, idle.State);
                idle.Close(true, true);
                raw.Close();
            }
        }
    }
}
