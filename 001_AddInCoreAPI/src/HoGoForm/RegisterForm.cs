/*
 * Lays out a centred, fixed-size form with a logo, a prompt label, an e-mail box and two buttons,
 * plus two properties that DocumentManager reads and writes between steps.
 */
namespace HoGoForm
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// E-mail step of the licence dialogs. The buttons carry no DialogResult: DocumentManager
    /// attaches their Click handlers and hides the form itself once the server sends a check code
    /// or the user cancels.
    /// </summary>
    public class RegisterForm : Form
    {
        public RegisterForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only carried for DocumentManager; nothing in this form reads it.
        /// </summary>
        public string ContentId { get; set; }

        public bool IsVisible { get; set; }

        private void InitializeComponent()
        {
            this.ptbLogo = new PictureBox();
            this.lblRegisterForm = new Label();
            this.EmailAddressTxt = new TextBox();
            this.RegisterBtn = new Button();
            this.CancelBtn = new Button();
            base.SuspendLayout();
            this.ptbLogo.Location = new Point(12, 12);
            this.ptbLogo.Name = "ptbLogo";
            this.ptbLogo.Size = new Size(360, 60);
            this.ptbLogo.TabStop = false;
            this.lblRegisterForm.Location = new Point(12, 84);
            this.lblRegisterForm.Name = "lblRegisterForm";
            this.lblRegisterForm.Size = new Size(360, 20);
            this.lblRegisterForm.Text = "Please enter your E-mail address";
            this.EmailAddressTxt.Location = new Point(12, 108);
            this.EmailAddressTxt.Name = "EmailAddressTxt";
            this.EmailAddressTxt.Size = new Size(360, 20);
            this.EmailAddressTxt.TabIndex = 0;
            this.RegisterBtn.Location = new Point(216, 140);
            this.RegisterBtn.Name = "RegisterBtn";
            this.RegisterBtn.Size = new Size(75, 23);
            this.RegisterBtn.TabIndex = 1;
            this.RegisterBtn.Text = "Register";
            this.CancelBtn.Location = new Point(297, 140);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "Cancel";
            base.AcceptButton = this.RegisterBtn;
            base.ClientSize = new Size(384, 175);
            base.Controls.Add(this.ptbLogo);
            base.Controls.Add(this.lblRegisterForm);
            base.Controls.Add(this.EmailAddressTxt);
            base.Controls.Add(this.RegisterBtn);
            base.Controls.Add(this.CancelBtn);
            base.ControlBox = false;
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Name = "RegisterForm";
            base.StartPosition = FormStartPosition.CenterScreen;
            base.VisibleChanged += new EventHandler((sender, e) => this.IsVisible = base.Visible);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public PictureBox ptbLogo;

        public Label lblRegisterForm;

        public TextBox EmailAddressTxt;

        public Button RegisterBtn;

        public Button CancelBtn;
    }
}
