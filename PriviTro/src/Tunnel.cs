namespace PriviTro {

    /*********************************************************************************************/

    // A port tunnel as FrmMain lists it; nothing creates one yet.
    public class Tunnel {
        public string name = "";
        private bool running, enabled, listening;

        public string GetRawTunnelId() {
            return name;
        }

        public void SetState(bool running, bool enabled, bool listening) {
            this.running = running; this.enabled = enabled; this.listening = listening;
        }

        public string GetIniEntry() {
            return "<name>" + name + "</name>";
        }
    }
}
