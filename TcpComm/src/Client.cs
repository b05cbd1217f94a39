using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tools;

namespace TcpComm
{
    /// <summary>
    /// The client end of the TcpComm protocol: logs in to a Server on its command stream,
    /// keeps the session alive and opens the data streams that the server asks for.
    /// </summary>
    public class Client
    {
        public delegate void ReaderFinalizer(string transferId);
        public delegate void WriterFinalizer(string transferId);

        public Server.Session.SessionState State = Server.Session.SessionState.Created;
        public ConcurrentDictionary<string, Utilities.TcpStream> dataStreamCollection = new ConcurrentDictionary<string, Utilities.TcpStream>();

        private Server.CallbackPrototype callback;
        private string sessionId;
        private string psk;
        private bool useEncryption;
        private int timeoutSeconds;
        private ushort port;
        private IPAddress ipAddress;
        private Utilities.TcpStream cmdStream;
        private Utilities.EncryptionTools.AesEncryptor encryptor;
        private ConcurrentDictionary<string, PortTunnel> portTunnels = new ConcurrentDictionary<string, PortTunnel>();
        private object cmdLock = new object();
        private object closeLock = new object();

        public Client(Server.CallbackPrototype _callback, string _sessionId, string preSharedKey, bool _useEncryption, int _timeoutSeconds)
        {
            callback = _callback;
            sessionId = _sessionId;
            psk = preSharedKey;
            useEncryption = _useEncryption;
            timeoutSeconds = _timeoutSeconds;
        }


        /// <summary>
        /// Tells the version of the TcpComm library.
        /// </summary>
        public static string GetVersion()
        {
            return Server.GetVersion();
        }


        /// <summary>
        /// Logs in to the server with this client's session id.
        /// </summary>
        /// <param name="tunnels">The number of tunnel licences this connector asks for.</param>
        /// <param name="errMsg">"Duplicate session." if the id is already connected, otherwise the reason the login failed.</param>
        /// <returns>True once the server has completed the login.</returns>
        public bool Connect(ushort _port, IPAddress _ipAddress, ref string errMsg, int tunnels)
        {
            TcpClient tcp = null;
            XmlObject reply = null;
            bool encrypted = false;
            string command = "";

            port = _port;
            ipAddress = _ipAddress;

            if (!Login("roll=cmd;Sesid=" + sessionId + ";Strid=SESSION_CMD_STREAM;tunnels=" + tunnels.ToString(), ref tcp, ref reply, ref encrypted, ref errMsg))
                return false;

            Utilities.GetCmd(tcp, ref command, timeoutSeconds, encrypted, psk, ref encryptor, ref errMsg);
            string result = Utilities.CmdToXmlObject(command).GetAttribute("", "cmd");

            if (!result.Equals("loginComplete"))
            {
                errMsg = result.Equals("loginfailed:duplicate") ? "Duplicate session." : (errMsg.Equals("") ? "The server refused the login." : errMsg);
                tcp.Close();
                return false;
            }

            cmdStream = new Utilities.TcpStream(CmdCallback, ref tcp, "SESSION_CMD_STREAM", sessionId, true, encrypted, psk, null);
            State = Server.Session.SessionState.Running;
            cmdStream.Start();
            new Thread(KeepAlive) { IsBackground = true, Name = "Client KeepAlive" }.Start();
            return true;
        }


        // Connects, sends the login command and answers the server's encryption test.
        private bool Login(string loginCommand, ref TcpClient tcp, ref XmlObject reply, ref bool encrypted, ref string errMsg)
        {
            string command = "";

            try
            {
                tcp = new TcpClient();

                if (!tcp.ConnectAsync(ipAddress, port).Wait(timeoutSeconds * 1000))
                    throw new TimeoutException("The connection attempt timed out.");

                byte[] packet = Utilities.CreateCmdPacket("<cmd>" + loginCommand + ";forceencryption=" + useEncryption.ToString().ToLower() + "</cmd>", false, null, "");
                tcp.GetStream().Write(packet, 0, packet.Length);
            }
            catch (Exception err)
            {
                errMsg = err.InnerException != null ? err.InnerException.Message : err.Message;
                tcp.Close();
                return false;
            }

            if (!Utilities.GetCmd(tcp, ref command, timeoutSeconds, false, "", ref encryptor, ref errMsg))
            {
                tcp.Close();
                return false;
            }

            reply = Utilities.CmdToXmlObject(command);

            if (!reply.GetAttribute("", "error").Equals(""))
            {
                errMsg = reply.GetAttribute("", "error");
                tcp.Close();
                return false;
            }

            encrypted = reply.GetAttribute("", "encmode").Equals("psk");

            if (encrypted)
            {
                try
                {
                    if (!Utilities.GetCmd(tcp, ref command, timeoutSeconds, true, psk, ref encryptor, ref errMsg)
                        || !Utilities.CmdToXmlObject(command).GetAttribute("", "encryption").Equals("test"))
                        throw new Exception();
                }
                catch (Exception)
                {
                    errMsg = "Encryption failure: the server's pre-shared key does not match.";
                    tcp.Close();
                    return false;
                }

                byte[] answer = Utilities.CreateCmdPacket("<cmd>encryption=ok</cmd>", true, encryptor, psk);
                tcp.GetStream().Write(answer, 0, answer.Length);
            }

            return true;
        }


