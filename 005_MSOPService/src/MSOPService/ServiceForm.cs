using System;
using System.Windows.Forms;

namespace MSOPService
{
    /// <summary>
    /// Hidden main form of the helper. It hosts the WCF endpoint on the port given at start and
    /// closes the host when the form closes.
    /// </summary>
    public class ServiceForm : Form
    {
        public ServiceForm(int port)
        {
            this.Text = "MSOPService";
            this.ShowInTaskbar = false;
            this.FormClosed += ServiceForm_FormClosed;
            ServiceController.Instance().StartServiceHost(port);
        }

        /// <summary>
        /// The window is created but never shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        private void ServiceForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            ServiceController.Instance().StopServiceLocal();
        }
    }
}
