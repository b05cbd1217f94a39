/*
 * Sends a file from one peer to another over two TcpStream channels: a data stream that carries
 * the raw file bytes, and a controller stream that carries one-byte status codes. Reader opens the
 * local file and starts a thread that reads chunks of up to 65535 bytes and writes them to the
 * data stream. It then closes and waits for the peer's completion byte. Writer receives those
 * chunks through its data stream callback and writes them to a target file; when its written count
 * reaches the expected length, it closes the file and sends byte 2 on the controller. Byte 3 on
 * the controller means cancel, and either side can send it. Each side calls its finalizer delegate
 * with the transfer id, and completionNotice if set, at the end of its Close.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;
using static Tools.Utilities;
using System.Security.Cryptography;
using System.IO;

namespace TcpComm
{
    /// <summary>
    /// Groups the sending side (Reader) and the receiving side (Writer) of a transfer.
    /// </summary>
    public class FileTransfer
    {
        /// <summary>
        /// Sending side. VerifySourceFile must run before Start, because Start compares against
        /// length, and ReadLoop and GetPercentComplete read info; both are set only by
        /// VerifySourceFile.
        /// </summary>
        public class Reader
        {
            public delegate void CompletionNotice();
            private Client.ReaderFinalizer finalize;
            private TcpStream dataStream;
            private TcpStream controller;
            private FileStream sourceFile;
            private MemoryStream data = new MemoryStream();
            private Client hostClient;
            private int Bps = 0;
            private int read = 0;
            /// <summary>
            /// Running total of bytes written to the data stream, including any resumed offset
            /// given to Start; drives progress reporting.
            /// </summary>
            private long bytesRead = 0;
            System.IO.FileInfo info;
            private bool running = false;
            private string remoteSessionId = "";
            private bool closeDatastreams = true;
            private bool cancel = false;
            private DateTime refreshTimer;
            /// <summary>
            /// One-byte buffer reused for the status code sent on the controller.
            /// </summary>
            private byte[] responses = new byte[1];
            private bool done = false;
            public long length = 0;
            public bool succeeded = false;
            /// <summary>
            /// Set when the peer sends byte 2, when CompleteTransfer is called, when a write fails,
            /// or at the end of Close's wait; done, which Complete() returns, is set only after
            /// Close has finished.
            /// </summary>
            private bool complete = false;
            public string transferId = "";
            public string sourceFilePath = "";
            public string errMsg = "";
            public string failReason = "";
            public delegate void GetProgress(ushort progressPercent);
            public GetProgress getProgress;
            public CompletionNotice completionNotice;
            private object bpsSetLock = new object();
            /// <summary>
            /// Takes over the controller's callback, so status bytes from the peer reach
            /// ControllerCallBack for the life of this Reader.
            /// </summary>
            public Reader(string sourcefilepath, TcpStream datastream, TcpStream _controller, string transferid, Client _client, string _remoteSessionId, Client.ReaderFinalizer finalizer, int _Bps = 0, bool closeDatastreamsWhenComplete = true)
            {
                sourceFilePath = sourcefilepath;
                dataStream = datastream;
                controller = _controller;
                transferId = transferid;
                controller.callback = new TcpStream.CallBack(this.ControllerCallBack);
                hostClient = _client;
                remoteSessionId = _remoteSessionId;
                Bps = _Bps;
                finalize = finalizer;
                closeDatastreams = closeDatastreamsWhenComplete;
            }
            /// <summary>
            /// Only raises the flag; ReadLoop sees it after its next read and stops, and Close then
            /// sends byte 3 to the peer.
            /// </summary>
            public void Cancel()
            {
                if (running && !complete)
                {
                    cancel = true;
                }
            }
            public bool Complete()
            {
                return done;
            }
            /// <summary>
            /// The callback runs on a thread pool thread so it does not slow the read loop; reports
            /// can therefore arrive out of order.
            /// </summary>
            private void ReportProgress()
            {
                ThreadPool.QueueUserWorkItem(delegate (Object o) {
                    ushort progress = GetPercentComplete();
                    if (getProgress != null)
                    {
                        getProgress(progress);
                    }
                });
            }
            public bool Canceled()
            {
                return cancel;
            }
            /// <summary>
            /// Only single-byte messages are treated as status codes: 3 means the peer canceled,
            /// and 2 means the peer finished writing. A 2 that arrives after a cancel is recorded
            /// as a failure, because succeeded takes the value of !cancel.
            /// </summary>
            private void ControllerCallBack(string msg, byte[] buffer, int numBytesContained, string sessionId)
            {
                if (numBytesContained == 1)
                {
                    if (buffer[0] == 3)
                    {
                        cancel = true;
                    }
                    if (buffer[0] == 2)
                    {
                        succeeded = !cancel;
                        complete = true;
                    }
                }
            }
            /// <summary>
            /// Verify that the source file exists on the local computer
            /// </summary>
            public bool VerifySourceFile(ref string errMsg)
            {
                try
                {
                    info = new FileInfo(sourceFilePath);
                    length = info.Length;
                }
                catch (Exception err)
                {
                    errMsg = err.Message;
                    return false;
                }

                if (!System.IO.File.Exists(sourceFilePath))
                {
                    errMsg = sourceFilePath + " does not exist.";
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Start the reading and transfer proceedures
            /// </summary>
            public bool Start(ref string errMsg, long existingLength = 0, bool _logErrors = false)
            {
                try
                {
                    sourceFile = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
                    running = true;
                    complete = false;
                    if (existingLength > 0 && existingLength < length)
                    {
                        sourceFile.Seek(existingLength, System.IO.SeekOrigin.Begin);
                        bytesRead = existingLength;
                    }
                }
                catch (Exception err)
                {
                    // If opening the file failed, sourceFile was never assigned, and this close
                    // attempt simply lands in the empty catch.
                    try
                    {
                        sourceFile.Close();
                    }
                    catch (Exception)
                    {

                    }
                    errMsg = err.Message;
                    return false;
                }
                Thread readLoopThread = new Thread(ReadLoop);
                readLoopThread.Start();
                return true;
            }
            /// <summary>
            /// Returns the total number of bytes read
            /// </summary>
            public long GetBytesTransfered()
            {
                return bytesRead;
            }
            /// <summary>
            /// Returns the total % transmitted
            /// </summary>
            public ushort GetPercentComplete()
            {
                float numer = bytesRead;
                float denom = info.Length;
                float percent = denom == 0 ? 1 : numer / denom;
                percent *= 100;
                if (percent == 100 && bytesRead < info.Length)
                {
                    percent = 99;
                }
                return (ushort)percent;
            }
            public long GetFileSize()
            {
                return info.Length;
            }
            /// <summary>
            /// Closes the file, sends byte 3 if canceled, and calls finalize. It then polls every
            /// millisecond for up to timeoutSeconds until ControllerCallBack or CompleteTransfer
            /// sets complete, and forces complete afterwards. The data streams are closed on a pool
            /// thread when configured. The controller callback is detached before done is set and
            /// completionNotice runs.
            /// </summary>
            public void Close(int timeoutSeconds = 10)
            {
                DateTime timeout = System.DateTime.Now.AddSeconds(timeoutSeconds);
                try
                {
                    sourceFile.Close();
                }
                catch (Exception)
                {
                }
                if (cancel)
                {
                    responses[0] = 3;
                    controller.Write(responses, 0, 1, ref errMsg, false);
                }
                finalize(transferId);
                // Skipped at once if complete was already set, for example by a failed write or an
                // early byte 2; after a file read exception it waits for the peer or the full
                // timeout.
                while (!complete && System.DateTime.Now < timeout)
                {
                    System.Threading.Thread.Sleep(1);
                }
                complete = true;
                running = false;
                if (closeDatastreams)
                {
                    ThreadPool.QueueUserWorkItem(delegate (Object o) {
                        string errMsg = "";
                        hostClient.CloseDataStream(dataStream.StreamId, ref errMsg, remoteSessionId, true, true);
                        hostClient.CloseDataStream(controller.StreamId, ref errMsg, remoteSessionId, true, true);
                    });
                }
                controller.callback = null;
                done = true;
                if (completionNotice != null)
                {
                    completionNotice();
                }
            }
            public void RefreshFileTransfer()
            {
                refreshTimer = DateTime.Now.AddSeconds(10);
            }
            /// <summary>
            /// Marks the transfer successful from outside, which also ends Close's waiting loop.
            /// </summary>
            public void CompleteTransfer()
            {
                this.succeeded = true;
                this.complete = true;
            }
            public string GetTransferId()
            {
                return transferId;
            }
            public void SetBps(int _Bps)
            {
                lock (bpsSetLock)
                {
                    Bps = _Bps;
                }
            }
            /// <summary>
            /// Runs on its own thread, started by Start; it always ends by calling Close, which
            /// blocks this thread for up to 10 seconds.
            /// </summary>
            private void ReadLoop()
            {
                byte[] buffer = new byte[65535];
                running = true;
                // An empty file still sends one zero byte from the fresh buffer, so the Writer's
                // data callback fires; a Writer expecting length 0 closes on that message without
                // writing it.
                if (info.Length == 0)
                {
                    if (!dataStream.Write(buffer, 0, 1, ref errMsg, false))
                    {
                        failReason = "Error writing data: " + errMsg + ", SessionState=" + hostClient.State.ToString();
                        succeeded = false;
                        complete = true;
                        running = false;
                    }
                }
                else
                {
                    // Exits when every byte has been sent, or by break on cancel or on any
                    // exception.
                    while (running && bytesRead < info.Length)
                    {
                        try
                        {
                            read = sourceFile.Read(buffer, 0, buffer.Length);
                            // A read of 0 before length bytes means the file got shorter after
                            // VerifySourceFile; the catch below turns this into failReason.
                            if (read == 0)
                            {
                                throw new Exception(sourceFilePath + " ended before " + info.Length + " bytes were read.");
                            }
                            //read = bytes in last read
                            //bytesRead = total bytes read
                            if (cancel)
                            {
                                break;
                            }
                            if (!dataStream.Write(buffer, 0, read, ref errMsg, false))
                            {
                                failReason = "Error writing data: " + errMsg + ", SessionState=" + hostClient.State.ToString();
                                succeeded = false;
                                complete = true;
                                throw new Exception(failReason);
                            }
                            // Counted only after a successful write, so progress reflects bytes
                            // actually handed to the data stream.
                            bytesRead += read;
                            ReportProgress();
                        }
                        catch (Exception readErr)
                        {
                            failReason = "Exception thrown while reading source file or writing datastream: " + readErr.Message;
                            succeeded = false;
                            break;
                        }
                    }
                }
                // Reached on success, cancel and failure alike.
                Close();
            }
        }
        /// <summary>
        /// Receiving side. The constructor hooks both stream callbacks, but incoming data is
        /// ignored until Start has set running, so Start must be called before the sender begins.
        /// </summary>
        public class Writer
        {
            public delegate void CompletionNotice();
            private Client.WriterFinalizer finalize;
            public GetProgress getProgress;
            public CompletionNotice completionNotice;
            private TcpStream dataStream;
            private TcpStream controller;
            private FileStream targetFile;
            private MemoryStream outputStream;
            private Client hostClient;
            private byte[] responses;
            /// <summary>
            /// length is the total size the sender announced, and written is the number of bytes
            /// now in the target file, including any part kept from a resume.
            /// </summary>
            private long length = 0;
            private long bytesRead = 0;
            public delegate void GetProgress(ushort progressPercent);
            private bool running = false;
            long written = 0;
            private string targetFilePath;
            private bool cancel = false;
            private bool resume = false;
            private string remoteSessionId;
            private EventLogger log = new EventLogger("TcpComm Library");
            private DateTime lastReceived;
            private bool done = false;
            private string transferId;
            private bool complete = false;
            public string errMsg = "";

            public Writer(string targetfilepath, TcpStream datastream, TcpStream _controller, long fileLength, string transferid, Client _client, string _remoteSession, bool _resume, Client.WriterFinalizer finalizer)
            {
                targetFilePath = targetfilepath;
                dataStream = datastream;
                controller = _controller;
                length = fileLength;
                datastream.callback = new TcpStream.CallBack(this.FileDataIn_Callback);
                controller.callback = new TcpStream.CallBack(this.Controller_Callback);
                transferId = transferid;
                outputStream = new MemoryStream();
                responses = new byte[1];
                hostClient = _client;
                remoteSessionId = _remoteSession;
                resume = _resume;
                finalize = finalizer;
            }
            private void ReportProgress()
            {
                ThreadPool.QueueUserWorkItem(delegate (Object o) {
                    ushort progress = GetPercentComplete();
                    if (getProgress != null)
                    {
                        getProgress(progress);
                    }
                });
            }
            /// <summary>
            /// Returns the total % transmitted
            /// </summary>
            public ushort GetPercentComplete()
            {
                float numer = written;
                float denom = length;
                float percent = length == 0 ? 1 : numer / denom;
                percent *= 100;
                if (percent == 100 && written < length)
                {
                    percent = 99;
                }
                return (ushort)percent;
            }
            /// <summary>
            /// Creates the target directory if needed and decides whether to append or start over.
            /// For expected length 1000 with an existing 400-byte file and resume true, it appends
            /// and written starts at 400, or 40%. An existing file already at 1000 bytes turns
            /// resume off, so the file is recreated empty with written 0.
            /// </summary>
            public bool Start(ref string errMsg)
            {
                try
                {
                    string dir = Path.GetDirectoryName(targetFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    if (System.IO.File.Exists(targetFilePath))
                    {
                        FileInfo info = new FileInfo(targetFilePath);
                        written = info.Length;
                        if (info.Length == length)
                        {
                            resume = false;
                        }
                    }
                    if (resume)
                    {
                        targetFile = new FileStream(targetFilePath, FileMode.Append);
                    }
                    else
                    {
                        written = 0;
                        targetFile = new FileStream(targetFilePath, FileMode.Create);
                    }
                    running = true;
                    complete = false;
                    lastReceived = System.DateTime.Now;
                }
                catch (Exception err)
                {
                    errMsg = err.Message;
                    return false;
                }
                return true;
            }
            public bool isRunning()
            {
                return running;
            }
            /// <summary>
            /// Returns the total number of bytes read
            /// </summary>
            public long GetBytesTransfered()
            {
                return written;
            }
            public long GetFileSize()
            {
                return length;
            }
            public bool Complete()
            {
                return done;
            }
            /// <summary>
            /// Order: close the file, delete it and report 0% if canceled, mark complete, call
            /// finalize, then send byte 2 on the controller. Byte 2 is sent even after a cancel;
            /// the Reader then records failure because its own cancel flag is set. Exceptions from
            /// the file and controller steps are swallowed, so done and completionNotice are still
            /// reached.
            /// </summary>
            public void Close()
            {
                try
                {
                    targetFile.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    outputStream.Close();
                }
                catch (Exception)
                {

                }
                if (cancel)
                {
                    try
                    {
                        System.IO.File.Delete(targetFilePath);
                    }
                    catch (Exception)
                    {
                    }
                    written = 0;
                    ReportProgress();
                }
                complete = true;
                running = false;
                finalize(transferId);
                try
                {
                    responses[0] = 2;
                    controller.Write(responses, 0, 1, ref errMsg, false);
                }
                catch (Exception)
                {

                }
                done = true;
                if (completionNotice != null)
                {
                    completionNotice();
                }
            }
            /// <summary>
            /// Tells the Reader at once with byte 3 and sets the flag, which makes
            /// FileDataIn_Callback ignore further data; the file is not closed here.
            /// </summary>
            public void Cancel()
            {
                if (running && !complete)
                {
                    responses[0] = 3;
                    controller.Write(responses, 0, 1, ref errMsg, false);
                    cancel = true;
                }
            }
            public bool Canceled()
            {
                return cancel;
            }
            /// <summary>
            /// When the Reader sends byte 3, the Writer detaches both callbacks before Close, so no
            /// chunk can be written to the file while it is being closed and deleted.
            /// </summary>
            private void Controller_Callback(string msg, byte[] buffer, int numBytesContained, string sessionId)
            {
                if (running)
                {
                    if (msg.Equals("data"))
                    {
                        if (numBytesContained == 1)
                        {
                            if (buffer[0] == 3)
                            {
                                cancel = true;
                                dataStream.callback = null;
                                controller.callback = null;
                                Close();
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Writes each chunk as it arrives and closes only when written equals length exactly.
            /// For length 150000, chunks of 65535, 65535 and 18930 give totals of 65535, 131070 and
            /// 150000, and the third chunk triggers Close.
            /// </summary>
            private void FileDataIn_Callback(string msg, byte[] buffer, int numBytesContained, string sessionId)
            {
                if (running && !cancel)
                {
                    if (msg.Equals("data"))
                    {
                        // For an empty file, the Reader's single placeholder byte is not written;
                        // the target is left empty and the Writer closes at once.
                        if (length == 0)
                        {
                            dataStream.callback = null;
                            controller.callback = null;

                            ReportProgress();
                            Close();
                        }
                        else
                        {
                            targetFile.Write(buffer, 0, numBytesContained);
                            written += numBytesContained;
                            ReportProgress();
                            if (written == length)
                            {
                                // Callbacks are detached before Close, so a late message cannot
                                // reach a closed file.
                                dataStream.callback = null;
                                controller.callback = null;
                                Close();
                            }
                        }
                    }
                }
            }
        }
    }
}
