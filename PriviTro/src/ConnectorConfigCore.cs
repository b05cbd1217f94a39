using System;
using System.Collections.Generic;

namespace PriviTro {

    /*********************************************************************************************/

    // The connector's configuration sent with "GetConnectorConfig:" (the support server mirrors this class).
    [Serializable]
    public class ConnectorConfigCore {
        public string id;
        public string ipAddresses;
        public string hostName;
        public string version;
        public Dictionary<string, string> sTunnels = new Dictionary<string, string>();
    }
}
