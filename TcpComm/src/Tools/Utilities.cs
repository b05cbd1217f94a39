using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TcpComm;

namespace Tools
{
    /// <summary>
    /// Helpers shared by the TcpComm server, its client and the file transfer classes:
    /// local addresses, the packet framing used on every connection, command parsing,
    /// event logging, encryption and the TcpStream that carries a session's streams.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Provides the IPv4 addresses of this machine's network interfaces (loopback excluded).
        /// </summary>
        /// <param name="addresses">Receives the addresses; empty when there are none.</param>
        /// <returns>False if this machine has no IPv4 address.</returns>
        public static bool GetLocalIpAddress(ref List<IPAddress> addresses)
        {
            string errMsg = "";
            return GetLocalIpAddress(ref addresses, ref errMsg);
        }


        /// <summary>
        /// Provides the first IPv4 address of this machine's network interfaces (loopback excluded).
        /// </summary>
        /// <param name="address">Receives the address.</param>
        /// <returns>False if this machine has no IPv4 address.</returns>
        public static bool GetLocalIpAddress(ref IPAddress address)
        {
            List<IPAddress> addresses = null;

            if (!GetLocalIpAddress(ref addresses))
                return false;

            address = addresses[0];
            return true;
        }


        /// <summary>
        /// Provides the IPv4 addresses of this machine's network interfaces (loopback excluded).
        /// </summary>
        /// <param name="addresses">Receives the addresses; empty when there are none.</param>
        /// <param name="errMsg">Tells why no address was found.</param>
        /// <returns>False if this machine has no IPv4 address.</returns>
        public static bool GetLocalIpAddress(ref List<IPAddress> addresses, ref string errMsg)
        {
            addresses = new List<IPAddress>();

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation uip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (uip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(uip.Address))
                            addresses.Add(uip.Address);
                    }
                }
            }
            catch (Exception err)
            {
                errMsg = err.Message;
                return false;
            }

            if (addresses.Count == 0)
            {
                errMsg = "This machine has no IPv4 address.";
                return false;
            }

            return true;
        }


        public static byte[] StringToBytes(string text, bool utf8)
        {
            return utf8 ? Encoding.UTF8.GetBytes(text) : Encoding.ASCII.GetBytes(text);
        }


        public static string BytesToString(byte[] bytes, int count, bool utf8)
        {
            return utf8 ? Encoding.UTF8.GetString(bytes, 0, count) : Encoding.ASCII.GetString(bytes, 0, count);
        }


        /// <summary>
        /// Converts a command ("&lt;cmd&gt;a=b;c=d&lt;/cmd&gt;" or "a=b;c=d") into an XmlObject
        /// that holds one attribute for each name=value pair.
        /// </summary>
        public static XmlObject CmdToXmlObject(string command)
        {
            XmlObject x = new XmlObject("cmd");

            foreach (string pair in command.Replace("<cmd>", "").Replace("</cmd>", "").Split(';'))
            {
                int split = pair.IndexOf('=');

                if (split > 0)
                    x.EditAttribute("", pair.Substring(0, split), pair.Substring(split + 1));
            }

            return x;
        }


        /// <summary>
        /// Creates the packet for one command as it is written on a raw connection during the handshake.
        /// </summary>
        public static byte[] CreateCmdPacket(string message, bool encrypt, EncryptionTools.AesEncryptor encryptor, string psk)
        {
            byte[] data = StringToBytes(message, true);
            return Frame(data, 0, data.Length, encrypt ? (encryptor ?? NewEncryptor(psk)) : null);
        }


        /// <summary>
        /// Reads one command packet from a raw connection within the timeout.
        /// </summary>
        /// <returns>False if no whole packet arrived or it could not be decrypted.</returns>
        public static bool GetCmd(TcpClient client, ref string command, int timeoutSeconds, bool encrypted, string psk, ref EncryptionTools.AesEncryptor encryptor, ref string errMsg)
        {
            byte[] payload;

            if (encrypted && encryptor == null)
                encryptor = NewEncryptor(psk);

            try
            {
                client.ReceiveTimeout = timeoutSeconds * 1000;

                if (!ReadPacket(client.GetStream(), encrypted ? encryptor : null, out payload))
                {
                    errMsg = "The connection was closed.";
                    return false;
                }

                client.ReceiveTimeout = 0;
            }
            catch (Exception err)
            {
                errMsg = err.InnerException != null ? err.InnerException.Message : err.Message;
                return false;
            }

            command = BytesToString(payload, payload.Length, true);
            return true;
        }


        internal static EncryptionTools.AesEncryptor NewEncryptor(string psk)
        {
            // Without a pre-shared key no peer can know the key: an encrypted login fails.
            return new EncryptionTools.AesEncryptor(psk.Equals("") ? Convert.ToBase64String(Guid.NewGuid().ToByteArray()) : psk, "SALT_PLACEHOLDER", "SHA1", 1, "IV_PLACEHOLDER16", 256);
        }


        // Every packet is a 4 byte length followed by the (encrypted, if an encryptor is given) data.
        // A packet longer than MaxPacketLength is neither sent nor read: a peer's length is not trusted beyond it.
        private const int MaxPacketLength = 16 * 1024 * 1024;

        private static byte[] Frame(byte[] buffer, int offset, int count, EncryptionTools.AesEncryptor encryptor)
        {
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);

            if (encryptor != null)
                data = encryptor.Encrypt(data);

            byte[] packet = new byte[data.Length + 4];
            BitConverter.GetBytes(data.Length).CopyTo(packet, 0);
            data.CopyTo(packet, 4);
            return packet;
        }


        private static bool ReadPacket(NetworkStream stream, EncryptionTools.AesEncryptor encryptor, out byte[] payload)
        {
            byte[] header = new byte[4];
            payload = null;

            if (!ReadExactly(stream, header))
                return false;

            int length = BitConverter.ToInt32(header, 0);

            if (length < 0 || length > MaxPacketLength)
                return false;

            payload = new byte[length];

            if (!ReadExactly(stream, payload))
                return false;

            if (encryptor != null)
                payload = encryptor.Decrypt(payload);

            return true;
        }


        private static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            int got = 0;

            while (got < buffer.Length)
            {
                int n = stream.Read(buffer, got, buffer.Length - got);

                if (n <= 0)
                    return false;

                got += n;
            }

            return true;
        }


        /// <summary>
        /// Writes entries to the system event log under the application's name.
        /// It never throws into its caller.
        /// </summary>
        public class EventLogger
        {
            private string applicationName;

            public EventLogger(string applicationName)
            {
                this.applicationName = applicationName;
            }

            public void Information(string message)
            {
                Write(message, EventLogEntryType.Information);
            }

            public void Error(string message)
            {
                Write(message, EventLogEntryType.Error);
            }

            private void Write(string message, EventLogEntryType type)
            {
                try
                {
                    if (!EventLog.SourceExists(applicationName))
                        EventLog.CreateEventSource(applicationName, "Application");

                    EventLog.WriteEntry(applicationName, message, type);
                }
                catch (Exception) { }
            }
        }


        public class EncryptionTools
        {
            /// <summary>
            /// AES with a key derived from a pass phrase.
            /// </summary>
            public class AesEncryptor
            {
                private byte[] key;
                private byte[] iv;

                public AesEncryptor(string passPhrase, string salt, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
                {
                    using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(salt), passwordIterations, new HashAlgorithmName(hashAlgorithm)))
                        key = derived.GetBytes(keySize / 8);

                    iv = Encoding.ASCII.GetBytes(initVector);
                }

                public byte[] Encrypt(byte[] data)
                {
                    using (Aes aes = Aes.Create())
                    using (ICryptoTransform t = aes.CreateEncryptor(key, iv))
                        return t.TransformFinalBlock(data, 0, data.Length);
                }

                public byte[] Decrypt(byte[] data)
                {
                    using (Aes aes = Aes.Create())
                    using (ICryptoTransform t = aes.CreateDecryptor(key, iv))
                        return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }


        /// <summary>
        /// One connection of a session: the command stream or a named data stream.
        /// Each Write reaches the other end's callback whole, as one packet.  Once paired
        /// with CreateRelayPair, what the stream receives is written to its partner instead.
        /// </summary>
        public class TcpStream
        {
            public delegate void CallBack(string msg, byte[] buffer, int numBytesContained, string sessionId);

            public enum StreamState
            {
                Created,
                Connected,
                Closed
            }

            public CallBack callback;
            public string StreamId;
            public bool isRunning = false;
            public StreamState State = StreamState.Created;
            public bool paired = false;
            public TcpStream partner;
            public Server.Session session;

            private TcpClient client;
            private NetworkStream stream;
            // The id the callback is given: the session's, or "<session id>\<stream id>" for a data stream.
            private string callbackId;
            private bool isCmdStream;
            private EncryptionTools.AesEncryptor encryptor;
            private object writeLock = new object();
            private object closeLock = new object();

            public TcpStream(CallBack _callback, ref TcpClient _client, string streamId, string _sessionId, bool _isCmdStream, bool useEncryption, string psk, Server.Session _session)
            {
                callback = _callback;
                client = _client;
                stream = client.GetStream();
                StreamId = streamId;
                isCmdStream = _isCmdStream;
                callbackId = isCmdStream ? _sessionId : _sessionId + "\\" + streamId;
                encryptor = useEncryption ? NewEncryptor(psk) : null;
                session = _session;
            }


            /// <summary>
            /// Starts handing the packets that arrive to the callback (or to the partner).
            /// </summary>
            public void Start()
            {
                isRunning = true;
                State = StreamState.Connected;
                new Thread(ReadLoop) { IsBackground = true, Name = "TcpStream " + StreamId }.Start();
            }


            private void ReadLoop()
            {
                byte[] payload;
                string errMsg = "";

                try
                {
                    while (isRunning && ReadPacket(stream, encryptor, out payload))
                    {
                        if (paired && partner != null)
                        {
                            partner.Write(payload, 0, payload.Length, ref errMsg, false);
                            continue;
                        }

                        CallBack cb = callback;

                        try
                        {
                            cb?.Invoke(isCmdStream ? "cmd" : "data", payload, payload.Length, callbackId);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }

                Close(true, false);
            }


            /// <summary>
            /// Sends count bytes of the buffer, from offset, as one packet.
            /// </summary>
            /// <param name="closeAfter">Close the stream once the packet is written.</param>
            public bool Write(byte[] buffer, int offset, int count, ref string errMsg, bool closeAfter)
            {
                if (State == StreamState.Closed)
                {
                    errMsg = "The stream " + StreamId + " is closed.";
                    return false;
                }

                try
                {
                    byte[] packet = Frame(buffer, offset, count, encryptor);

                    if (packet.Length - 4 > MaxPacketLength)
                    {
                        errMsg = "A packet can hold at most " + MaxPacketLength + " bytes.";
                        return false;
                    }

                    lock (writeLock)
                        stream.Write(packet, 0, packet.Length);
                }
                catch (Exception err)
                {
                    errMsg = err.Message;
                    return false;
                }

                if (closeAfter)
                    Close(false, false);

                return true;
            }


            /// <summary>
            /// Closes the connection.
            /// </summary>
            /// <param name="notifyPartner">Close the relay partner as well.</param>
            /// <param name="silently">Don't tell the callback that the stream closed.</param>
            public void Close(bool notifyPartner, bool silently)
            {
                lock (closeLock)
                {
                    if (State == StreamState.Closed)
                        return;

                    State = StreamState.Closed;
                    isRunning = false;
                }

                try
                {
                    client.Close();
                }
                catch (Exception) { }

                if (notifyPartner && paired && partner != null)
                    partner.Close(false, silently);

                CallBack cb = callback;

                if (!silently && cb != null)
                {
                    try
                    {
                        cb("Stream Closed.", null, 0, callbackId);
                    }
                    catch (Exception) { }
                }
            }


            public void ForceClose()
            {
                Close(false, true);
            }


            public bool GetRemoteIPAddress(ref IPAddress address, ref string errMsg)
            {
                try
                {
                    address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    return true;
                }
                catch (Exception err)
                {
                    errMsg = err.Message;
                    return false;
                }
            }


            /// <summary>
            /// Joins this stream and another: from then on, what either receives is written to the other.
            /// </summary>
            public bool CreateRelayPair(ref TcpStream other, ref string errMsg)
            {
                if (other == null || !this.isRunning || !other.isRunning)
                {
                    errMsg = "Both datastreams must be running to be paired.";
                    return false;
                }

                this.partner = other;
                other.partner = this;
                this.paired = true;
                other.paired = true;
                return true;
            }
        }
    }
}
