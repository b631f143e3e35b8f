using System;
using System.Drawing;
using System.Windows.Forms;

namespace CncMonClient
{
    /// <summary>
    /// Shown on the first run: welcomes the user and shows the new installation number.
    /// </summary>
    public class WelcomeForm : Form
    {
        public long Installation { get; set; }

        private Label lblWelcome = new Label();
        private Button btnOk = new Button();

        public WelcomeForm()
        {
            Text = "CncMon VELRENIA";
            ClientSize = new Size(360, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            lblWelcome.Location = new Point(12, 12);
            lblWelcome.Size = new Size(336, 80);
            lblWelcome.TextAlign = ContentAlignment.MiddleCenter;

            btnOk.Text = "OK";
            btnOk.Location = new Point(142, 100);
            btnOk.DialogResult = DialogResult.OK;

            Controls.Add(lblWelcome);
            Controls.Add(btnOk);
            AcceptButton = btnOk;
            // Installation is set after construction, so the text is filled when the form loads.
            Load += (sender, e) => lblWelcome.Text = "Welcome to CncMon VELRENIA!\n\nYour installation number is " + Installation;
        }
    }
}
