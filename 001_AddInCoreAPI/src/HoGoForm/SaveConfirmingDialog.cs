/*
 * Lays out the same dialog as the don't-save question without a Don't Save button, so Save and
 * Share sits further right.
 */
namespace HoGoForm
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks where and how to save a protected document. ShowDialog answers OK for Save and Share,
    /// Yes for Save and Cancel for Cancel; Browse only lets DocumentManager's handler change
    /// txtBrowserFile and leaves the dialog open.
    /// </summary>
    public class SaveConfirmingDialog : Form
    {
        public SaveConfirmingDialog()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.ptbLogo = new PictureBox();
            this.txtBrowserFile = new TextBox();
            this.BrowserBtn = new Button();
            this.SaveForShareBtn = new Button();
            this.SaveBtn = new Button();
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
            this.SaveForShareBtn.DialogResult = DialogResult.OK;
            this.SaveForShareBtn.Location = new Point(171, 120);
            this.SaveForShareBtn.Name = "SaveForShareBtn";
            this.SaveForShareBtn.Size = new Size(119, 23);
            this.SaveForShareBtn.TabIndex = 2;
            this.SaveForShareBtn.Text = "Save and Share";
            this.SaveBtn.DialogResult = DialogResult.Yes;
            this.SaveBtn.Location = new Point(296, 120);
            this.SaveBtn.Name = "SaveBtn";
            this.SaveBtn.Size = new Size(75, 23);
            this.SaveBtn.TabIndex = 3;
            this.SaveBtn.Text = "Save";
            this.CancelBtn.DialogResult = DialogResult.Cancel;
            this.CancelBtn.Location = new Point(377, 120);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 4;
            this.CancelBtn.Text = "Cancel";
            base.CancelButton = this.CancelBtn;
            base.ClientSize = new Size(464, 155);
            base.Controls.Add(this.ptbLogo);
            base.Controls.Add(this.txtBrowserFile);
            base.Controls.Add(this.BrowserBtn);
            base.Controls.Add(this.SaveForShareBtn);
            base.Controls.Add(this.SaveBtn);
            base.Controls.Add(this.CancelBtn);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "SaveConfirmingDialog";
            base.StartPosition = FormStartPosition.CenterScreen;
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public PictureBox ptbLogo;

        public TextBox txtBrowserFile;

        public Button BrowserBtn;

        public Button SaveForShareBtn;

        public Button SaveBtn;

        public Button CancelBtn;
    }
}
