using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using TcpComm;
using Xunit;

namespace Tests
{
    // FileTransfer.Reader on client "src" and Writer on client "dst", over the streams "data" and "ctl"
    // that createrelaypair joins between them.
    public class FileTransferTests
    {
        class Ends : IDisposable
        {
            public readonly Loopback Lb = new Loopback().Started();
            public readonly Client Src, Dst;
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "tcpcomm-ft-" + Guid.NewGuid().ToString("N"));
            public ConcurrentQueue<string> Events;
            public FileTransfer.Reader Reader;
            public FileTransfer.Writer Writer;
            public ConcurrentQueue<ushort> ReaderProgress, WriterProgress;
            readonly BlockingCollection<string> srcGot = new BlockingCollection<string>();

            public Ends()
            {
                Src = Lb.Connect("src", srcGot);
                Dst = Lb.Connect("dst", new BlockingCollection<string>());
                Directory.CreateDirectory(Dir);
            }

            public string File(string name, byte[] bytes)
            {
                string path = Path.Combine(Dir, name);
                System.IO.File.WriteAllBytes(path, bytes);
                return path;
            }

            // Joins the streams and makes a Reader and a Writer on them, recording what they report.
            public void Create(string source, string target, long length, bool resume)
            {
                Loopback.Relay(Src, "src", Dst, "dst", "data", srcGot);
                Loopback.Relay(Src, "src", Dst, "dst", "ctl", srcGot);
                var events = Events = new ConcurrentQueue<string>();
                var readerProgress = ReaderProgress = new ConcurrentQueue<ushort>();
                var writerProgress = WriterProgress = new ConcurrentQueue<ushort>();
                Reader = new FileTransfer.Reader(source, Src.dataStreamCollection["data"], Src.dataStreamCollection["ctl"], "t1", Src, "dst", id => events.Enqueue("reader finalized " + id));
                Reader.getProgress = readerProgress.Enqueue;
                Reader.completionNotice = () => events.Enqueue("reader done");
                Writer = new FileTransfer.Writer(target, Dst.dataStreamCollection["data"], Dst.dataStreamCollection["ctl"], length, "t1", Dst, "src", resume, id => events.Enqueue("writer finalized " + id));
                Writer.getProgress = writerProgress.Enqueue;
                Writer.completionNotice = () => events.Enqueue("writer done");
            }

            public void Start(long existingLength = 0)
            {
                string err = "";
                Assert.True(Reader.VerifySourceFile(ref err), err);
                Assert.True(Writer.Start(ref err), err);
                Assert.True(Reader.Start(ref err, existingLength), err);
            }

            // Both ends finish: finalizers and completion notices, then the streams are closed at both ends.
            public void AwaitEnd()
            {
                Loopback.Until(() => Events.Count == 4);
                Assert.Equal(new[] { "reader done", "reader finalized t1", "writer done", "writer finalized t1" }, Events.OrderBy(e => e));
                Assert.True(Reader.Complete() && Writer.Complete());
                Server.Session s = null, d = null;
                Assert.True(Lb.Server.GetSession(ref s, "src") && Lb.Server.GetSession(ref d, "dst"));
                Loopback.Until(() => Src.dataStreamCollection.IsEmpty && Dst.dataStreamCollection.IsEmpty
                    && s.dataStreamCollection.IsEmpty && d.dataStreamCollection.IsEmpty);
            }

            public void Dispose()
            {
                Lb.Dispose();
                Directory.Delete(Dir, true);
            }
        }

        [Fact]
        public void WholeFileAndEmptyFile()
        {
            using (var e = new Ends())
            {
                var bytes = new byte[300000];
                new Random(1).NextBytes(bytes);
                string target = Path.Combine(e.Dir, "out", "target.bin");
                e.Create(e.File("source.bin", bytes), target, bytes.Length, false);
                e.Start();
                e.AwaitEnd();
                Assert.Equal(bytes, File.ReadAllBytes(target));
                Assert.True(e.Reader.succeeded);
                Assert.Equal(bytes.Length, e.Reader.GetBytesTransfered());
                Assert.Equal(bytes.Length, e.Writer.GetBytesTransfered());
                Loopback.Until(() => e.ReaderProgress.Contains((ushort)100) && e.WriterProgress.Contains((ushort)100));
                Assert.True(e.ReaderProgress.Concat(e.WriterProgress).All(p => p <= 100));

                e.Create(e.File("empty.bin", new byte[0]), target, 0, false);
                e.Start();
                e.AwaitEnd();
                Assert.Empty(File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void CancelFromTheWriterAndFromTheReader()
        {
            using (var e = new Ends())
            {
                // A sparse file larger than every buffer on the way, so the reader is still busy when the cancel comes.
                string source = Path.Combine(e.Dir, "big.bin");
                using (var f = File.Create(source))
                    f.SetLength(1L << 30);

                foreach (bool fromWriter in new[] { true, false })
                {
                    string target = Path.Combine(e.Dir, "target.bin");
                    e.Create(source, target, 1L << 30, false);
                    // Hold the target's data stream until the cancel has been asked for.
                    var gate = new ManualResetEventSlim();
                    var stream = e.Dst.dataStreamCollection["data"];
                    var writerIn = stream.callback;
                    stream.callback = (m, b, n, s) => { gate.Wait(); writerIn(m, b, n, s); };
                    try
                    {
                        e.Start();
                        Loopback.Until(() => e.Reader.GetBytesTransfered() > 0);
                        if (fromWriter)
                            e.Writer.Cancel();
                        else
                            e.Reader.Cancel();
                    }
                    finally
                    {
                        gate.Set();
                    }

                    e.AwaitEnd();
                    Assert.True(e.Reader.Canceled() && e.Writer.Canceled());
                    Assert.False(e.Reader.succeeded);
                    Assert.False(File.Exists(target));
                    Assert.True(e.Reader.GetBytesTransfered() < 1L << 30);
                }
            }
        }

        [Fact]
        public void ResumeAndMissingSource()
        {
            using (var e = new Ends())
            {
                var bytes = new byte[200000];
                new Random(2).NextBytes(bytes);
                string target = e.File("target.bin", bytes.Take(70000).ToArray());
                e.Create(e.File("source.bin", bytes), target, bytes.Length, true);
                var data = e.Src.dataStreamCollection["data"];
                var ctl = e.Src.dataStreamCollection["ctl"];
                e.Start(70000);
                e.AwaitEnd();
                Assert.Equal(bytes, File.ReadAllBytes(target));
                Assert.Equal(bytes.Length, e.Writer.GetBytesTransfered());

                string err = "";
                var missing = new FileTransfer.Reader(Path.Combine(e.Dir, "none.bin"), data, ctl, "t2", e.Src, "dst", id => { });
                Assert.False(missing.VerifySourceFile(ref err));
                Assert.Contains("none.bin", err);
            }
        }
    }
}
