// Stand-in for the support engineer's server/console, the other end of the support utility (PriviTro).
// A TcpComm server (default 127.0.0.1:12113) that prints connections and what arrives, sends the engineer's
// requests typed on stdin to the connected support utility as RequestHandler conversations over a data stream
// named "engineer", prints each reply and answers the utility's chat with ok.
//   mono SupportServer.exe [address [port]]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TcpComm;
using Tools;

namespace SupportServer
{
    // Mirrors of the utility's reply types. RequestHandler.TypeConvertor drops the first namespace token of
    // "PriviTro.FrmMain+PCInfo" and "PriviTro.ConnectorConfigCore" and finds these as "SupportServer.<rest>".
    public class FrmMain
    {
        [Serializable]
        public class PCInfo
        {
            public List<string> addresses;
            public string MachineName;
            public string wanIpAddress;
        }
    }

    [Serializable]
    public class ConnectorConfigCore
    {
        public string id;
        public string ipAddresses;
        public string hostName;
        public string version;
        public Dictionary<string, string> sTunnels = new Dictionary<string, string>();
    }

    public class Program
    {
        const string StreamName = "engineer";
        static readonly string[] RequestTags = { "Support Engineer Name", "Chat Text", "Send PCInfo", "ver:", "GetConnectorConfig:",
            "newlocationid:", "updateconfig:", "beginremotecontrol", "shutdown" };
        static Server server;
        static RequestHandler reqhandler = new RequestHandler();
        static string namedSession = "";

        public static int Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)12113;
            string errMsg = "";

            server = new Server(ServerCallback);
            Server.SessionAdded sa = s => Console.WriteLine("Session added: " + s.SessionId);
            Server.SessionRemoved sr = s => Console.WriteLine("Session removed: " + s.SessionId);
            server.ReceiveConnectionNotifications(ref sa, ref sr);
            if (!server.Start(port, address, ref errMsg))
            {
                Console.WriteLine("Could not start the support server on " + address + ":" + port + ": " + errMsg);
                return 1;
            }
            Console.WriteLine("Support server on " + address + ":" + port + ". Commands (one a line): Support Engineer Name <name> | Chat Text <text> | "
                + "Send PCInfo | ver: | GetConnectorConfig: | newlocationid: <id> | updateconfig: <data> | beginremotecontrol | shutdown | "
                + "sendtunnellist: | use <session id> (empty: the most recently connected) | quit");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Command(line.Trim());
            }
            server.Close();
            return 0;
        }

        static void Command(string line)
        {
            string errMsg = "";

            if (line == "")
                return;
            if (line == "use" || line.StartsWith("use "))
            {
                namedSession = line.Substring(3).Trim();
                Console.WriteLine("Requests go to " + (namedSession == "" ? "the most recently connected session." : namedSession + "."));
                return;
            }

            string tag = line.StartsWith("sendtunnellist:") ? "sendtunnellist:" : RequestTags.FirstOrDefault(t => line.StartsWith(t));
            if (tag == null)
            {
                Console.WriteLine("Unknown command: " + line);
                return;
            }

            Server.Session session = null;
            if (namedSession != "")
                server.GetSession(ref session, namedSession);
            else
            {
                ICollection<Server.Session> sessions = null;
                server.GetConnectedSessions(ref sessions);
                session = sessions.OrderBy(s => s.GetConnectionTime()).LastOrDefault();
            }
            if (session == null)
            {
                Console.WriteLine("No support utility connected" + (namedSession == "" ? "." : " as " + namedSession + "."));
                return;
            }
            string sessionId = session.SessionId;
            if (!session.GetDataStreamList().Contains(StreamName) && !session.CreateDataStream(StreamName, ref errMsg))
            {
                Console.WriteLine("Could not create the data stream to " + sessionId + ": " + errMsg);
                return;
            }

            bool sent;
            if (tag == "sendtunnellist:")
            {
                sent = server.SendText(tag, sessionId, StreamName, ref errMsg);
            }
            else
            {
                string query = line.Substring(tag.Length).Trim();
                byte[] request = reqhandler.CreateConversation(query, tag, (reply, complete) =>
                    Console.WriteLine(sessionId + ": reply to " + tag + ": " + Describe(reply)));
                sent = server.SendArray(request, sessionId, StreamName, ref errMsg);
            }
            Console.WriteLine(sent ? "Sent " + tag + " to " + sessionId + "." : "Could not send " + tag + " to " + sessionId + ": " + errMsg);
        }

        static void ServerCallback(string tag, byte[] buffer, int numBytesContained, string sessionId)
        {
            string errMsg = "";
            RequestHandler.Request req;

            if (tag != "data")
            {
                Console.WriteLine(sessionId == "" || sessionId == "SystemNotification" ? tag : sessionId + ": " + tag);
                return;
            }
            if (!RequestHandler.IsRequest(buffer, numBytesContained, out req))
            {
                Console.WriteLine(sessionId + ": " + Utilities.BytesToString(buffer, numBytesContained, true));
            }
            else if (req.GetState() == RequestHandler.Request.State.Complete)
            {
                if (!reqhandler.UpdateConversation(buffer, numBytesContained, out errMsg))
                    Console.WriteLine(sessionId + ": reply to an unknown " + req.tag + " conversation: " + Describe(req.reply) + " " + errMsg);
            }
            else if (req.tag == "Chat Text")
            {
                // The data arrives as "<session id>\<stream id>"; the ok goes back on the same stream.
                int split = sessionId.LastIndexOf('\\');
                Console.WriteLine(sessionId + ": chat: " + req.query);
                if (!server.SendArray(reqhandler.CreateReply(req, "ok", true), sessionId.Substring(0, split), sessionId.Substring(split + 1), ref errMsg))
                    Console.WriteLine("Could not answer the chat: " + errMsg);
            }
            else
            {
                Console.WriteLine(sessionId + ": request " + req.tag + ": " + req.query);
            }
        }

        static string Describe(object reply)
        {
            FrmMain.PCInfo pcInfo = reply as FrmMain.PCInfo;
            ConnectorConfigCore cfg = reply as ConnectorConfigCore;

            if (pcInfo != null)
                return "PCInfo MachineName=" + pcInfo.MachineName + " wanIpAddress=" + pcInfo.wanIpAddress
                    + " addresses=" + string.Join(",", pcInfo.addresses ?? new List<string>());
            if (cfg != null)
                return "ConnectorConfigCore id=" + cfg.id + " ipAddresses=" + cfg.ipAddresses + " hostName=" + cfg.hostName + " version=" + cfg.version
                    + " sTunnels=" + string.Join(";", cfg.sTunnels.Select(t => t.Key + "=" + t.Value));
            return reply == null ? "(nothing)" : reply.ToString();
        }
    }
}
