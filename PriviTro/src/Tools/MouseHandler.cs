using System.Drawing;
using System.Windows.Forms;

namespace Tools {

    /*********************************************************************************************/

    // Moves a borderless form with the mouse while the left button is held.
    public class MouseHandler {
        private Form form;
        private Point offset;
        private Timer timer = new Timer { Interval = 15 };

        public MouseHandler(Form form) {
            this.form = form;
            timer.Tick += (s, e) => {
                if ((Control.MouseButtons & MouseButtons.Left) == 0) StopDragging();
                else form.Location = new Point(Cursor.Position.X - offset.X, Cursor.Position.Y - offset.Y);
            };
        }

        public void StartDragging() {
            offset = new Point(Cursor.Position.X - form.Left, Cursor.Position.Y - form.Top);
            timer.Start();
        }

        public void StopDragging() {
            timer.Stop();
        }
    }
}
