using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using TcpComm;
using Xunit;

namespace Tests
{
    public class ClientServerTests
    {
        [Fact]
        public void LoginIsAnnouncedAndADuplicateIdIsRefused()
        {
            using (var lb = new Loopback().Started())
            {
                var added = new BlockingCollection<string>();
                Server.SessionAdded sa = s => added.Add(s.SessionId);
                Server.SessionRemoved sr = s => { };
                lb.Server.ReceiveConnectionNotifications(ref sa, ref sr);
                var c = lb.Connect("one", new BlockingCollection<string>());
                Loopback.Await(lb.Received, "one connected.");
                Loopback.Await(added, "one");
                Assert.Contains("one", lb.Server.GetConnectedSessionIDs());
                lb.Connect("one", new BlockingCollection<string>(), "", false);
                Assert.Equal("Duplicate session.", lb.LastError);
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
    }
}
