using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tools;
using System.Collections.Concurrent;

namespace TcpComm
{
    public class Server
    {
        public delegate void CallbackPrototype(string tag, byte[] buffer, int numBytesContained, string sessionId);        

        /// <summary>
        /// Lets the client know that a tunnel has been requested.
        /// </summary>
        /// <param name="name">The name of the connector requesting a tunnel</param>
        /// <returns>True if the tunnel can be created, otherwise false.</returns>
        public delegate bool TunnelCreationRequest(string name);

        /// <summary>
        /// Lets the client know that a tunnel has been deleted.
        /// </summary>
        /// <param name="value">The number of tunnels remaining for this connector.</param>
        public delegate void TunnelCreationRelease(int value);

        /// <summary>
        /// Lets the client know that a connector connection has been requested.
        /// </summary>
        /// <param name="name">The name of the connector requesting a connection</param>
        /// <returns>True if the connection can be created, otherwise false.</returns>
        public delegate bool ConnectorConnectionRequest(string name);

        /// <summary>
        /// Lets the client know that a connector connection has been released.
        /// </summary>
        /// <param name="value">The number of remaining connector connections.</param>        
        public delegate void ConnectorConnectionRelease(int value);

        /// <summary>
        /// Lets the client know that a connection request from a TcpComm Dock or Forwarder has been received by the server.
        /// </summary>
        /// <param name="name">The name of the connection.</param>
        /// <returns>True if the connection can be completed.</returns>
        public delegate bool ConsoleConnectionRequest(string name);


        /// <summary>
        /// Lets the client know that a connection from a client has been closed.
        /// </summary>
        /// <param name="value">The number of remaining connections.</param>
        public delegate void ConsoleConnectionRelease(int value);


        /// <summary>
        /// This notifies the client about connections that were initiated by a "Datapipe Forwarder".
        /// Indicates that the named session is running.
        /// </summary>
        /// <param name="s">The session being added.</param>        
        public delegate void SessionAdded(Session s);


        /// <summary>
        /// This notifies the client about connections that were initiated by a "Datapipe Forwarder".
        /// Indicates that the named session has closed.
        /// </summary>
        /// <param name="s">The session being removed.</param>        
        public delegate void SessionRemoved(Session s);


        public void ReceiveConnectionNotifications(ref SessionAdded sa, ref SessionRemoved sr)
        {
            sessionAdded = sa;
            sessionRemoved = sr;
            collection.SessionNotifications(ref sessionAdded, ref sessionRemoved);
        }


