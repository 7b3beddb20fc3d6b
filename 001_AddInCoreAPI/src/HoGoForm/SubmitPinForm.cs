/*
 * Lays out a centred, fixed-size form with a logo, a prompt, a PIN box and three buttons, plus
 * state properties filled in by DocumentManager.
 */
namespace HoGoForm
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// PIN step of the licence dialogs. The buttons carry no DialogResult: DocumentManager attaches
    /// their Click handlers, sets IsBack and hides the form itself, so a wrong PIN leaves it open.
    /// </summary>
    public class SubmitPinForm : Form
    {
        public SubmitPinForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Only carried for DocumentManager; the form never reads it.
        /// </summary>
        public string CheckCode { get; set; }

        public string ContentId { get; set; }

        public bool IsVisible { get; set; }

        /// <summary>
        /// Set by the attached Back handler so the caller can tell Back from Cancel.
        /// </summary>
        public bool IsBack { get; set; }

        private void InitializeComponent()
        {
            this.ptbLogo = new PictureBox();
            this.lblPinForm = new Label();
            this.PinCodeTxt = new TextBox();
            this.BackBtn = new Button();
            this.SubmitBtn = new Button();
            this.CancelBtn = new Button();
            base.SuspendLayout();
            this.ptbLogo.Location = new Point(12, 12);
            this.ptbLogo.Name = "ptbLogo";
            this.ptbLogo.Size = new Size(360, 60);
            this.ptbLogo.TabStop = false;
            this.lblPinForm.Location = new Point(12, 78);
            this.lblPinForm.Name = "lblPinForm";
            this.lblPinForm.Size = new Size(360, 26);
            this.lblPinForm.Text = "Please enter the PIN code that was just sent to your E-mail address";
            this.PinCodeTxt.Location = new Point(12, 108);
            this.PinCodeTxt.Name = "PinCodeTxt";
            this.PinCodeTxt.Size = new Size(360, 20);
            this.PinCodeTxt.TabIndex = 0;
            this.BackBtn.Location = new Point(135, 140);
            this.BackBtn.Name = "BackBtn";
            this.BackBtn.Size = new Size(75, 23);
            this.BackBtn.TabIndex = 3;
            this.BackBtn.Text = "Back";
            this.SubmitBtn.Location = new Point(216, 140);
            this.SubmitBtn.Name = "SubmitBtn";
            this.SubmitBtn.Size = new Size(75, 23);
            this.SubmitBtn.TabIndex = 1;
            this.SubmitBtn.Text = "Submit";
            this.CancelBtn.Location = new Point(297, 140);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "Cancel";
            base.AcceptButton = this.SubmitBtn;
            base.ClientSize = new Size(384, 175);
            base.Controls.Add(this.ptbLogo);
            base.Controls.Add(this.lblPinForm);
            base.Controls.Add(this.PinCodeTxt);
            base.Controls.Add(this.BackBtn);
            base.Controls.Add(this.SubmitBtn);
            base.Controls.Add(this.CancelBtn);
            base.ControlBox = false;
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Name = "SubmitPinForm";
            base.StartPosition = FormStartPosition.CenterScreen;
            base.VisibleChanged += new EventHandler((sender, e) => this.IsVisible = base.Visible);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public PictureBox ptbLogo;

        public Label lblPinForm;

        public TextBox PinCodeTxt;

        public Button BackBtn;

        public Button SubmitBtn;

        public Button CancelBtn;
    }
}
