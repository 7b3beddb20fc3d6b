/*
 * Lays out a small logo-and-label box with no close control and no taskbar entry.
 */
namespace HoGoForm
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// "Please wait" box. DocumentManager shows it with ShowDialog on a worker task and hides it
    /// with Invoke(Hide); IsVisible follows the form's visibility and is also set by the caller.
    /// </summary>
    public class WaitingDialog : Form
    {
        public WaitingDialog()
        {
            this.InitializeComponent();
        }

        public bool IsVisible { get; set; }

        private void InitializeComponent()
        {
            this.ptbLogo = new PictureBox();
            this.lblPleaseWait = new Label();
            base.SuspendLayout();
            this.ptbLogo.Location = new Point(12, 12);
            this.ptbLogo.Name = "ptbLogo";
            this.ptbLogo.Size = new Size(260, 60);
            this.ptbLogo.TabStop = false;
            this.lblPleaseWait.Location = new Point(12, 84);
            this.lblPleaseWait.Name = "lblPleaseWait";
            this.lblPleaseWait.Size = new Size(260, 20);
            this.lblPleaseWait.Text = "Please wait…";
            this.lblPleaseWait.TextAlign = ContentAlignment.MiddleCenter;
            base.ClientSize = new Size(284, 116);
            base.Controls.Add(this.ptbLogo);
            base.Controls.Add(this.lblPleaseWait);
            base.ControlBox = false;
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Name = "WaitingDialog";
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            base.VisibleChanged += new EventHandler((sender, e) => this.IsVisible = base.Visible);
            base.ResumeLayout(false);
        }

        public PictureBox ptbLogo;

        public Label lblPleaseWait;
    }
}
