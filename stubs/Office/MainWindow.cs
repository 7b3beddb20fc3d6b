// Office stand-in: the application's main window. It is hidden; its handle is the Hwnd Office
// hands out, and it runs the object model calls made from other threads on the thread that created
// the application, as COM marshals calls into Office's main thread.
namespace Microsoft.Office.StandIn
{
    using System;
    using System.Windows.Forms;

    internal class OfficeMainWindow : Form
    {
        public OfficeMainWindow(string caption)
        {
            Text = caption;
            ShowInTaskbar = false;
            CreateHandle();
        }

        public void Call(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
