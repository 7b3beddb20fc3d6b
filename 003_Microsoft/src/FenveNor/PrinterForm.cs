/*
 * Shows a fixed print dialog listing the local and network printers found through WMI, with
 * settings for page range, copies, color, slides per page, order and borders. On Load the printer
 * combo is filled from PrinterList, which filters each printer through a blocklist. The page-range
 * boxes accept only digits and control keys. Controls are public fields, so the code that opens
 * the form reads the choices from them directly.
 */
namespace FenveNor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Management;
    using System.Windows.Forms;
    using AddInCoreAPI.Utility;

    public class PrinterForm : Form
    {
        private IContainer components = null;

        public PrinterForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Queries Win32_Printer on the default WMI scope; Connect throws if WMI cannot be reached,
        /// and the list is empty when no printer passes the checks.
        /// </summary>
        public static List<string> PrinterList()
        {
            List<string> list = new List<string>();
            ManagementScope scope = new ManagementScope(ManagementPath.DefaultPath);
            scope.Connect();
            SelectQuery query = new SelectQuery("SELECT * FROM Win32_Printer");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject printer in searcher.Get())
            {
                string namePrinter = printer["Name"].ToString();
                // Local printers are dropped when their name contains any BlackListPrinter entry,
                // compared case-insensitively through ToLower.
                if (Convert.ToBoolean(printer["Local"]) && !BlackListAddInChecker.Instance().BlackListPrinter.Any(s => namePrinter.ToLower().Contains(s.ToLower())))
                {
                    list.Add(namePrinter);
                }
                // Network printers use a separate list and a case-sensitive Contains. Because both
                // checks run, a printer flagged as both local and network can be added twice.
                if (Convert.ToBoolean(printer["Network"]) && !CaptureBlock.GetPrinterBlackList().Any(s => namePrinter.Contains(s)))
                {
                    list.Add(namePrinter);
                }
            }
            return list;
        }

        private void PrinterForm_Load(object sender, EventArgs e)
        {
            this.cmbPrinterName.DataSource = PrinterList();
        }

        private void txtFrom_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Digits and control keys such as Backspace pass; any other key is swallowed by
            // setting Handled.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        private void txtTo_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Copies are limited to 1 through 100000 (0x186a0) and default to 1.
        /// </summary>
        private void InitializeComponent()
        {
            this.grbPrinter = new GroupBox();
            this.cmbPrinterName = new ComboBox();
            this.lblName = new Label();
            this.grbSetting = new GroupBox();
            this.nudNumberOfCopies = new NumericUpDown();
            this.rdbOrderVertical = new RadioButton();
            this.rdbOderHorizontal = new RadioButton();
            this.cmbSildePerPage = new ComboBox();
            this.cmbColor = new ComboBox();
            this.cbFitToSilde = new CheckBox();
            this.txtTo = new TextBox();
            this.txtFrom = new TextBox();
            this.lblSlidePerPage = new Label();
            this.lblOrder = new Label();
            this.lblColor = new Label();
            this.lblNumberOfCopies = new Label();
            this.lblTo = new Label();
            this.lblFrom = new Label();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.cb_boderSlide = new CheckBox();
            this.grbPrinter.SuspendLayout();
            this.grbSetting.SuspendLayout();
            this.nudNumberOfCopies.BeginInit();
            base.SuspendLayout();
            this.grbPrinter.Controls.Add(this.cmbPrinterName);
            this.grbPrinter.Controls.Add(this.lblName);
            this.grbPrinter.Location = new Point(12, 12);
            this.grbPrinter.Name = "grbPrinter";
            this.grbPrinter.Size = new Size(0x223, 0x43);
            this.grbPrinter.TabIndex = 0;
            this.grbPrinter.TabStop = false;
            this.grbPrinter.Text = "Printer";
            this.cmbPrinterName.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbPrinterName.FormattingEnabled = true;
            this.cmbPrinterName.Location = new Point(0x51, 0x1c);
            this.cmbPrinterName.Name = "cmbPrinterName";
            this.cmbPrinterName.Size = new Size(0x100, 0x15);
            this.cmbPrinterName.TabIndex = 1;
            this.lblName.AutoSize = true;
            this.lblName.Location = new Point(0x16, 0x20);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(0x26, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Name:";
            this.grbSetting.Controls.Add(this.cb_boderSlide);
            this.grbSetting.Controls.Add(this.nudNumberOfCopies);
            this.grbSetting.Controls.Add(this.rdbOrderVertical);
            this.grbSetting.Controls.Add(this.rdbOderHorizontal);
            this.grbSetting.Controls.Add(this.cmbSildePerPage);
            this.grbSetting.Controls.Add(this.cmbColor);
            this.grbSetting.Controls.Add(this.cbFitToSilde);
            this.grbSetting.Controls.Add(this.txtTo);
            this.grbSetting.Controls.Add(this.txtFrom);
            this.grbSetting.Controls.Add(this.lblSlidePerPage);
            this.grbSetting.Controls.Add(this.lblOrder);
            this.grbSetting.Controls.Add(this.lblColor);
            this.grbSetting.Controls.Add(this.lblNumberOfCopies);
            this.grbSetting.Controls.Add(this.lblTo);
            this.grbSetting.Controls.Add(this.lblFrom);
            this.grbSetting.Location = new Point(13, 0x55);
            this.grbSetting.Name = "grbSetting";
            this.grbSetting.Size = new Size(0x222, 0xa5);
            this.grbSetting.TabIndex = 0;
            this.grbSetting.TabStop = false;
            this.grbSetting.Text = "Settings";
            this.nudNumberOfCopies.Location = new Point(0x1da, 30);
            this.nudNumberOfCopies.Maximum = new decimal(new int[] { 0x186a0, 0, 0, 0 });
            this.nudNumberOfCopies.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudNumberOfCopies.Name = "nudNumberOfCopies";
            this.nudNumberOfCopies.Size = new Size(60, 20);
            this.nudNumberOfCopies.TabIndex = 5;
            this.nudNumberOfCopies.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.rdbOrderVertical.AutoSize = true;
            this.rdbOrderVertical.Location = new Point(0x1db, 0x7c);
            this.rdbOrderVertical.Name = "rdbOrderVertical";
            this.rdbOrderVertical.Size = new Size(60, 0x11);
            this.rdbOrderVertical.TabIndex = 4;
            this.rdbOrderVertical.Text = "Vertical";
            this.rdbOrderVertical.UseVisualStyleBackColor = true;
            this.rdbOderHorizontal.AutoSize = true;
            this.rdbOderHorizontal.Checked = true;
            this.rdbOderHorizontal.Location = new Point(0x189, 0x7d);
            this.rdbOderHorizontal.Name = "rdbOderHorizontal";
            this.rdbOderHorizontal.Size = new Size(0x48, 0x11);
            this.rdbOderHorizontal.TabIndex = 4;
            this.rdbOderHorizontal.TabStop = true;
            this.rdbOderHorizontal.Text = "Horizontal";
            this.rdbOderHorizontal.UseVisualStyleBackColor = true;
            this.cmbSildePerPage.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbSildePerPage.FormattingEnabled = true;
            this.cmbSildePerPage.Location = new Point(0x77, 0x79);
            this.cmbSildePerPage.Name = "cmbSildePerPage";
            this.cmbSildePerPage.Size = new Size(120, 0x15);
            this.cmbSildePerPage.TabIndex = 1;
            this.cmbColor.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbColor.FormattingEnabled = true;
            this.cmbColor.Location = new Point(0x77, 70);
            this.cmbColor.Name = "cmbColor";
            this.cmbColor.Size = new Size(120, 0x15);
            this.cmbColor.TabIndex = 1;
            this.cbFitToSilde.AutoSize = true;
            this.cbFitToSilde.Checked = true;
            this.cbFitToSilde.CheckState = CheckState.Checked;
            this.cbFitToSilde.Location = new Point(0x156, 0x48);
            this.cbFitToSilde.Name = "cbFitToSilde";
            this.cbFitToSilde.Size = new Size(0x6a, 0x11);
            this.cbFitToSilde.TabIndex = 3;
            this.cbFitToSilde.Text = "Scale to fit paper";
            this.cbFitToSilde.UseVisualStyleBackColor = true;
            this.txtTo.Location = new Point(0xd7, 0x1b);
            this.txtTo.Name = "txtTo";
            this.txtTo.Size = new Size(0x3f, 20);
            this.txtTo.TabIndex = 0;
            this.txtTo.KeyPress += new KeyPressEventHandler(this.txtTo_KeyPress);
            this.txtFrom.Location = new Point(0x6b, 0x1c);
            this.txtFrom.Name = "txtFrom";
            this.txtFrom.Size = new Size(0x3b, 20);
            this.txtFrom.TabIndex = 0;
            this.txtFrom.Text = "1";
            this.txtFrom.KeyPress += new KeyPressEventHandler(this.txtFrom_KeyPress);
            this.lblSlidePerPage.AutoSize = true;
            this.lblSlidePerPage.Location = new Point(11, 0x7e);
            this.lblSlidePerPage.Name = "lblSlidePerPage";
            this.lblSlidePerPage.Size = new Size(0x4e, 13);
            this.lblSlidePerPage.TabIndex = 0;
            this.lblSlidePerPage.Text = "Slide per page:";
            this.lblOrder.AutoSize = true;
            this.lblOrder.Location = new Point(0x153, 0x7f);
            this.lblOrder.Name = "lblOrder";
            this.lblOrder.Size = new Size(0x24, 13);
            this.lblOrder.TabIndex = 0;
            this.lblOrder.Text = "Order:";
            this.lblColor.AutoSize = true;
            this.lblColor.Location = new Point(11, 0x4a);
            this.lblColor.Name = "lblColor";
            this.lblColor.Size = new Size(0x54, 13);
            this.lblColor.TabIndex = 0;
            this.lblColor.Text = "Color/grayscale:";
            this.lblNumberOfCopies.AutoSize = true;
            this.lblNumberOfCopies.Location = new Point(0x153, 30);
            this.lblNumberOfCopies.Name = "lblNumberOfCopies";
            this.lblNumberOfCopies.Size = new Size(0x5d, 13);
            this.lblNumberOfCopies.TabIndex = 0;
            this.lblNumberOfCopies.Text = "Number of copies:";
            this.lblTo.AutoSize = true;
            this.lblTo.Location = new Point(0xba, 0x20);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new Size(0x17, 13);
            this.lblTo.TabIndex = 0;
            this.lblTo.Text = "To:";
            this.lblFrom.AutoSize = true;
            this.lblFrom.Location = new Point(11, 0x20);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Size = new Size(0x5a, 13);
            this.lblFrom.TabIndex = 0;
            this.lblFrom.Text = "Print Pages From:";
            this.btnOk.Location = new Point(0x14c, 0x10d);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(0x4b, 0x17);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnCancel.Location = new Point(0x1ba, 0x10d);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(0x4b, 0x17);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.cb_boderSlide.AutoSize = true;
            this.cb_boderSlide.Location = new Point(0x156, 0x66);
            this.cb_boderSlide.Name = "cb_boderSlide";
            this.cb_boderSlide.Size = new Size(0x70, 0x11);
            this.cb_boderSlide.TabIndex = 6;
            this.cb_boderSlide.Text = "Print Slide Borders";
            this.cb_boderSlide.UseVisualStyleBackColor = true;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x23b, 0x130);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.btnOk);
            base.Controls.Add(this.grbSetting);
            base.Controls.Add(this.grbPrinter);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "PrinterForm";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Print";
            base.Load += new EventHandler(this.PrinterForm_Load);
            this.grbPrinter.ResumeLayout(false);
            this.grbPrinter.PerformLayout();
            this.grbSetting.ResumeLayout(false);
            this.grbSetting.PerformLayout();
            this.nudNumberOfCopies.EndInit();
            base.ResumeLayout(false);
        }

        public TextBox txtFrom;

        public ComboBox cmbSildePerPage;

        public ComboBox cmbColor;

        public CheckBox cbFitToSilde;

        public TextBox txtTo;

        public RadioButton rdbOrderVertical;

        public RadioButton rdbOderHorizontal;

        public NumericUpDown nudNumberOfCopies;

        public ComboBox cmbPrinterName;

        public GroupBox grbPrinter;

        public Button btnOk;

        public Button btnCancel;

        public Label lblName;

        public GroupBox grbSetting;

        public Label lblTo;

        public Label lblFrom;

        public Label lblSlidePerPage;

        public Label lblColor;

        public Label lblNumberOfCopies;

        public Label lblOrder;

        public CheckBox cb_boderSlide;
    }
}
