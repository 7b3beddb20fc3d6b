/*
 * Lays out a centred, fixed-size dialog with a logo, a path box, Browse, Copy and Cancel.
 */
namespace HoGoForm
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks where to write the unlocked copy. ShowDialog answers Yes for Copy and Cancel for
    /// Cancel; Browse only lets DocumentManager's handler change txtBrowserFile and leaves the
    /// dialog open.
    /// </summary>
    public class UnlockConfirmingDialog : Form
    {
        public UnlockConfirmingDialog()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.ptbLogo = new PictureBox();
            this.txtBrowserFile = new TextBox();
            this.BrowserBtn = new Button();
            this.CopyBtn = new Button();
            this.CancelBtn = new Button();
            base.SuspendLayout();
            this.ptbLogo.Location = new Point(12, 12);
            this.ptbLogo.Name = "ptbLogo";
            this.ptbLogo.Size = new Size(440, 60);
            this.ptbLogo.TabStop = false;
            this.txtBrowserFile.Location = new Point(12, 86);
            this.txtBrowserFile.Name = "txtBrowserFile";
            this.txtBrowserFile.Size = new Size(359, 20);
            this.txtBrowserFile.TabIndex = 0;
            this.BrowserBtn.Location = new Point(377, 84);
            this.BrowserBtn.Name = "BrowserBtn";
            this.BrowserBtn.Size = new Size(75, 23);
            this.BrowserBtn.TabIndex = 1;
            this.BrowserBtn.Text = "Browse";
            this.CopyBtn.DialogResult = DialogResult.Yes;
            this.CopyBtn.Location = new Point(296, 120);
            this.CopyBtn.Name = "CopyBtn";
            this.CopyBtn.Size = new Size(75, 23);
            this.CopyBtn.TabIndex = 2;
            this.CopyBtn.Text = "Copy";
            this.CancelBtn.DialogResult = DialogResult.Cancel;
            this.CancelBtn.Location = new Point(377, 120);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 3;
            this.CancelBtn.Text = "Cancel";
            base.CancelButton = this.CancelBtn;
            base.ClientSize = new Size(464, 155);
            base.Controls.Add(this.ptbLogo);
            base.Controls.Add(this.txtBrowserFile);
            base.Controls.Add(this.BrowserBtn);
            base.Controls.Add(this.CopyBtn);
            base.Controls.Add(this.CancelBtn);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "UnlockConfirmingDialog";
            base.StartPosition = FormStartPosition.CenterScreen;
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public PictureBox ptbLogo;

        public TextBox txtBrowserFile;

        public Button BrowserBtn;

        public Button CopyBtn;

        public Button CancelBtn;
    }
}