        /// <summary>
        /// Attempts to determine if a given uuid (specialId) is one of the special Ids assigned to user 
        /// applications that need to have "always on" upstream tunnels.
        /// </summary>
        /// <param name="thisSessionId">The uuid number to test.</param>
        /// <returns>True if it finds a special id that matches.  False if the id is not in the special id collection.</returns>
        private bool DoesThisSessionHaveAnAlwaysAllow(string thisSessionId)
        {
            if (this.enableLogging)
                this.log.Information("specialSessionDirections.Keys.Count = " + specialSessionDirections.Keys.Count.ToString());

            if (specialSessionDirections.Keys.Count.Equals(0))
                return false;


            foreach (string spId in specialSessionDirections.Keys)
            {
                if (thisSessionId.Contains(spId))
                {                     
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// This method will cause the server thread to allow all sessions to connect, no matter if the 
        /// max connection limits have been exceeded.
        /// </summary>
        public void AlwaysAllowSessionsToConnect(string[] ifTheirIdsContainThisText)
        {
            if (ifTheirIdsContainThisText == null)
                return;

            if (ifTheirIdsContainThisText.Length == 0)
                return;

            foreach (string theName in ifTheirIdsContainThisText)
            {
                if (specialSessionDirections.TryAdd(theName, true))
                {
                    continue;
                }
            }
        }


        /// <summary>
        /// This method allows the calling client-side app to set the number of tcpclients that can 
        /// be connected to this server app.
        /// </summary>
        /// <param name="maxClients">Sets the maximum client count.  Set to zero to allow unlimited connections.</param>
        public bool SetMaximumConnectedClients(int maxClients)
        {
            if (maxClients < 0)
                return false;

            this.maxClients = maxClients;
            return true;
        }


        /// <summary>
        /// The current tcpComm server state.
        /// </summary>
        public ServerState GetServerState()
        {
            return serverState;
        }


        /// <summary>
        /// Provides a list of the currently connected session Ids.
        /// </summary>
        /// <returns>ICollection string</returns>
        public ICollection<string> GetConnectedSessionIDs()
        {
            if (collection != null)
                return collection.GetConnectedSessionIds();
            else
                return null;
        }

        
        /// <summary>
        /// Provides a list of the currently disconnected session Ids.
        /// </summary>
        /// <returns>ICollection string</returns>
        public ICollection<string> GetDisConnectedSessionIDs()
        {
            if (collection != null)
                return collection.GetDisConnectedSessionIds();
            else
                return null;
        }


        /// <summary>
        /// Tells the version of the TcpComm 
        /// </summary>
        /// <returns>string</returns>
        public static string GetVersion()
        {
            return version;
        }


        /// <summary>
        /// Gets the DateTime of the monitored connection event that occurred most recently
        /// to the id's current state.
        /// </summary>
        /// <param name="id">The id of the connection to check</param>
        /// <param name="evtTime">The time of the last, most recent connection Event</param>
        /// <returns>False if the id is not in the collection; True if it does.</returns>
        public bool GetConnectionEventTime(string id, out DateTime evtTime)
        {
            evtTime = DateTime.Now;
            if (collection != null)
            {
                ICollection<Session> connSes = collection.GetConnectedSessions();
                ICollection<Session> disConnSes = collection.GetDisConnectedSessions();

                foreach(Session s in connSes)
                {
                    if (s.SessionId.Equals(id))
                    {
                        evtTime = s.GetConnectionTime();
                        return true;
                    }
                }

                foreach (Session s in disConnSes)
                {
                    if (s.SessionId.Equals(id))
                    {
                        evtTime = s.GetDisconnectionTime();
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Provides an ICollection containing all of the current connected session objects.
        /// </summary>
        /// <param name="sessions">ICollection of Session containing all of the current sessions.</param>
        public void GetConnectedSessions(ref ICollection<Session> sessions)
        {
            sessions = collection.GetConnectedSessions();
        }


        /// <summary>
        /// Provides a direct reference to an active session running in 
        /// the server collection.  Repeated usage of this function
        /// can provide a continuously updated source of status
        /// and event information.
        /// </summary>
        /// <param name="ses">Returns the "live" session object.</param>
        /// <param name="sessionId">The sessions/clientId string.</param>
        /// <returns>Returns true if the session exists, 
        /// false if the session object was not found</returns>
        public bool GetSession(ref Session ses, string sessionId)
        {
            ICollection<Session> Sessions = collection.GetConnectedSessions();

            foreach (Session p in Sessions)
            {
                if (p.SessionId.Equals(sessionId))
                {
                    ses = p;
                    return true;
                }
            }

            return false;
        }

        private CallbackPrototype callback;
        private IPAddress ipAddress;
        private string psk;
        private TcpListener listener;
        private int port;
        private IPAddress localAddress;
        private List<IPAddress> localAddresses;
        private bool useEncryption;
        private Utilities.EventLogger log;
        private Utilities.EncryptionTools.AesEncryptor encryptor;
        private ConnectorConnectionRelease connectorConnectionRelease;
        private TunnelCreationRelease tunnelCreationRelease;
        private ConsoleConnectionRelease consoleConnectionRelease;
        private SessionAdded sessionAdded;
        private SessionRemoved sessionRemoved;
        private ServerState serverState = ServerState.Idle;
        private List<string> errorMessages = new List<string>();
        private object determineConnectionRollLock = new object();
        private SessionCollection collection = new SessionCollection();
        private bool acceptingConnections = false;
        private int maxClients = 0;
        private object maxClientsLock = new object();
        private System.Collections.Concurrent.ConcurrentDictionary<string, bool> specialSessionDirections = new ConcurrentDictionary<string, bool>();
        private List<IPAddress> whitelistedIpAddresses = new List<IPAddress>();
        private object whitelistLock = new object();

        /// <summary>
        /// Call this function just after the server object is instantiated to "turn on" event logging.
        /// </summary>
        /// <param name="applicationName">The name of the application that is using this library.  This
        /// should be a unique string; it is used to "brand" the event log entries so they don't get
        /// confused for other system events.</param>
        public void EnableLogging(string applicationName)
        {
            log = new Utilities.EventLogger(applicationName);
            this.enableLogging = true;
        }


        /// <summary>
        /// This method receives the address to functions/methods defined in the client application
        /// that will be notified when licenses used by the sessions in the 
        /// sessionCollection object are released.
        /// </summary>
        /// <param name="connRel">Client method that is told when a connector connection license is released.</param>
        /// <param name="tcr">Client method that is told when a tunnel connection license is released.</param>
        /// <param name="consRel">Client method that is told when a management console connection license is released.</param>
        public void LicensingReleases(ref ConnectorConnectionRelease connRel, ref TunnelCreationRelease tcr, ref ConsoleConnectionRelease consRel)
        {
            connectorConnectionRelease = connRel;
            tunnelCreationRelease = tcr;
            consoleConnectionRelease = consRel;
            collection.connectorConnectionRelease = connRel;
            collection.tunnelCreationRelease = tcr;
        }
        


        /// <summary>
        /// This method receives the address to functions/methods defined in the client application
        /// that will be used to control license count within the sessions in the 
        /// sessionCollection object.
        /// </summary>
        /// <param name="connReq">Client method that checks the license pool and returns true or
        /// false depending on whether a new connector connection license can be obtained at call.</param>
        /// <param name="tcr">Client method that checks the license pool and returns true or
        /// false depending on whether a new tunnel connection license can be obtained at call.</param>
        /// <param name="consReq">Client method that checks the license pool and returns true or
        /// false depending on whether a new management console connection license can be obtained at call.</param>
        public void LicensingRequests(ref ConnectorConnectionRequest connReq, ref TunnelCreationRequest tcr, ref ConsoleConnectionRequest consReq)
        {
            this.connectorConnectionRequest = connReq;
            this.tunnelCreationRequest = tcr;
            this.consoleConnectionRequest = consReq;
        }


        private bool enableLogging = false;
        private ConnectorConnectionRequest connectorConnectionRequest = delegate (string x) { return true; };
        private TunnelCreationRequest tunnelCreationRequest = delegate(string y) { return true; };
        private ConsoleConnectionRequest consoleConnectionRequest = delegate(string z) { return true; };
        

        public Server(CallbackPrototype _callback, bool _useEncryption = false, string preSharedEncryptionKey = "")
        {
            callback = _callback;            
            useEncryption = _useEncryption;
            psk = preSharedEncryptionKey;
            encryptor = Utilities.NewEncryptor(psk);
        }


        /// <summary>
        /// This function attempts to start the connection server
        /// that will wait for incomming connections.
        /// </summary>
        /// <param name="prt">The port on which to listen.</param>
        /// <returns>True if the server started successfully; false, otherwise.</returns>
        public bool Start(ushort prt)
        {
            IPAddress ip = null;
            string errM = "";
            return Start(prt, ip, ref errM);
        }

        /// <summary>
        /// This function attempts to start the connection server
        /// that will wait for incomming connections.
        /// </summary>
        /// <param name="prt">The port on which to listen.</param>
        /// <param name="errMsg">Returns an error string if the server fails to start.</param>
        /// <returns>True if the server started successfully; false, otherwise.</returns>
        public bool Start(ushort prt, ref string errMsg)
        {
            IPAddress ip = null;
            return Start(prt, ip, ref errMsg);
        }
        

        /// <summary>
        /// This function attempts to start the connection server
        /// that will wait for incomming connections.
        /// </summary>
        /// <param name="prt">The port on which to listen.</param>
        /// <param name="ipaddress">The TCP/IP address defined for the network interface.</param>
        /// <returns>True if the server started successfully; false, otherwise.</returns>
        public bool Start(ushort prt, IPAddress ipaddress)
        {
            string msg = "";
            return Start(prt, ipaddress, ref msg);
        }


        public bool Start(ushort prt, IPAddress ip, ref string errorMessage)
        {
            if (this.serverState == ServerState.Running)
            {
                errorMessage = "The server is already running.";
                return false;
            }

            serverState = ServerState.Idle;

            Thread server = new Thread(theListener);
            Utilities.GetLocalIpAddress(ref localAddresses);

            try
            {
                port = prt;
                ipAddress = ip;

                if (ipAddress == null)
                {
                    if (!Utilities.GetLocalIpAddress(ref localAddress))
                    {
                        errorMessage = "This machine does not appear to have an ip address to listen on.";
                        return false;
                    }
                    ipAddress = localAddress;
                }
                
                server.Name = "Server Listener Thread";
                server.Start();
                

            }
            catch (Exception err)
            {
                errorMessage = err.Message;
                return false;
            }

            while (serverState != ServerState.Running)
            {
                Thread.Sleep(1);
                if (serverState == ServerState.Err || serverState == ServerState.Stopped)
                {
                    if (errorMessages.Count > 0)
                        errorMessage = errorMessages[0];

                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// This method attempts to send a string to a specific session.
        /// This method will create the service stream  
        /// if it does not exist before sending the requested text.
        /// </summary>
        /// <param name="txt">The string to send.</param>
        /// <param name="sessionId">The name of the target session.</param>
        /// <param name="errMsg">The reason the send fails, if it does,
        /// otherwise this value is not altered.</param>
        /// <returns>True if the text was "sent" to the session; otherwise false.</returns>
        public bool SendText(string txt, string sessionId, ref string errMsg)
        {
            if (txt.Equals(""))
            {
                errMsg = "You can not send an empty string.";
                return false;
            }

            Session session = null;

            if (!collection.GetSession(sessionId, ref session))
            {
                errMsg = "No session with that Id found in the session collection.";
                return false;
            }

            return session.SendText(txt, ref errMsg);
        }


        /// <summary>
        /// This method attempts to send a string to a specific session and named datastream.
        /// </summary>
        /// <param name="txt">The string to send.</param>
        /// <param name="sessionId">The name of the target session.</param>
        /// <param name="streamId">The name of the target datastream within the session.</param>
        /// <param name="errMsg">The reason the send fails, if it does,
        /// otherwise this value is not altered.</param>
        /// <returns>True if the text was "sent" to the session; otherwise false.</returns>
        public bool SendText(string txt, string sessionId, string streamId, ref string errMsg)
        {
            if (txt.Equals(""))
            {
                errMsg = "You can not send an empty string.";
                return false;
            }

            Session session = null;

            if (!collection.GetSession(sessionId, ref session))
            {
                errMsg = "No session with that Id found in the session collection.";
                return false;
            }

            return session.SendText(txt, streamId, ref errMsg);
        }


        /// <summary>
        /// This method attempts to send the contents of a byte array to the partner
        /// assigned to a specific datastream object associated with the named session object.
        /// </summary>
        /// <param name="buffer">The array of bytes.</param>        
        /// <param name="sessionId">The name of the target session.</param>
        /// <param name="streamId">The name of the target datastream within the session.</param>
        /// <param name="errMsg">The reason the send fails, if it does,
        /// otherwise this value is not altered.</param>
        /// <returns>True if the contents is the array is "sent" to the session; otherwise false.</returns>
        public bool SendArray(byte[] buffer, string sessionId, string streamId, ref string errMsg)
        {
            return SendArray(buffer, buffer.Length, sessionId, streamId, ref errMsg);
        }


        /// <summary>
        /// This method attempts to send the contents of a byte array to the partner
        /// assigned to a specific datastream object associated with the named session object.
        /// </summary>
        /// <param name="buffer">The array of bytes.</param>
        /// <param name="numBytesToSend">The number of bytes out of the array to send.</param>
        /// <param name="sessionId">The name of the target session.</param>
        /// <param name="streamId">The name of the target datastream within the session.</param>
        /// <param name="errMsg">The reason the send fails, if it does,
        /// otherwise this value is not altered.</param>
        /// <returns>True if the contents is the array is "sent" to the session; otherwise false.</returns>
        public bool SendArray(byte[] buffer, int numBytesToSend, string sessionId, string streamId, ref string errMsg)
        {
            Session session = null;

            if (!collection.GetSession(sessionId, ref session))
            {
                errMsg = "No session with that Id found in the session collection.";
                return false;
            }

            return session.SendArray(buffer, numBytesToSend, streamId, ref errMsg);
        }


        
                
        private void theListener()
        {
            try
            {
                acceptingConnections = true;
                SystemNotification("Server Started.");

                listener = new TcpListener(ipAddress, port);
                listener.Start();
                StartAccept();
            }
            catch (Exception err)
            {
                errorMessages.Add(err.Message);
                serverState = ServerState.Err;
                return;
            }

            
            serverState = ServerState.Running;
        }


        private void SystemNotification(string msg)
        {
            Thread notifier = new Thread(Notify);
            notifier.Start(msg);
        }


        private void Notify(object o)
        {
            callback((string)o, null, 0, "SystemNotification");
        }


        private bool StartAccept()
        {
            try
            {
                listener.BeginAcceptTcpClient(new AsyncCallback(HandleAsyncConnection), listener);
                return true;
            }
            catch (Exception err)
            {
                errorMessages.Add("In StartAccept(): " + err.Message);
                return false;
            }
        }


        private void HandleAsyncConnection(IAsyncResult res)
        {
            if (!StartAccept()) { return; }

            if (!acceptingConnections)
                return;


            try
            {
                if (serverState != ServerState.ShuttingDown && serverState != ServerState.Stopped)
                {

                    Thread determinator = new Thread(DetermineConnectionRoll);
                    determinator.Start(listener.EndAcceptTcpClient(res));
                }
                else
                    listener.EndAcceptTcpClient(res).Close();
            }
            catch (Exception err)
            {
                errorMessages.Add("In HandleAsyncConnection(): " + err.Message);
                return;
            }
        }



        public void Close(bool Silently = false)
        {
            acceptingConnections = false;
            this.serverState = ServerState.ShuttingDown;
            listener.Stop();

            ICollection<Session> s = collection.GetConnectedSessions();
            collection.Clear();

            Thread closer = new Thread(CloseSessions);
            closer.Start(s);

            this.serverState = ServerState.Stopped;
            SystemNotification("Server Stopped.");
        }


        private void CloseSessions(object o)
        {
            ICollection<Session> sessions = (ICollection<Session>)o;
            if (sessions.Count > 0)
            {
                foreach (Session s in sessions)
                {
                    s.Close(true, true);
                }
            }
        }


        private void SessionCallbacks(string msg, byte[] buffer, int numBytesContained, string sessionId)
        {
            callback(msg, buffer, numBytesContained, sessionId);
        }
        

        private bool SendConnectingMessage(string message, ref NetworkStream stream, ref TcpClient client, ref byte[] buffer, bool closeAfter = true, bool encrypt = false, string _psk = "")
        {
            buffer = encrypt ? Utilities.CreateCmdPacket(message, true, this.encryptor, _psk) : Utilities.CreateCmdPacket(message, false, null, "");
            
            try
            {
                stream.Write(buffer, 0, buffer.Length);

                if (!closeAfter)
                    return true;

                Thread.Sleep(100);
                stream.Close();
                client.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        public bool CloseSession(string theSessionId, ref string errMsg)
        {
            Session session = null;

            if (!collection.GetSession(theSessionId, ref session))
            {
                errMsg = "The session " + theSessionId + " could not be found in the session collection.";
                return false;
            }

            session.Close(false, true);

            return true;
        }

        private bool MaxSessionsReached(bool excludeAlwaysAllowedSessions = false)
        {
            int maxSes = 0;

            lock(maxClientsLock)
                maxSes = maxClients;

            if (maxSes < 1)
                return false;

            ICollection<string> ids = collection.GetConnectedSessionIds();

            if (ids == null || ids.Count == 0)
                return false;
          

            if (excludeAlwaysAllowedSessions)
            {
                // raise the limit for any ids that are in the special collection.
                foreach (string sId in ids)
                {
                    foreach(string spId in specialSessionDirections.Keys)
                    {
                        if (sId.Contains(spId))
                        {
                            ++maxSes;
                            break;
                        }
                    }
                }
            }

            return ids.Count >= maxSes;
        }


        /// <summary>
        /// This method adds a new ip address to whitelist.  Then whenever a new
        /// ip address is detected, if the whiteList array contains any values,
        /// the inbound ip must be listed or the connection is refused.
        /// </summary>
        /// <param name="address">The ip address to add to the whitelist.</param>
        public void AddWhitelistIpAddress(IPAddress address)
        {
            lock(this.whitelistLock)
            {
                if (!this.whitelistedIpAddresses.Contains(address))
                    this.whitelistedIpAddresses.Add(address);
            }
        }


        /// <summary>
        /// This method adds a new ip address to whitelist.  Then whenever a new
        /// ip address is detected, if the whiteList array contains any values,
        /// the inbound ip must be listed or the connection is refused.
        /// </summary>
        /// <param name="addr">The ip address to add to the whitelist.</param>
        /// <param name="errMsg">If the ip string is "unsparsable", the function will return false 
        /// and this string will contain an explanation.</param>
        public bool AddWhitelistIpAddress(string addr, ref string errMsg)
        {
            IPAddress address = null; 

            try
            {
                address = IPAddress.Parse(addr);
            }
            catch(Exception parseErr)
            {
                errMsg = parseErr.Message;
                return false;
            }
                        
            lock (this.whitelistLock)
            {
                if (!this.whitelistedIpAddresses.Contains(address))
                    this.whitelistedIpAddresses.Add(address);
            }

            return true;
        }


        /// <summary>
        /// This method adds a List of new ip addresses to the whitelist that will allow
        /// connections to be established.
        /// </summary>
        /// <param name="addresses">The List of IP address to add to the whitelist.</param>
        public void AddWhitelistedAddresses(List<IPAddress> addresses)
        {
            lock (this.whitelistLock)
            {
                foreach (IPAddress address in addresses)
                {
                    if (!this.whitelistedIpAddresses.Contains(address))
                        this.whitelistedIpAddresses.Add(address);
                }
            }
        }


        /// <summary>
        /// This method removes an ip address from the server's whitelist, if it exists there.
        /// </summary>
        /// <param name="address">The address to remove.</param>
        /// <returns>True if the value was found and removed, false if the value
        /// was not found in the whitelist.</returns>
        public bool RemoveWhitelistAddress(IPAddress address)
        {
            lock (this.whitelistLock)
            {
                if (this.whitelistedIpAddresses.Contains(address))
                {
                    this.whitelistedIpAddresses.Remove(address);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// This method removes an ip address from the server's whitelist, if it exists there.
        /// </summary>
        /// <param name="addr">The address to remove.</param>
        /// <param name="errMsg">Tells why the address could not be removed.</param>
        /// <returns>True if the value was found and removed, false if the value
        /// was not found in the whitelist.</returns>
        public bool RemoveWhitelistAddress(string addr, ref string errMsg)
        {
            IPAddress address = null;

            try
            {
                address = IPAddress.Parse(addr);
            }
            catch (Exception parseErr)
            {
                errMsg = parseErr.Message;
                return false;
            }

            lock (this.whitelistLock)
            {
                if (this.whitelistedIpAddresses.Contains(address))
                {
                    this.whitelistedIpAddresses.Remove(address);
                    return true;
                }
            }

            errMsg = "Address not found in whitelist";

            return false;
        }


        /// <summary>
        /// This method removes values stored in a List of ip addresses from the whitelist.
        /// </summary>
        /// <param name="addresses">The List of IP address to remove from the whitelist.</param>
        public void RemoveWhitelistedAddresses(List<IPAddress> addresses)
        {
            lock (this.whitelistLock)
            {
                foreach (IPAddress address in addresses)
                {
                    if (this.whitelistedIpAddresses.Contains(address))
                        this.whitelistedIpAddresses.Remove(address);
                }
            }
        }


        /// <summary>
        /// Empties the whiteList array.  This will have the affect of accepting any ip
        /// address when a new connection is being determined.
        /// </summary>
        public void ClearWhitelist()
        {
            lock(this.whitelistLock)
                this.whitelistedIpAddresses.Clear();
        }


        /// <summary>
        /// This method examines an inbound connection request from 
        /// a tcpclient object to determine if it should be allowed 
        /// to continue.
        /// </summary>
        /// <param name="client">The TcpClient object used to determine
        /// the inbound ip address of the client application.</param>
        /// <returns>True if the connection is allowd to proceed.  False
        /// means the connection is refused.</returns>
        private bool VerifyConnectionAgainstWhitelist(TcpClient client)
        {
            // Whitelist is empty; all addresses are permitted
            if (this.whitelistedIpAddresses.Count == 0)
                return true;


            // Get the inbound IpAddress object        
            IPAddress remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address;

            List<IPAddress> whiteListCopy;

            foreach(IPAddress thisAddr in this.localAddresses)
            {
                if (remoteIp.Equals(thisAddr))
                    return true;
            }

            // create a temporary list that the system can iterate through in light of
            // possible changes to the whitelist
            whiteListCopy = new List<IPAddress>();

            lock (this.whitelistLock)
                whiteListCopy.AddRange(this.whitelistedIpAddresses);

            // Iterate through the whitelistCopy searching for the remote ip address
            foreach (IPAddress address in whiteListCopy)
            {
                if (address.Equals(remoteIp))
                    return true;
            }

            if (this.enableLogging)
                log.Error("Connection from " + remoteIp + " refused (IP not whitelisted).");

            // if we didn't find the ip address, the connection is refused.
            return false;
        }


        /// <summary>
        /// Provides each active session and its corresponding ip address.
        /// </summary>
        /// <returns>
        /// Dictionary [string, IPAddress]
        /// </returns>
        public Dictionary<string, IPAddress> GetCurrentSessionIPAddresses()
        {
            Dictionary<string, IPAddress> retVal = new Dictionary<string, IPAddress>();
            ICollection<Session> sessions = this.collection.GetConnectedSessions();
            IPAddress addr = null;
            string err = "";

            foreach (Session ses in sessions)
            {
                if (ses.cmdStream.GetRemoteIPAddress(ref addr, ref err))
                {
                    retVal.Add(ses.SessionId, addr);
                }
            }

            return retVal;
        }


        /// <summary>
        /// This method processes the inbound connection by reading in the initial command lines to establish the sessionId and
        /// streamId.  Then it assigns the inbound NetworkStream to the appropriate session object.
        /// </summary>
        /// <param name="o">The inbound TcpClient.</param>
        private void DetermineConnectionRoll(object o)
        {
            try
            {
                if (!this.VerifyConnectionAgainstWhitelist((TcpClient)o))
                {
                    ((TcpClient)o).Close();
                    return;
                }

                TcpClient client = (TcpClient)o;
                XmlObject x = null;
                NetworkStream ns = client.GetStream();
                string sessionId = "";
                string streamId = "";
                string roll = "";
                byte[] workBuffer = null;
                string command = "";
                string errMsg = "";
                bool encryptionMode = false;
                string remoteIpAddress = "";
                string tunnels = "";
                bool connectionLicenceGranted = false;

                remoteIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                Utilities.GetCmd(client, ref command, 6, false, "", ref encryptor, ref errMsg);

                if (!command.Equals(""))
                {
                    x = Utilities.CmdToXmlObject(command);

                    if (x.GetAttribute("", "forceencryption").Trim().Equals(""))
                        x.EditAttribute("", "forceencryption", "false");

                    roll = x.GetAttribute("", "roll");
                    sessionId = x.GetAttribute("", "Sesid");
                    streamId = x.GetAttribute("", "Strid");
                    tunnels = x.GetAttribute("", "tunnels");
                    try
                    {
                        encryptionMode = Boolean.Parse(x.GetAttribute("", "forceencryption").ToLower());
                    }
                    catch(Exception)
                    {

                    }   
                    

                    if (roll.ToLower().Equals("cmd"))
                    {
                        if (sessionId.Equals(""))
                        {
                            ns.Close();
                            client.Close();
                        }
                        else if (MaxSessionsReached(true) && !DoesThisSessionHaveAnAlwaysAllow(sessionId))
                        {
                            SendConnectingMessage("<cmd>error=The maximum number of connected sessions has been reached.</cmd>", ref ns, ref client, ref workBuffer);
                        }
                        else
                        {
                            // The inbound session requests a license to run a connector (command session only)

                            
                            connectionLicenceGranted = this.connectorConnectionRequest(sessionId);

                            if (!connectionLicenceGranted)
                                connectionLicenceGranted = DoesThisSessionHaveAnAlwaysAllow(sessionId);

                            sessionId = connectionLicenceGranted ? sessionId : "(Unlicensed)." + sessionId;

                            Session session = new Session(ref client, sessionId, "SESSION_CMD_STREAM", ref this.collection, this.SessionCallbacks, this.useEncryption, this.psk);
                            command = useEncryption ? "<cmd>dologin=true;encmode=psk</cmd>" : "<cmd>dologin=true</cmd>";

                            if (!SendConnectingMessage(command, ref ns, ref client, ref workBuffer, false, false, ""))
                            {
                                RefuseLogin(session);
                                return;
                            }


                            if (this.useEncryption)
                            {
                                command = "<cmd>encryption=test</cmd>";
                                if (!SendConnectingMessage(command, ref ns, ref client, ref workBuffer, false, true, psk))
                                {
                                    if (this.enableLogging)
                                        log.Error("We've lost connection to session: " + sessionId + " (" + remoteIpAddress + ") during connection.");

                                    RefuseLogin(session);
                                    return;
                                }

                                Utilities.GetCmd(client, ref command, 3, true, this.psk, ref encryptor, ref errMsg);
                                x = Utilities.CmdToXmlObject(command);


                                if (!x.GetAttribute("", "encryption").Equals("ok"))
                                {
                                    if (this.enableLogging)
                                        log.Information("Connection from " + remoteIpAddress + " was rejected because it was attempting to connect with an incorrect psk.");

                                    SystemMessage(sessionId + " connection failed: encryption failure.");
                                    RefuseLogin(session);
                                    return;
                                }
                            }


                            try
                            {
                                session.LicensingRequests(ref tunnelCreationRequest, ref consoleConnectionRequest);
                            }
                            catch(Exception assignLicErr)
                            {
                                if (this.enableLogging)
                                    log.Information("session.LicensingRequests failed: " + assignLicErr.Message);
                            }

                            tunnels = connectionLicenceGranted ? tunnels : "0";
                            int actualTunnels = 0;

                            try
                            {
                                actualTunnels = session.SetUsedTunnelLicenses(int.Parse(tunnels));
                            }
                            catch(Exception tLicErr)
                            {
                                if (this.enableLogging)
                                    log.Information("session.SetUsedTunnelLicenses failed. intendedTunnels = '" + tunnels + "' " + tLicErr.Message);
                            }


                            if (collection.AddSession(session))
                            {
                                session.State = Session.SessionState.Running;
                                session.cmdStream.Start();
                                session.StartConnectionMonitor();
                                session.SendCmd("cmd=loginComplete", ref errMsg);
                                SystemMessage(sessionId + " connected.");
                                if (this.enableLogging)
                                    log.Information("Connection accepted from " + sessionId + " (" + remoteIpAddress + ").");
                            }
                            else
                            {
                                session.SendCmd("cmd=loginfailed:duplicate", ref errMsg);
                                RefuseLogin(session);
                            }
                        }
                    }
                    else if (roll.ToLower().Equals("data"))
                    {
                        // Make sure the session string isn't empty.
                        // If it is, close the streams and get the hell out of this sick joint.
                        if (streamId.Equals("") || sessionId.Equals(""))
                        {
                            try
                            {
                                ns.Close();
                            }
                            catch (Exception) { }

                            try
                            {
                                client.Close();
                            }
                            catch (Exception) { }

                            return;
                        }

                        Session theSession = null;

                        if (collection.GetSession(sessionId, ref theSession))
                        {
                            Utilities.TcpStream dataStream = new Utilities.TcpStream(SessionCallbacks, ref client, streamId, sessionId, false, this.useEncryption || encryptionMode, this.psk, theSession);
                            
                            // Try to add the new datastream to the session collection.  If it already exists, close the streams and exit this connection.
                            if (!theSession.dataStreamCollection.TryAdd(streamId, dataStream))
                            {
                                command = "<cmd>error=Could not add duplicate datastream: There is a datastream with that streamid in this session's collection already.</cmd>";
                                this.SendConnectingMessage(command, ref ns, ref client, ref workBuffer);
                                return;                                
                            }

                            command = (useEncryption || encryptionMode) ? "<cmd>ds:added=" + streamId + ";encmode=psk</cmd>" : "<cmd>ds:added=" + streamId + "</cmd>";
                            SendConnectingMessage(command, ref ns, ref client, ref workBuffer, false, false, "");


                            if (useEncryption || encryptionMode)
                            {
                                command = "<cmd>encryption=test</cmd>";
                                this.SendConnectingMessage(command, ref ns, ref client, ref workBuffer, false, true, psk);


                                Utilities.GetCmd(client, ref command, 3, true, psk, ref encryptor, ref errMsg);
                                x = Utilities.CmdToXmlObject(command);


                                if (!x.GetAttribute("", "encryption").Equals("ok"))
                                {                                    
                                    dataStream.Close(false, false);
                                    theSession.dataStreamCollection.TryRemove(dataStream.StreamId, out dataStream);
                                    return;
                                }

                                dataStream.Start();
                                return;
                            }
                            
                            dataStream.Start();
                        }
                        else
                        {
                            command = "<cmd>error=Could not add datastream: Session not found.</cmd>";
                            this.SendConnectingMessage(command, ref ns, ref client, ref workBuffer);
                        }

                    }
                }
                else
                {
                    
                    try { ns.Close(); }
                    catch (Exception) { }

                    try { client.Close(); }
                    catch (Exception) { }


                    if (this.enableLogging)
                        this.log.Error("A connection attempt from " + remoteIpAddress + " was rejected because the remote machine failed to initaite the communication procedure.");
                }
            }
            catch (Exception e)
            {
                ((TcpClient)o).Close();

                if (this.enableLogging)
                    log.Error("DetermineConnectionRoll: New connection failure! :" + e.Message);
            }

        }


        // Closes a login that did not complete and gives back the licences that it was granted.
        private void RefuseLogin(Session session)
        {
            session.cmdStream.ForceClose();
            session.ReleaseLicenses();
        }


        private void SystemMessage(string msg, string id = "")
        {
            Thread msger = new Thread(InternalMessage);
            msger.Start(msg);
        }


        private void InternalMessage(object o)
        {
            callback((string)o, null, 0, "");
        }



        public class SessionCollection
        {
            private Utilities.EventLogger log = new Utilities.EventLogger("TcpComm Library");
            private ConcurrentDictionary<string, Session> collection = new ConcurrentDictionary<string, Session>();
            private DateTime lastUpdate = DateTime.Now;
            private object updateLock = new object();
            private ConcurrentDictionary<string, Session> disconnectedSessions = new ConcurrentDictionary<string, Session>();
            

            private SessionAdded sessionAdded;
            private SessionRemoved sessionRemoved;
            internal ConnectorConnectionRelease connectorConnectionRelease;
            internal TunnelCreationRelease tunnelCreationRelease;


            public void SessionNotifications(ref SessionAdded sa, ref SessionRemoved sr)
            {                
                this.sessionAdded = sa;
                this.sessionRemoved = sr;
            }


            /// <summary>
            /// This method adds a new session to the session collection and determines the last
            /// moment that the collection was changed.
            /// </summary>
            /// <param name="session">The session object to add</param>
            /// <returns>False if the session was already in the collection; true otherwise.</returns>
            public bool AddSession(Session session)
            {
                if (collection.TryAdd(session.SessionId, session))
                {
                    lock (updateLock)
                    {
                        Session s;
                        disconnectedSessions.TryRemove(session.SessionId, out s);
                        lastUpdate = DateTime.Now;
                    }

                    // Set the session connection time.
                    session.SetConnectionTime();

                    // Notify
                    ThreadPool.QueueUserWorkItem(o => this.sessionAdded?.Invoke((Session)o), session);

                    return true;
                }
                else
                    return false;
            }


            /// <summary>
            /// This method removes a session to the session collection and determines the last
            /// moment that the collection was changed.
            /// </summary>
            /// <param name="id">The sessionId of the session to remove.</param>
            /// <returns>False if the session was not in the collection; true otherwise.</returns>
            public bool RemoveSession(string id)
            {
                Session target;

                if (collection.TryRemove(id, out target))
                {

                    try
                    {
                        target.cmdStream.ForceClose();
                        target.SetDisconnectionTime();
                    }
                    catch (Exception) { }

                    lock (updateLock)
                    {
                        Session s;
                        disconnectedSessions.TryRemove(id, out s);
                        if (!id.Contains("PORT_MANAGMENT_CONSOLE") && !id.Contains("MANAGMENT_TEST_SESSION") && !id.StartsWith("(Unlicensed)"))
                            disconnectedSessions.TryAdd(id, target);

                        lastUpdate = DateTime.Now;
                    }

                    ThreadPool.QueueUserWorkItem(o => this.sessionRemoved?.Invoke((Session)o), target);

                    return true;
                }
                else
                    return false;
            }


            /// <summary>
            /// This method provides the last DateTime that the session collection was changed.
            /// </summary>
            public DateTime GetLastUpdateTime()
            {
                DateTime dt;

                lock (updateLock)
                {
                    dt = lastUpdate;
                }

                return dt;
            }


            /// <summary>
            /// This method provides a connected session from the session collection.
            /// </summary>
            /// <param name="sessionId">The id of the target session object.</param>
            /// <param name="session">The target session object (if it exists)</param>
            /// <returns>False if the session does not exist; true if it does exist.</returns>
            public bool GetSession(string sessionId, ref Session session)
            {
                return collection.TryGetValue(sessionId, out session);
            }


            /// <summary>
            /// This method provides a snapshot of the currently connected sessionIds
            /// as an ICollection [string] value.
            /// </summary>
            /// <returns>ICollection [string]</returns>
            public ICollection<string> GetConnectedSessionIds()
            {
                return collection.Keys;
            }


            /// <summary>
            /// This method provides a snapshot of the currently sessionobjects contained
            /// in session collection.
            /// </summary>
            /// <returns>ICollection [TcpComm.Server.Session]</returns>
            public ICollection<Session> GetConnectedSessions()
            {
                return collection.Values;
            }


            /// <summary>
            /// This method provides a snapshot of the ids of the sessions that have dropped a connection from the
            /// session collection - but have not timed out.
            /// </summary>
            /// <returns>List [string]</returns>
            public List<string> GetDisConnectedSessionIds()
            {
                List<string> disCon = new List<string>();

                lock (updateLock)
                {
                    disCon.AddRange(this.disconnectedSessions.Keys);
                }

                return disCon;
            }


            /// <summary>
            /// This method provides a snapshot of the sessionObjects that have dropped a connection from the
            /// session collection - but have not timed out.
            /// </summary>
            /// <returns>List [TcpComm.Server.Session]</returns>
            public List<Session> GetDisConnectedSessions()
            {
                List<Session> disCon = new List<Session>();

                lock (updateLock)
                {
                    disCon.AddRange(this.disconnectedSessions.Values);
                }

                return disCon;
            }


            public bool RemoveDisconnectedSession(string sId)
            {
                lock (updateLock)
                {
                    Session s;
                    return this.disconnectedSessions.TryRemove(sId, out s);
                }
            }


            /// <summary>
            /// Clears the contents of the session collection without
            /// trying to notify the clients.
            /// </summary>
            public void Clear()
            {
                collection.Clear();
            }
        }


        public class Session
        {
            /// <summary>
            /// Session states
            /// </summary>
            public enum SessionState
            {
                Running,
                Stopped,
                Closed,
                Closing,
                Created
            }

            private class SessionTask
            {
                public DateTime timeout;
                public Session session;
                private Thread task;
                private string errMsg;

                public string response = "";
                public string taskId = "";
                public string startupParams = "";
                public bool complete = false;
                public bool resultFlag = false;
                public string fromSession = "";


                public bool DoTask(Session _session, DateTime _timeout, ref string _errMsg)
                {
                    this.session = _session;
                    this.timeout = _timeout;
                    task = new Thread(this.bgLoop);
                    task.Start();

                    while (!this.complete)
                        Thread.Sleep(1);

                    _errMsg = this.errMsg;
                    return this.resultFlag;
                }


                private void bgLoop()
                {
                    if (!session.SendCmd(this.startupParams + ";taskid=" + taskId, ref this.errMsg))
                    {
                        this.resultFlag = false;
                        this.complete = true;
                    }
                    else
                    {
                        while (!this.complete)
                        {
                            if (DateTime.Now > this.timeout)
                            {
                                this.errMsg = "Request timed out.";
                                this.resultFlag = false;
                                this.complete = true;
                                return;
                            }

                            Thread.Sleep(1);
                        }
                    }
                }
            }

            private class UpdateSessionData
            {
                public string StreamName;
                public bool includeManagementConsoles;
            }



            public Utilities.TcpStream cmdStream;
            public SessionState State = SessionState.Created;
            public string SessionId;
            public bool accesptsPortTunnels = false;

            private bool connectionTimeSet = false;
            private DateTime connectionTime;
            private DateTime disconnectionTime;
            
            private TunnelCreationRequest tunnelCreationRequest = delegate (string y) { return true; };
            private ConsoleConnectionRequest consoleConnectionRequest = delegate (string z) { return true; };

            private SessionCollection collection;
            private CallbackPrototype ServerCallback;
            private int usedTunnelLicenses = 0;
            private object usedTunnelLicensesLock = new object();
            private bool silentShutdown = false;
            private MemoryStream datain = new MemoryStream();                        
            private bool useEncryption = false;
            private string tunnelPassword = "";
            private Utilities.TcpStream lastDataStream;
            private DateTime kaReceiveTimeout = DateTime.Now;
            private bool doSessionUpdating = false;
            public bool continueMonitoring;
            private bool monitorRunning;
            // fields for storing session specific datastreams
            public ConcurrentDictionary<string, Utilities.TcpStream> dataStreamCollection = new ConcurrentDictionary<string, Utilities.TcpStream>();
            private ConcurrentDictionary<string, SessionTask> taskCollection = new ConcurrentDictionary<string, SessionTask>();
            private ConcurrentDictionary<string, FileTransfer.Reader> fileTransferReaders = new ConcurrentDictionary<string, FileTransfer.Reader>();
            private ConcurrentDictionary<string, FileTransfer.Writer> fileTransferWriters = new ConcurrentDictionary<string, FileTransfer.Writer>();
            private object sessionRemovalLock = new object();
            private bool sessionRemoved = false;
            private object cmdLock = new object();

            /// <summary>
            /// Use this method to get a snapshot of the number of Tunnel Licenses currently used by this session.
            /// </summary>
            /// <returns>The number of tunnel licenses currently used by the cmdStream.</returns>
            public int GetUsedTunnelLicenseCount()
            {
                return this.usedTunnelLicenses;
            }


            /// <summary>
            /// Call this method when the session is first created after a
            /// successful connection.
            /// </summary>
            public void SetConnectionTime()
            {
                if (!this.connectionTimeSet)
                {
                    this.connectionTime = DateTime.Now;
                    this.connectionTimeSet = true;
                }
            }


            public DateTime GetConnectionTime()
            {
                return this.connectionTime;
            }


            /// <summary>
            /// This is the most definitive way to set the time that this session was disconnected.
            /// Make sure to call this whenever the state of the session changes from connected
            /// to a closed value.
            /// </summary>
            public void SetDisconnectionTime()
            {
                this.disconnectionTime = DateTime.Now;
            }


            /// <summary>
            /// Gets the time when this session was disconnected.
            /// </summary>
            public DateTime GetDisconnectionTime()
            {
                return this.disconnectionTime;
            }


            public int SetUsedTunnelLicenses(int tunnels)
            {
                if (this.tunnelCreationRequest == null)
                {
                    return tunnels;
                }

                int utl = 0;

                this.usedTunnelLicenses = 0;
                for (int x = 0; x < tunnels; ++x)
                {
                    if (AddUsedTunnelLicense())
                        utl = this.usedTunnelLicenses;
                }
                return utl;
            }


            /// <summary>
            /// This method contacts the license provider for the client
            /// to verify that a license is available and to increase the
            /// usedtunnelLicenses counter by one.
            /// </summary>
            /// <returns>True if the license can be assigned false otherwise.</returns>
            public bool AddUsedTunnelLicense()
            {
                if (this.tunnelCreationRequest(this.SessionId))
                {
                    this.usedTunnelLicenses++;
                    return true;
                }

                return false;
            }


            public void Close(bool Silently = false, bool notifyPartner = true)
            {
                if (this.State == Session.SessionState.Closed || this.State == Session.SessionState.Closing)
                    return;

                this.State = Session.SessionState.Closing;
                this.silentShutdown = Silently;
                this.doSessionUpdating = false;

                lock(sessionRemovalLock)
                {
                    if (this.sessionRemoved)
                        return;

                    this.sessionRemoved = true;
                }

                this.RemoveThisSession();
                this.ReleaseLicenses();

                foreach (Utilities.TcpStream data in this.dataStreamCollection.Values)
                {
                    data.Close(false, false);
                }

                this.dataStreamCollection.Clear();

                this.cmdStream.Close(notifyPartner, false);
                this.continueMonitoring = false;

                while (this.monitorRunning)
                    Thread.Sleep(1);

                this.State = Session.SessionState.Closed;
            }


            /// <summary>
            /// Tells the client application that this session's connector licence (if it had one)
            /// and its tunnel licences are free again.
            /// </summary>
            internal void ReleaseLicenses()
            {
                if (!this.SessionId.StartsWith("(Unlicensed)"))
                    collection.connectorConnectionRelease?.Invoke(collection.GetConnectedSessionIds().Count(id => !id.StartsWith("(Unlicensed)")));

                for (int held = this.usedTunnelLicenses; held > 0; --held)
                    collection.tunnelCreationRelease?.Invoke(held - 1);
            }


            /// <summary>
            /// Instructs the CmdStream to delete an existing datastream
            /// </summary>
            /// <param name="streamName">The name of the datastream (streamId)</param>
            /// <param name="errMsg">Tells the reason for an error</param>
            /// <returns>True if closed successfully; False if an error occurred</returns>
            public bool CloseDataStream(string streamName, ref string errMsg, bool Silently = false)
            {

                Utilities.TcpStream datastream = null;
                
                if (this.dataStreamCollection.TryRemove(streamName, out datastream))
                {                    
                    if (!SendCmd("cmd=closedatastream;streamname=" + streamName, ref errMsg))
                    {
                        datastream.Close(false, true);
                        return false;
                    }

                    // Start up a new thread that will close the stream.
                    new Thread(() =>
                    {
                        
                        datastream.Close(false, true);
                    }).Start();

                    return true;
                }

                errMsg = "Datastream not found in the collection.";
                return false;
            }


            public string GetTunnelPassword()
            {
                return tunnelPassword;
            }


            public void SetTunnelPassword(string newPassowrd)
            {
                tunnelPassword = newPassowrd;
            }


            public void RemoveThisSession()
            {
                collection.RemoveSession(SessionId);
                ServerCallback("Disconnected.", null, 0, SessionId);
            }


            private void ConnectionMonitor()
            {
                this.kaReceiveTimeout = DateTime.Now.AddSeconds(2); // start the keep alive timer
                this.continueMonitoring = true;
                this.monitorRunning = true;

                Thread.Sleep(1000);


                while (this.cmdStream.isRunning && this.State == SessionState.Running && this.continueMonitoring)
                {
                    if (this.kaReceiveTimeout < DateTime.Now.Subtract(new TimeSpan(0, 0, 10)))
                    {
                        break;
                    }

                    Thread.Sleep(1);
                }

                this.monitorRunning = false;
                this.Close(false,true);
            }


            public void LicensingRequests(ref TunnelCreationRequest tr, ref ConsoleConnectionRequest cr)
            {
                this.tunnelCreationRequest = tr;
                this.consoleConnectionRequest = cr;
            }


            public Session(ref TcpClient theNewClient, string Sesid, string streamid, ref SessionCollection _collection, CallbackPrototype _callback, bool _useEncryption, string _psk)
            {
                

                this.SessionId = Sesid;
                this.collection = _collection;
                this.ServerCallback = _callback;
                this.useEncryption = _useEncryption;

                this.cmdStream = new Utilities.TcpStream(StreamCallbacks, ref theNewClient, streamid, this.SessionId, true, this.useEncryption, _psk, this);

                
            }


            public void StartConnectionMonitor()
            {
                new Thread(ConnectionMonitor).Start();
            }


            private void StreamCallbacks(string msg, byte[] buffer, int numBytesContained, string sessionId)
            {
                if (msg == "cmd")
                {
                    this.CommandHandler(Utilities.BytesToString(buffer, numBytesContained, true));
                }
                else
                {
                    if (!silentShutdown)
                        ServerCallback(msg, buffer, numBytesContained, sessionId);
                }
            }


            private void SendReply()
            {
                string errMsg = "";

                SendCmd("cmd=0", ref errMsg);
            }


            private void HandleSessionListRequest(object o)
            {
                string rawCommand = (string)o;
                XmlObject theCommand = Utilities.CmdToXmlObject(rawCommand);
                string cmdMsg = "";

                Session ses = null;

                if (this.collection.GetSession(theCommand.GetAttribute("", "sessionname"), ref ses))
                {
                    ICollection<string> sessions = this.collection.GetConnectedSessionIds();
                    string response = "";

                    foreach (string sesId in sessions)
                    {
                        if (response.Equals(""))
                            response = "SessionList:" + sesId;
                        else
                            response += "\\" + sesId;
                    }

                    if (!ses.SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + response, ref cmdMsg))
                        theCommand.EditAttribute("", "cmd", cmdMsg);
                }
            }


            private void HandleRemoveDisconnectedClientRequest(object o)
            {
                string rawCommand = (string)o;
                XmlObject theCommand = Utilities.CmdToXmlObject(rawCommand);

                string sesId = theCommand.GetAttribute("", "sessionname");
                string remSesId = sesId.Contains(":::") ? Regex.Split(sesId, ":::")[1] : "";
                string cmdMsg = "";

                Session ses = null;

                List<string> sessions = new List<string>();

                Boolean result = false;

                sesId = Regex.Split(sesId, ":::")[0];

                if (this.collection.GetSession(sesId, ref ses))
                {
                    sessions = this.collection.GetDisConnectedSessionIds();

                    foreach (string sesName in sessions)
                    {
                        if (sesName.Equals(remSesId))
                        {
                            this.collection.RemoveDisconnectedSession(sesName);
                            result = true;
                        }
                    }

                    if (!ses.SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + (result ? "ok" : "fail"), ref cmdMsg))
                        theCommand.EditAttribute("", "cmd", cmdMsg);
                }
            }


            private void UpdateSessionList(object o)
            {
                // Setup variable to run check against session collection
                UpdateSessionData sInfo = (UpdateSessionData)o;
                string streamName = sInfo.StreamName;
                Boolean includeMgmtConsoles = sInfo.includeManagementConsoles;
                DateTime lastUpdateTime = DateTime.Now.Subtract(new TimeSpan(1000, 0, 0, 0));

                // Get the tcpstream to contact with changes
                Utilities.TcpStream updater = null;

                // get the outbound message
                string output = "";
                string disconnectedOutput = "";
                string lastOutput = "";
                string errMsg = "";
                string tSessionID = "";
                ICollection<Session> connSessions = null;
                List<string> backupDisconnectIds = new List<string>();

                // If this specialized stream is already running, terminate it first.
                // Then wait a second to let the old stream terminate.
                if (this.doSessionUpdating)
                {
                    this.doSessionUpdating = false;
                    Thread.Sleep(1000);
                }

                this.doSessionUpdating = true;

                while (this.State == SessionState.Running && this.doSessionUpdating)
                {
                    if (lastUpdateTime < this.collection.GetLastUpdateTime())
                    {
                        // Change has been detected, rebuild the list of sessions
                        if (dataStreamCollection.TryGetValue(streamName, out updater))
                        {
                            lastUpdateTime = this.collection.GetLastUpdateTime();
                            connSessions = this.collection.GetConnectedSessions();
                            backupDisconnectIds = this.collection.GetDisConnectedSessionIds();

                            foreach (Session thisSession in connSessions)
                            {
                                tSessionID = thisSession.SessionId;

                                if (output.Equals(""))
                                    output += includeMgmtConsoles ? tSessionID : (tSessionID.Contains("PORT_MANAGMENT_CONSOLE") ? "" : tSessionID);
                                else
                                    output += includeMgmtConsoles ? "\\" + tSessionID : (tSessionID.Contains("PORT_MANAGMENT_CONSOLE") ? "" : "\\" + tSessionID);

                                // Remove the connected session from the backup list.
                                if (backupDisconnectIds.Contains(tSessionID))
                                    backupDisconnectIds.Remove(tSessionID);
                            }

                            // Write the update to the stream when the list has changed.
                            if (!lastOutput.Equals(output) && !output.Equals(""))
                            {
                                lastOutput = output;

                                foreach (string sesId in backupDisconnectIds)
                                {
                                    if (disconnectedOutput.Equals(""))
                                        disconnectedOutput += includeMgmtConsoles ? sesId : (sesId.Contains("PORT_MANAGMENT_CONSOLE") ? "" : sesId);
                                    else
                                        disconnectedOutput += includeMgmtConsoles ? "\\" + sesId : (sesId.Contains("PORT_MANAGMENT_CONSOLE") ? "" : "\\" + sesId);
                                }

                                byte[] buffer = Utilities.StringToBytes("cmd=sessionlistupdate;" + output + ";cmd=disconnectedsessionlistupdate;" + disconnectedOutput, true);

                                if (!updater.Write(buffer, 0, buffer.Length, ref errMsg, false))
                                {
                                    break;
                                }
                            }

                            output = "";
                            disconnectedOutput = "";
                        }
                        else
                        {
                            break;
                        }
                    }

                    Thread.Sleep(10);
                }

                this.doSessionUpdating = false;
            }


            private void CommandHandler(string rawCommand)
            {
                string errMsg = "";
                XmlObject theCommand = Utilities.CmdToXmlObject(rawCommand);

                if (theCommand.GetAttribute("", "cmd").Equals("0"))
                {                    
                    this.kaReceiveTimeout = DateTime.Now;
                    new Thread(this.SendReply).Start();
                }
                else
                {                    
                    // First check for threaded, in-scope command members

                    // Request for list of sessions by name
                    if (theCommand.GetAttribute("", "cmd").Equals("getsessionlist")
                        && !theCommand.GetAttribute("", "sessionname").Equals("")
                        && !theCommand.GetAttribute("", "taskid").Equals(""))
                    {
                        new Thread(this.HandleSessionListRequest).Start(rawCommand);
                    }

                    // Remove a disconnected client from list
                    if (theCommand.GetAttribute("", "cmd").Equals("removedisconnectedclient")
                        && !theCommand.GetAttribute("", "sessionname").Equals("")
                        && !theCommand.GetAttribute("", "taskid").Equals(""))
                    {
                        new Thread(this.HandleRemoveDisconnectedClientRequest).Start(rawCommand);
                    }


                    // create a worker thread that will constantly update a datastream (specified by name in UpdateSessionData object)
                    // with the contents of the session list.
                    if (theCommand.GetAttribute("", "cmd").Equals("startsessionlistupdates")
                        && !theCommand.GetAttribute("", "streamname").Equals(""))
                    {
                        // default includemanagementconsoles to false if that attribute wasn't passed in.
                        if (theCommand.GetAttribute("", "includemanagementconsoles").Equals(""))
                            theCommand.EditAttribute("", "includemanagementconsoles", "false");

                        new Thread(this.UpdateSessionList).Start(new UpdateSessionData() { StreamName = theCommand.GetAttribute("", "streamname"), includeManagementConsoles = Boolean.Parse(theCommand.GetAttribute("", "includemanagementconsoles")) });
                    }

                    // Forward any rawCmd targeted at another session.
                    if (!theCommand.GetAttribute("", "targetclient").Equals("")
                        && !theCommand.GetAttribute("", "sessionname").Equals("")
                        && !theCommand.GetAttribute("", "taskid").Equals(""))
                    {

                        Session ses = null;

                        if (this.collection.GetSession(theCommand.GetAttribute("", "targetclient"), ref ses))
                        {
                            try
                            {

                                if (!ses.SendCmd(rawCommand.Replace("<cmd>", "").Replace("</cmd>", ""), ref errMsg))
                                {
                                    SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + errMsg, ref errMsg);
                                }
                            }
                            catch (Exception)
                            {
                                SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + errMsg, ref errMsg);
                            }
                        }
                        else
                        {
                            SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=Session not found", ref errMsg);
                        }
                    }
                    else
                    {
                        if (theCommand.GetAttribute("", "cmd").Equals("shutdown"))
                        {
                            this.collection.RemoveSession(this.SessionId);
                            new Thread(this.ShutDown).Start();
                        }

                        

                        // Is this command closing a datastream?
                        if (theCommand.GetAttribute("", "cmd").Equals("closedatastream")
                        && !theCommand.GetAttribute("", "sessionname").Equals("")
                        && !theCommand.GetAttribute("", "streamname").Equals(""))
                        {

                            // lookup the datastream and take the appropriate action.  If it doesn't exist,
                            // just drop this connection.
                            Utilities.TcpStream Target;
                            if (dataStreamCollection.TryRemove(theCommand.GetAttribute("", "streamname"), out Target))
                            {
                                if (theCommand.GetAttribute("", "silently").Equals(""))
                                    theCommand.EditAttribute("", "silently", "false");

                                if (!theCommand.GetAttribute("", "remotesessionname").Equals(""))
                                {
                                    // This was not just a control request, but also sent the name of the session that
                                    // needs to close its datastream to; formwarders send this type of packet when an 
                                    // inbound data pipe connection is refused at the destination.

                                    Target.Close(true, false);

                                    Session otherSession = null;

                                    try
                                    {
                                        if (this.collection.GetSession(theCommand.GetAttribute("", "remotesessionname"), ref otherSession))
                                        {
                                            Utilities.TcpStream otherTarget = null;

                                            if (otherSession.dataStreamCollection.TryRemove(theCommand.GetAttribute("", "streamname"), out otherTarget))
                                            {
                                                otherSession.SendCmd("cmd=closedatastream;streamname=" + theCommand.GetAttribute("", "streamname"), ref errMsg);
                                                otherTarget.Close(true, false);
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                else
                                {
                                    // This is either an auto-generated remote command to close the datastream or a 
                                    // deliberate no-warning disconnect.
                                    if (Target.paired)
                                    {
                                        // The partner session has to be notified as well.
                                        new Thread(this.CloseDataStreamPair).Start(Target);

                                    }
                                    else
                                    {
                                        Target.Close(false, bool.Parse(theCommand.GetAttribute("", "silently")));
                                    }
                                }
                            }
                        }

                        // Does this command request a relay pair connection be created?
                        if (theCommand.GetAttribute("", "cmd").Equals("createrelaypair")
                            && !theCommand.GetAttribute("", "sessionname").Equals("")
                            && !theCommand.GetAttribute("", "remotesessionname").Equals("")
                            && !theCommand.GetAttribute("", "taskid").Equals("")
                            && !theCommand.GetAttribute("", "streamname").Equals(""))
                        {
                            new Thread(this.CreateRelayPair).Start(rawCommand);
                        }


                        // This is a request for all of the files in a given directory
                        if (theCommand.GetAttribute("", "cmd").Equals("senddirectorycontents")
                            && !theCommand.GetAttribute("", "sessionname").Equals("")
                            && !theCommand.GetAttribute("", "taskid").Equals(""))
                        {
                            new Thread(this.SendDirectoryContents).Start(theCommand.GetAttribute("", "sessionname") + "//" + theCommand.GetAttribute("", "directory"));
                        }
                        // this was not one of the commands handled within this scope, send a message to the server object for production to
                        // the client and see what happens...
                        else if (!theCommand.GetAttribute("", "msg").Equals(""))
                        {
                            ServerCallback("cmdMsg:" + theCommand.GetAttribute("", "msg"), null, 0, this.SessionId);
                        }
                    }
                }
            }


            private void SendDirectoryContents(object o)
            {
                string[] inputParams = Regex.Split((string)o, "//");

                if (inputParams.Length < 2)
                    return;

                string destSessionId = inputParams[0];
                string theDirectory = inputParams[1];
                string errMsg = "";
                Session destination = null;

                // The listing goes to the requesting session, on its automatic stream.
                if (!this.collection.GetSession(destSessionId, ref destination))
                    return;

                StringBuilder s = new StringBuilder();
                s.Append("DIRECTORY_CONTENTS::");

                // get directories
                DirectoryInfo d;

                try
                {
                    d = new DirectoryInfo(theDirectory);
                }
                catch (Exception)
                {
                    s.Append("::FILES::");
                    destination.SendText(s.ToString(), ref errMsg);
                    return;
                }

                try
                {
                    DirectoryInfo[] directories = d.GetDirectories();

                    foreach (DirectoryInfo dir in directories)
                    {
                        if (s.Equals(""))
                            s.Append(dir.Name);
                        else
                        {
                            s.Append("//");
                            s.Append(dir.Name);
                        }
                    }

                }
                catch (Exception)
                {
                    s.Clear();
                    s.Append("DIRECTORY_CONTENTS::");
                }


                s.Append("::FILES::");

                // get files
                try
                {
                    FileInfo[] fi = d.GetFiles();

                    foreach (FileInfo f in fi)
                    {
                        s.Append("//");
                        s.Append(f.Name);
                        s.Append(":");
                        s.Append(f.Length.ToString());
                    }
                }
                catch (Exception)
                {

                }

                destination.SendText(s.ToString(), ref errMsg);
            }


            private void CloseDataStreamPair(object o)
            {
                try
                {

                    {
                        Utilities.TcpStream source = (Utilities.TcpStream)o;

                        Session otherSession = source.partner.session;
                        string errMsg = "";

                        if (otherSession.State == SessionState.Running)
                        {
                            otherSession.SendCmd("cmd=closedatastream;streamname=" + source.StreamId + ";silently=true;sessionname=closePair", ref errMsg);

                            Utilities.TcpStream Target = null;
                            otherSession.dataStreamCollection.TryRemove(source.StreamId, out Target);
                            source.partner.Close(false,true);
                        }

                        source.Close(false, true);
                    }
                }
                catch (Exception) { }

            }


            private void CreateRelayPair(object o)
            {
                string rawCommand = (string)o;
                XmlObject theCommand = Utilities.CmdToXmlObject(rawCommand);

                string step = "";
                string returnErr = "";
                string tempError = "";

                        
                        string sessionName = theCommand.GetAttribute("", "sessionname");
                        string remoteSessionName = theCommand.GetAttribute("", "remotesessionname");
                        
                        Session sesOne = null;
                        Session sesTwo = null;


                foreach (Session s in this.collection.GetConnectedSessions())
                {
                    if (s.SessionId.Equals(sessionName))
                    {
                        sesOne = s;
                    }

                    if (s.SessionId.Equals(remoteSessionName))
                    {
                        sesTwo = s;
                    }


                    if (sesOne != null && sesTwo != null)
                    {
                        break;
                    }
                }

                if (sesOne == null || sesTwo == null)
                {
                    if (sesOne == null)
                    {
                        SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=Session " + sessionName + " was not found in the collection.", ref returnErr);
                    }

                    if (sesTwo == null)
                    {
                        SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=Session " + remoteSessionName + " was not found in the collection.", ref returnErr);
                    }
                }
                else
                {
                    
                    try 
                    {

                        DataStreamCreator one = new DataStreamCreator(ref sesOne, theCommand.GetAttribute("", "streamname"), ref this.collection);
                        DataStreamCreator two = new DataStreamCreator(ref sesTwo, theCommand.GetAttribute("", "streamname"), ref this.collection);

                        while (!one.complete || !two.complete)
                            Thread.Sleep(1);

                        if (!one.succeeded)
                        {
                            SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + one.errorMessage, ref returnErr);
                            return;
                        }

                        if (!two.succeeded)
                        {
                            SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + two.errorMessage, ref returnErr);
                            return;
                        }
                        
                        step = "Pairing the datastreams";

                        if (!one.dataStream.CreateRelayPair(ref two.dataStream, ref returnErr))
                        {
                            SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + returnErr, ref returnErr);
                            return;
                        }
                        
                        step = "Sending the success message";
                        
                        SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=ok", ref returnErr);
                    }
                    catch (Exception err)
                    {
                        try
                        {

                            tempError = 
                                "Error thrown while creating relay pair at step: " + step + " for: " + theCommand.GetAttribute("", "sessionname") + ": " + err.Message;

                            SendCmd("cmd=taskresponse;taskid=" + theCommand.GetAttribute("", "taskid") + ";response=" + tempError, ref returnErr);
                        }
                        catch (Exception)
                        {

                        }
                    }

                }
            }


            private void ShutDown()
            {
                string tempError = "";

                SendCmd("cmd=close:ok", ref tempError);
                Thread.Sleep(500);
                this.Close(true, false);
                return;
            }


            /// <summary>
            /// Send a string over the established command stream
            /// </summary>
            /// <param name="cmd">The string to send to the remote machine</param>
            /// <param name="errMsg">Returns the reason for error if the function returns "False"</param>
            /// <returns>True if the command succeded; otherwise false.</returns>
            public bool MsgThroughCmdStream(string cmd, ref string errMsg)
            {
                // Make sure no other send is in progress.  Concurrent sends are so fun.
                lock (cmdLock)
                {
                    byte[] buffer = Utilities.StringToBytes("msg=" + cmd, true);
                    return cmdStream.Write(buffer, 0, buffer.Length, ref errMsg, false);
                }
            }



            /// <summary>
            /// Send a string over the established command stream
            /// </summary>
            /// <param name="cmd">The string to send to the remote machine</param>
            /// <param name="errMsg">Returns the reason for error if the function returns "False"</param>
            /// <returns>True if the command succeded; otherwise false.</returns>
            public bool SendCmd(string cmd, ref string errMsg)
            {
                // Make sure no other send is in progress.  Concurrent sends are so fun.
                lock (cmdLock)
                {
                    byte[] buffer = Utilities.StringToBytes(cmd, true);
                    return cmdStream.Write(buffer, 0, buffer.Length, ref errMsg, false);
                }
            }


            public bool SendText(string msg, ref string errMsg)
            {
                // This is a console stream.  To deliver text to the app they don't have
                // to have an existing datastream.  We're going to create or use an automatic
                // stream to deliver the controller's messages.
                Utilities.TcpStream distributor = null;
                // First try to get the auto stream if it exists.
                if (!this.dataStreamCollection.TryGetValue("SYSTEM_AUTO_UTILITY_STREAM", out distributor))
                {
                    // If the stream did not exist it will be attempted to be created now.
                    if (!CreateDataStream("SYSTEM_AUTO_UTILITY_STREAM", ref errMsg))
                    {
                        errMsg = "Could not find or create a stream with which to deliver this message.";
                        return false;
                    }

                    if (!this.dataStreamCollection.TryGetValue("SYSTEM_AUTO_UTILITY_STREAM", out distributor))
                    {
                        errMsg = "Could not find or create a stream with which to deliver this message.";
                        return false;
                    }
                }

                return SendText(msg, distributor.StreamId, ref errMsg);
            }


            /// <summary>
            /// Sends a string through the named stream within the session to the target console
            /// </summary>
            /// <param name="msg">The string to send</param>
            /// <param name="_streamId">The name of the stream (streamId) by which the system identifies the stream</param>
            /// <param name="errMsg">Returns a string documenting any error that occurred</param>
            /// <returns>True if the send is successful; otherwise, false.</returns>
            public bool SendText(string msg, string _streamId, ref string errMsg)
            {
                return SendArray(Utilities.StringToBytes(msg, true), _streamId, ref errMsg);
            }

            /// <summary>
            /// This method attempts to write the entire contents of the designated byte array
            /// to the remote client machine on the stream assigned in the datastream parameter.
            /// </summary>
            /// <param name="buffer">The byte array containing the data to send</param>
            /// <param name="_streamId">the name of the named datastream that will deliver the data</param>
            /// <param name="errMsg">a string that will contain an error message, if the method fails.</param>
            /// <returns>True if the send succeeds, false if an error occurs.</returns>
            public bool SendArray(byte[] buffer, string _streamId, ref string errMsg)
            {
                return SendArray(buffer, buffer.Length, _streamId, ref errMsg);
            }


            /// <summary>
            /// This method attempts to write some number of bytes from the start of the byte array to the remote client machine
            /// on the stream assigned in the datastream parameter.
            /// </summary>
            /// <param name="buffer">The byte array containing the data to send.</param>
            /// <param name="numBytesToSend">The number of bytes out of the byte array to send.</param>
            /// <param name="_streamId">The name of the named datastream that will deliver the data</param>
            /// <param name="errMsg">a string that will contain an error message, if the method fails.</param>
            /// <returns>True if the send succeeds, false if an error occurs.</returns>
            public bool SendArray(byte[] buffer, int numBytesToSend, string _streamId, ref string errMsg)
            {
                Utilities.TcpStream dataStream = null;

                if (this.lastDataStream != null && this.lastDataStream.StreamId == _streamId && this.lastDataStream.State == Utilities.TcpStream.StreamState.Connected)
                {
                    dataStream = this.lastDataStream;
                }
                else
                {
                    if (!this.dataStreamCollection.TryGetValue(_streamId, out dataStream))
                    {
                        errMsg = "DataStream not found.";
                        return false;
                    }
                    this.lastDataStream = dataStream;
                }

                if (numBytesToSend > buffer.Length)
                {
                    errMsg = "You can not send " + numBytesToSend.ToString() + " when the array only contains " + buffer.Length.ToString() + " bytes.";
                    return false;
                }

                if (dataStream.isRunning)
                {
                    if (!dataStream.Write(buffer, 0, numBytesToSend, ref errMsg, false))
                        return false;
                }
                else
                {
                    errMsg = _streamId + " is not running. No data can be sent.";
                    return false;
                }

                return true;
            }


            /// <summary>
            /// This method returns a collection of strings that contain a list of
            /// currently created datastreams on this session.  These names can then
            /// be used for look-up in the public session methods.
            /// </summary>
            /// <returns>ICollection [string]</returns>
            public ICollection<string> GetDataStreamList()
            {
                return dataStreamCollection.Keys;
            }


            /// <summary>
            /// Creates a new outbound data stream from the server side of the connection.  If the inbound attribute is set to 
            /// false at the client application then the new stream will remain "active" and continue to reconnect inbound until
            /// disconnected.  If the inbound value is set to true then the new stream will have to be re-created on the server
            /// before it can re-establish communication.  This method includes a timeout (in seconds) during which the thread
            /// called by this method will attempt to discover if the client has received the request to create the stream.
            /// </summary>
            /// <param name="streamName">The name of the datastream.</param>
            /// <param name="errMsg">If the function fails, this will contain the error message.</param>
            /// <param name="timeoutSeconds">The number of seconds that the function will wait for an acknowledgement from the client.</param>
            /// <returns>True if the function is successful, false otherwise.</returns>
            public bool CreateDataStream(string streamName, ref string errMsg, bool reCreateOnDisconnect = false, int timeoutSeconds = 10)
            {
                if (this.dataStreamCollection.Keys.Contains((streamName)))
                {
                    errMsg = "Stream already exists:" + streamName;
                    return false;
                }
                else
                {
                    string cmd = "cmd=createstream;recreate=" + reCreateOnDisconnect.ToString().ToLower() + ";streamname=" + streamName;

                    this.SendCmd(cmd, ref errMsg);


                    DateTime timeout = DateTime.Now.AddSeconds(timeoutSeconds);

                    // Now wait for the datastream to materialize within the system...or timeout to reach it's limit.
                    while (!this.dataStreamCollection.Keys.Contains(streamName) && DateTime.Now < timeout)
                    {
                        Thread.Sleep(10);
                    }

                    Utilities.TcpStream checkStream;



                    if (this.dataStreamCollection.Keys.Contains(streamName))
                    {
                        if (!this.dataStreamCollection.TryGetValue(streamName, out checkStream))
                        {
                            errMsg = "Could not retreive the new datastream from the collection.";
                            return false;
                        }

                        while (!checkStream.isRunning && checkStream.State != Utilities.TcpStream.StreamState.Closed)
                        {
                            Thread.Sleep(1);
                        }

                        if (checkStream.State == Utilities.TcpStream.StreamState.Closed)
                        {
                            errMsg = "Datastream " + streamName + " was closed before it started.";
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        errMsg = "Datastream was not created before the timeout peroid (" + timeoutSeconds.ToString() + " seconds) expired.";
                        return false;
                    }

                }
            }

            /// <summary>
            /// A class dedicated to answering the question of whether a given requested tunnel
            /// session can be opened.  This uses the same tunnelLicensing rule as the TcpStream
            /// class.  This class is useful so that spawning a seperate thread to ask the question
            /// and calculate the eventual answer will not impede forward progress of the main thread.
            /// </summary>
            private class DataStreamCreator
            {
                public bool complete = false;
                public bool succeeded = false;
                public string errorMessage = "";
                public Utilities.TcpStream dataStream = null;
                public Session session = null;

                private string sessionName = "";
                private string streamName = "";
                private SessionCollection collection = null;

                public DataStreamCreator(string _sessionName, string _streamName, ref SessionCollection _collection)
                {
                    this.sessionName = _sessionName;
                    this.streamName = _streamName;
                    this.collection = _collection;
                    new Thread(this.DoWork).Start();
                }

                public DataStreamCreator(ref Session _session, string _streamName, ref SessionCollection _collection)
                {
                    this.session = _session;
                    this.sessionName = this.session.SessionId;
                    this.streamName = _streamName;
                    this.collection = _collection;
                    new Thread(this.DoWork).Start();
                }


                private void DoWork()
                {
                    if (this.session == null)
                    {



                        if (!collection.GetSession(sessionName, ref session))
                        {
                            errorMessage = "Could not find the session (" + sessionName + ") in the session collection.";
                            succeeded = false;
                            complete = true;
                            return;
                        }
                    }

                    if (!session.CreateDataStream(streamName, ref errorMessage, true, 15))
                    {
                        if (!errorMessage.ToLower().Contains("stream already exists"))
                        {
                            errorMessage = "Could not create a new datastream in " + session.SessionId + " because of the following error: " + errorMessage + "\n\n";
                            succeeded = false;
                            complete = true;
                            return;
                        }
                    }



                    if (!session.dataStreamCollection.TryGetValue(streamName, out dataStream))
                    {
                        errorMessage = "Could not retrieve datastream " + streamName + " from the collection after creation.";
                        succeeded = false;
                        complete = true;
                    }
                    else
                    {
                        succeeded = true;
                        complete = true;
                    }
                }
            }
        }


        /// <summary>
        /// Server states
        /// </summary>
        public enum ServerState
        {
            Err = -1,
            Stopped,
            Running,
            ShuttingDown,
            Idle
        }
        

        private static string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
