using System;
using System.Drawing;
using System.Windows.Forms;

namespace PriviTro {

    /*********************************************************************************************/

    // The small notice at the bottom right of the screen; it hides itself after `seconds`.
    public class frmNotification : Form {
        public int seconds = 4;
        private Label lbMessage = new Label { Dock = DockStyle.Fill, UseMnemonic = false, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
        private Timer timer = new Timer { Interval = 1000 };

        public frmNotification(string message) {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.SteelBlue;
            Size = new Size(300, 60);
            Controls.Add(lbMessage);
            lbMessage.Text = message;
            var screen = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(screen.Right - Width, screen.Bottom - Height);
            timer.Tick += (s, e) => { if (seconds > 0 && --seconds == 0) Hide(); };
            timer.Start();
        }

        public string Message {
            get { return lbMessage.Text; }
            set { lbMessage.Text = value; Visible = true; }
        }

        public void ShutDown() {
            timer.Stop();
            Close();
        }
    }
}
