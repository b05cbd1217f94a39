using System;
using System.Drawing;
using System.Windows.Forms;

namespace PriviTro {

    /*********************************************************************************************/

    // The notice that a support engineer is logged in to this PC, or that the session is ending.
    public class LoginNotifyer : Form {
        private string engineerName;
        private Label lbMessage = new Label { Dock = DockStyle.Fill, UseMnemonic = false, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };

        public LoginNotifyer(string engineerName) {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.SteelBlue;
            Size = new Size(400, 60);
            Controls.Add(lbMessage);
            EngineerName = engineerName;
            var screen = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top);
        }

        public string EngineerName {
            get { return engineerName; }
            set { engineerName = value; Message = value + " is logged in to this PC."; }
        }

        public string Message {
            get { return lbMessage.Text; }
            set { lbMessage.Text = value; }
        }

        public void SetToCenterScreen() {
            var screen = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
        }
    }
}