        private void KeepAlive()
        {
            string errMsg = "";

            while (State == Server.Session.SessionState.Running)
            {
                if (!cmdStream.isRunning || !SendCmd("cmd=0", ref errMsg))
                {
                    Close(false, false);
                    return;
                }

                for (int i = 0; i < 20 && State == Server.Session.SessionState.Running; ++i)
                    Thread.Sleep(100);
            }
        }


        private void CmdCallback(string msg, byte[] buffer, int numBytesContained, string id)
        {
            string errMsg = "";

            if (msg != "cmd")
            {
                // The command stream has closed.
                new Thread(() => Close(false, false)).Start();
                return;
            }

            XmlObject theCommand = Utilities.CmdToXmlObject(Utilities.BytesToString(buffer, numBytesContained, true));
            string cmd = theCommand.GetAttribute("", "cmd");

            if (cmd.Equals("0"))
                return;

            if (cmd.Equals("createstream"))
                new Thread(CreateDataStream).Start(theCommand.GetAttribute("", "streamname"));
            else if (cmd.Equals("closedatastream"))
                CloseDataStream(theCommand.GetAttribute("", "streamname"), ref errMsg, "", false, theCommand.GetAttribute("", "silently").Equals("true"));
            else if (cmd.Equals("close:ok"))
                new Thread(() => Close(false, false)).Start();
            else
                callback(msg, buffer, numBytesContained, sessionId);
        }


        // Opens the data connection for a stream that the server has asked for.
        private void CreateDataStream(object o)
        {
            string streamName = (string)o;
            TcpClient tcp = null;
            XmlObject reply = null;
            bool encrypted = false;
            string errMsg = "";

            if (!Login("roll=data;Sesid=" + sessionId + ";Strid=" + streamName, ref tcp, ref reply, ref encrypted, ref errMsg))
                return;

            Utilities.TcpStream dataStream = new Utilities.TcpStream(new Utilities.TcpStream.CallBack(callback), ref tcp, streamName, sessionId, false, encrypted, psk, null);
            dataStreamCollection[streamName] = dataStream;
            dataStream.Start();
        }


        /// <summary>
        /// Send a string over the established command stream.
        /// </summary>
        public bool SendCmd(string cmd, ref string errMsg)
        {
            lock (cmdLock)
            {
                if (cmdStream == null)
                {
                    errMsg = "The client is not connected.";
                    return false;
                }

                byte[] buffer = Utilities.StringToBytes(cmd, true);
                return cmdStream.Write(buffer, 0, buffer.Length, ref errMsg, false);
            }
        }


        /// <summary>
        /// Sends the whole array through the named data stream.
        /// </summary>
        public bool SendArray(byte[] buffer, string streamId, ref string errMsg)
        {
            Utilities.TcpStream dataStream;

            if (!dataStreamCollection.TryGetValue(streamId, out dataStream))
            {
                errMsg = "DataStream not found.";
                return false;
            }

            return dataStream.Write(buffer, 0, buffer.Length, ref errMsg, false);
        }


        public bool SendText(string text, string streamId, ref string errMsg)
        {
            return SendArray(Utilities.StringToBytes(text, true), streamId, ref errMsg);
        }


        /// <summary>
        /// Closes a data stream of this client.
        /// </summary>
        /// <param name="remoteSessionId">The session whose stream is paired with this one; the server closes it as well.</param>
        /// <param name="notifyServer">Ask the server to close its end.</param>
        /// <param name="silently">Don't tell the stream's callback that it closed.</param>
        public bool CloseDataStream(string streamId, ref string errMsg, string remoteSessionId = "", bool notifyServer = true, bool silently = false)
        {
            Utilities.TcpStream dataStream;

            if (!dataStreamCollection.TryRemove(streamId, out dataStream))
            {
                errMsg = "Datastream not found in the collection.";
                return false;
            }

            if (notifyServer)
                SendCmd("cmd=closedatastream;sessionname=" + sessionId + ";streamname=" + streamId + ";silently=" + silently.ToString().ToLower()
                    + (remoteSessionId.Equals("") ? "" : ";remotesessionname=" + remoteSessionId), ref errMsg);

            dataStream.Close(false, silently);
            return true;
        }


        /// <summary>
        /// Ends the session.
        /// </summary>
        /// <param name="silently">Don't tell the callback that the client disconnected.</param>
        /// <param name="notifyServer">Ask the server to shut the session down first.</param>
        public void Close(bool silently, bool notifyServer)
        {
            string errMsg = "";

            lock (closeLock)
            {
                if (State == Server.Session.SessionState.Closing || State == Server.Session.SessionState.Closed)
                    return;

                State = Server.Session.SessionState.Closing;
            }

            if (notifyServer)
                SendCmd("cmd=shutdown", ref errMsg);

            foreach (Utilities.TcpStream dataStream in dataStreamCollection.Values)
                dataStream.Close(false, true);

            dataStreamCollection.Clear();
            cmdStream?.Close(false, true);
            State = Server.Session.SessionState.Closed;

            if (!silently)
                callback("Disconnected.", null, 0, sessionId);
        }


        public ConcurrentDictionary<string, PortTunnel> GetPortTunnels()
        {
            return portTunnels;
        }


        public bool GetPortTunnelNames(ref ICollection<string> names, ref string errMsg)
        {
            names = portTunnels.Keys;
            return true;
        }
    }


    /// <summary>
    /// A port tunnel run by a client.
    /// </summary>
    public class PortTunnel
    {
        private bool running = false;
        private bool listening = false;

        public bool IsRunning()
        {
            return running;
        }

        public bool IsListening()
        {
            return listening;
        }
    }
}
