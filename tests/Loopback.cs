using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using TcpComm;

namespace Tests
{
    // A TcpComm server on 127.0.0.1 with a free port, recording what reaches its callback.
    public class Loopback : IDisposable
    {
        static int nextPort = 21000 + new Random().Next(3000);
        public readonly ushort Port = (ushort)Interlocked.Increment(ref nextPort);
        public readonly Server Server;
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

        public Loopback(bool encrypt = false, string key = "")
        {
            Server = new Server(Record, encrypt, key);
        }

        public Loopback Started()
        {
            string err = "";
            if (!Server.Start(Port, IPAddress.Loopback, ref err)) throw new Exception(err);
            return this;
        }

        public static void Record(BlockingCollection<string> into, string tag, byte[] b, int n, string id)
        {
            into.Add(tag + "|" + id + "|" + (b == null ? "" : Encoding.UTF8.GetString(b, 0, n)));
        }

        void Record(string tag, byte[] b, int n, string id) { Record(Received, tag, b, n, id); }

        public Client Connect(string id, BlockingCollection<string> into, string key = "", bool expectOk = true)
        {
            var c = new Client((t, b, n, s) => Record(into, t, b, n, s), id, key, false, 5);
            string err = "";
            bool ok = c.Connect(Port, IPAddress.Loopback, ref err, 0);
            if (ok != expectOk) throw new Exception("Connect returned " + ok + ": " + err);
            LastError = err;
            return c;
        }

        public string LastError = "";

        // Waits for an entry that contains the text.
        public static string Await(BlockingCollection<string> from, string text, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string s;
            while (from.TryTake(out s, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
                if (s.Contains(text)) return s;
            throw new TimeoutException("Never saw: " + text);
        }

        // Joins the stream called name of clients a and b with createrelaypair (sent by a, whose callback records into aGot).
        public static void Relay(Client a, string aId, Client b, string bId, string name, BlockingCollection<string> aGot)
        {
            string err = "";
            if (!a.SendCmd("cmd=createrelaypair;sessionname=" + aId + ";remotesessionname=" + bId + ";taskid=" + name + ";streamname=" + name, ref err)) throw new Exception(err);
            Await(aGot, "taskid=" + name + ";response=ok");
            Until(() => a.dataStreamCollection.ContainsKey(name) && b.dataStreamCollection.ContainsKey(name));
        }

        public static void Until(Func<bool> cond, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond()) { if (DateTime.Now > end) throw new TimeoutException("Condition never held."); Thread.Sleep(20); }
        }

        public void Dispose()
        {
            try { Server.Close(true); } catch (Exception) { }
        }
    }
}
