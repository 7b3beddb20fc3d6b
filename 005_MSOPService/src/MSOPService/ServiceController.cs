using System;
using System.ServiceModel;
using System.Threading;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using AddInCoreAPI.Utility;

namespace MSOPService
{
    public class ServiceController
    {
        private static ServiceController _instance;
        public static ServiceController Instance()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new ServiceController();
                }

                return _instance;
            }
        }
        public ServiceController()
        {
        }

        private static readonly object _lock = new object();

        private static bool isStart = false; 
        private System.Timers.Timer worker;
        private double timeElapsed = 300d;
        private ServiceHost svh;
        private int servicePort = 8002;
        private static string serviceEndpoint = "net.tcp://127.0.0.1:{1}/BackgroundService/mex";

        public void StartServiceHost(int port)
        {
            try
            {
                if (!isStart)
                {
                    servicePort = port;

                    // Errors from opening the host are logged on that thread and never reach the
                    // catch here, so isStart becomes true even when Open fails.
                    Thread StartServiceLocalThread = new Thread(StartServiceLocal);
                    StartServiceLocalThread.IsBackground = true;
                    StartServiceLocalThread.Start();
                    // Gives the host thread time to open before the host is marked as started.
                    Thread.Sleep(1000);
                    isStart = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("StartServiceHost error port=" + port + "\n" + ex.Message);
            }
        }

        private void StartServiceLocal()
        {
            try
            {
                lock (_lock)
                {
                    svh = new ServiceHost(typeof(BackgroundService));
                    // A plain net.tcp binding without security, the same as the client's.
                    Binding binding = new NetTcpBinding(SecurityMode.None);
                    serviceEndpoint = serviceEndpoint.Replace("{1}", servicePort.ToString());
                    svh.AddServiceEndpoint(typeof(MSOPService.IBackgroundService)
                        , binding, serviceEndpoint);
                    svh.Open();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("StartServiceLocal error" + ex.Message);
            }
        }

        public void StopServiceLocal()
        {
            try
            {
                // If the host was never created, svh is null, and the resulting exception is
                // caught and logged.
                svh.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Stop MSOP error" + ex.Message);
            }
        }
    }
}
