/*
 * Launches and supervises a separate background service process that listens on a loopback TCP
 * port, and sends it commands over WCF net.tcp channels. StartUpMSOPService either reuses a
 * running process or launches one on a fresh free port. It records that port in the shared
 * settings file through TCPPortInfo, then waits for the process and starts the ping loop. Command
 * methods other than the ping get a new channel from CreateChannelService, which re-reads the
 * recorded port, and close it after one call. IsStartMSOPService is shared by callers and worker
 * threads: WaitServiceStartUp sets it, the stop thread clears it, and both monitoring loops idle
 * while it is false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;

namespace AddInCoreAPI.Utility
{
    /// <summary>
    /// One shared client per process; every member works on the same flags and worker threads, so
    /// callers go through Instance().
    /// </summary>
    public class MSOPServiceClient
    {
        private static MSOPServiceClient _instance = null;
        /// <summary>
        /// True only after WaitServiceStartUp has seen the service process, and cleared by the stop
        /// thread; it gates the stop path, the clipboard stop and both loops, and is read and
        /// written from several threads without a lock.
        /// </summary>
        public bool IsStartMSOPService = false;
        /// <summary>
        /// Set by the drag-and-drop start thread after its commands were sent, even when a send
        /// failed and was only logged; cleared by the stop thread.
        /// </summary>
        public bool IsStartDragAndDrop = false;
        /// <summary>
        /// Set by PingDragAndDropForm once its loop thread has started.
        /// </summary>
        public bool IsStartPingDragAndDrop = false;
        /// <summary>
        /// True after a clipboard-block start for exactly "xlsx" went through, false after the
        /// matching stop.
        /// </summary>
        public bool IsStartMonitoringClipboardExcel = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// Made from serviceEndpointFormat, its "{1}" placeholder replaced with tcpPort, each time a
        /// channel or ping is made.
        /// </summary>
        private static string serviceEndpoint = "net.tcp://127.0.0.1:{1}/BackgroundService/mex";
        /// <summary>
        /// Kept apart from serviceEndpoint because that field is overwritten with a filled-in
        /// address; replacing in it a second time would find no "{1}" and keep the old port.
        /// </summary>
        private static readonly string serviceEndpointFormat = serviceEndpoint;
        /// <summary>
        /// Starts at 8002 and is overwritten by the recorded port in StartUpMSOPService and
        /// CreateChannelService, or by a new free port when a service is launched. PingService uses
        /// whatever value it last held and does not re-read the file.
        /// </summary>
        private static int tcpPort = 8002;
        /// <summary>
        /// Created once by Ping and never reset, so a single background loop serves the whole
        /// process lifetime.
        /// </summary>
        private System.Threading.Thread PingWorker = null;
        /// <summary>
        /// Replaced by each PingDragAndDropForm call; StopUpMSOPService waits briefly on the newest
        /// one.
        /// </summary>
        private System.Threading.Thread PingDragAndDropWorker = null;

        private MSOPServiceClient()
        {
        }

        public static MSOPServiceClient Instance()
        {
            // The lock keeps two threads that call at the same moment, the first time, from making
            // two instances.
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new MSOPServiceClient();
                }
                return _instance;
            }
        }


        /// <summary>
        /// Returns at once; the work runs on a new foreground thread. The guard only blocks calls
        /// made after WaitServiceStartUp has set the flag.
        /// </summary>
        public void StartUpMSOPService(DocumentType type)
        {
            if (!IsStartMSOPService)
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        String AppData = Util.GetTempFolderPath();
                        String MSOPServicePath = String.Format(@"{0}\HoGoAddIn.2.02\{1}", AppData, "MSOPService.exe");
                        // Reads the port any running service was started with, so the ping and the
                        // channels reach an existing service.
                        tcpPort = TCPPortInfo.Instance().GetTCpPort();
                        // A service is judged running by process name alone, so a process started
                        // by another add-in instance is reused rather than launched again.
                        if (!CheckMSOPServiceStatus())
                        {
                            // Binding a probe listener to port 0 lets the system choose a free
                            // port, which is then handed to the new process as its only
                            // command-line argument.
                            tcpPort = GetRandomUnusedPort();
                            System.Diagnostics.Process.Start(MSOPServicePath, tcpPort.ToString());

                            //re-write tcp port info
                            TCPPort info = TCPPortInfo.Instance().ReadInfo();
                            // ReadInfo gives null when the lock is busy or the XML is unreadable;
                            // a fresh record then replaces it, which sets the capture-block count
                            // to 0. Otherwise the stored count is kept and only the port changes.
                            if (info == null)
                            {
                                info = new TCPPort();
                            }
                            info.Port = tcpPort;
                            bool result = TCPPortInfo.Instance().WriteInfo(info);
                            // The write is retried every 3 ms with no limit, since the channels
                            // and other add-in processes read the recorded port; WriteInfo fails
                            // while the file lock cannot be taken.
                            while (!result)
                            {
                                Thread.Sleep(3);
                                Logging.Instance.Info("StartUpMSOPService UPDATE TCPPortInfo, result=" + result);
                                result = TCPPortInfo.Instance().WriteInfo(info);
                            }
                            Logging.Instance.Info("Call Start MSOP service complete from Add-In => new session type=" + type);
                        }
                        else
                        {
                            Logging.Instance.Info("Call Start MSOP service complete from Add-In => exist session type=" + type);
                        }

                        Logging.Instance.Info("StartUpMSOPService port=" + tcpPort);
                    }
                    catch (Exception ex)
                    {
                        Logging.Instance.Error("MSOPServiceClient_StartUpMSOPService Exception", ex);
                    }
                    // Runs even after an exception above. The 2 s pause gives a freshly launched
                    // process time to appear before WaitServiceStartUp polls for it.
                    Thread.Sleep(2000);
                    // Blocks until the process exists and sets IsStartMSOPService, which wakes the
                    // ping loop that Ping starts next.
                    WaitServiceStartUp();
                    Ping();
                });
                thread.Start();
            }
        }

        //Notes: when call this function => shut down MSOP Service is completely
        public void StopUpMSOPService(DocumentType type)
        {
            // Does nothing unless the service is marked started, so a second stop before a new
            // start returns at once.
            if (IsStartMSOPService)
            {
                try
                {
                    Logging.Instance.Info("StopUpMSOPService type=" + type);
                    // Join(10) blocks the caller at most 10 ms on each ping thread, and only for
                    // DocumentType.PowerPoint stops; the loops keep running and go idle once the
                    // flag is cleared.
                    if (PingWorker != null && DocumentType.PowerPoint == type)
                    {
                        PingWorker.Join(10);
                    }

                    if (PingDragAndDropWorker != null && DocumentType.PowerPoint == type)
                    {
                        PingDragAndDropWorker.Join(10);
                    }

                    AutoResetEvent synchronizeEvent = new AutoResetEvent(false);
                    // The kill runs on its own thread, but the caller Joins it, so
                    // StopUpMSOPService returns only after the process check, any kill and the
                    // flag change are done.
                    Thread thread = new Thread(() =>
                    {
                        // The shared service is killed only when no other host still needs it: a
                        // DocumentType.PowerPoint stop is skipped while any EXCEL process exists,
                        // and an Excel stop while any POWERPNT process exists; other types always
                        // pass.
                        if (CheckSingleMSOPIsRunning(type))
                        {
                            // A kill is attempted on every process named MSOPService on the
                            // machine, including one started by another add-in instance.
                            Process[] processes = Process.GetProcessesByName("MSOPService");
                            foreach (var process in processes)
                            {
                                process.Kill();
                            }
                            // A fresh record overwrites the whole file, so the port becomes 0 and
                            // the capture-block count is reset to 0 too; a failed write is not
                            // retried.
                            TCPPort info = new TCPPort();
                            info.Port = 0;
                            TCPPortInfo.Instance().WriteInfo(info);
                            Logging.Instance.Info("StopUpMSOPService process OK");
                            synchronizeEvent.Set();
                        }
                        // Cleared even when the kill was skipped, so this process stops pinging,
                        // and a later StartUpMSOPService that finds the process still running
                        // reuses it.
                        IsStartMSOPService = false;
                    });
                    thread.Start();
                    thread.Join();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_StopUpMSOPService Exception", ex);
                }
            }
        }

        public void Ping()
        {
            // One loop serves every start: it idles while the service is stopped.
            if (PingWorker != null)
            {
                return;
            }
            PingWorker = new System.Threading.Thread(_Ping);
            // A background thread, so the endless loop does not keep the host process alive at
            // exit.
            PingWorker.IsBackground = true;
            PingWorker.Start();
        }

        /// <summary>
        /// Pings every 2 s while the service is marked started. An empty reply means the port is
        /// not listening or the call failed; while the service is still marked started, that
        /// clears the settings file and stops the service for DocumentType.None, which
        /// CheckSingleMSOPIsRunning always allows.
        /// </summary>
        private void _Ping()
        {
            while (true)
            {
                if (IsStartMSOPService)
                {
                    try
                    {
                        // The pause comes first, so the first ping happens about 2 s after the
                        // flag turns true.
                        Thread.Sleep(2000);
                        string pong = PingService();
                        // A stop during the pause or the ping leaves nothing to stop: going on
                        // would write port 0 over, and stop, the service a new start launches.
                        if (pong == string.Empty && IsStartMSOPService)
                        {
                            TCPPortInfo.Instance().ReadInfo();
                            TCPPortInfo.Instance().WriteInfo(new TCPPort());
                            StopUpMSOPService(DocumentType.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Instance.Error("MSOPServiceClient_Ping Exception", ex);
                    }
                }
                else
                {
                    // While stopped, the flag is polled every 100 ms, so pinging resumes soon
                    // after the next start.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Returns at once. A new thread waits for the service process and sends the drag-and-drop
        /// start, plus the right-click disable when isPowerpoint2007 is true. It then marks drag
        /// and drop started. The catch here only covers creating and starting the thread; send
        /// failures are caught and logged inside the helper methods.
        /// </summary>
        public void StartMonitoringDragAndDrop(bool isPowerpoint2007)
        {
            try
            {
                if (!IsStartDragAndDrop)
                {
                    Thread thread = new Thread(() =>
                    {
                        WaitServiceStartUp();
                        StartMonitoringDragAndDropService();
                        if (isPowerpoint2007)
                        {
                            StartDisableRightClickService();
                        }
                        IsStartDragAndDrop = true;
                        Logging.Instance.Info("MSOPClient StartMonitoringDragAndDrop complete");
                    });
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        public void StopMonitoringDragAndDrop()
        {
            try
            {
                // Requires both flags. The right-click stop is sent whether or not a right-click
                // start was, then the drag-and-drop stop.
                if (IsStartDragAndDrop && IsStartMSOPService)
                {
                    Thread thread = new Thread(() =>
                    {
                        WaitServiceStartUp();
                        StopDisableRightClickService();
                        StopMonitoringDragAndDropService();
                        IsStartDragAndDrop = false;
                        Logging.Instance.Info("MSOPClient StopMonitoringDragAndDrop complete");
                    });
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Each call starts another loop thread; the field keeps only the newest one.
        /// </summary>
        public void PingDragAndDropForm()
        {
            try
            {
                PingDragAndDropWorker = new System.Threading.Thread(_PingDragAndDrop);
                PingDragAndDropWorker.IsBackground = true;
                PingDragAndDropWorker.Start();
                IsStartPingDragAndDrop = true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        private void _PingDragAndDrop()
        {
            while (true)
            {
                if (IsStartMSOPService)
                {
                    try
                    {
                        Thread.Sleep(2000);
                        // FindWindow returns 0 when no top-level window has the title
                        // DragAndDropDialog.
                        int windowDrapDrop = Util.FindWindow(null, "DragAndDropDialog");
                        // When the dialog is gone while drag and drop is marked started, the
                        // service is stopped as for PowerPoint (skipped while EXCEL runs) and
                        // every POWERPNT process is killed. The stop clears IsStartMSOPService
                        // either way, so the loop then idles until the next start.
                        if (windowDrapDrop == 0 && IsStartDragAndDrop)
                        {
                            Logging.Instance.Info("PingDragAndDropForm windowDrapDrop=" + windowDrapDrop);
                            StopUpMSOPService(DocumentType.PowerPoint);
                            Process[] processes = Process.GetProcessesByName("POWERPNT");
                            foreach (var process in processes)
                            {
                                process.Kill();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Instance.Error("MSOPServiceClient_PingDragAndDropForm Exception", ex);
                    }
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Unlike the stop, this has no flag guard: its thread first waits for the process, which
        /// also sets IsStartMSOPService. When the port is not yet listening, CreateChannelService
        /// gives null, nothing is sent, and completion is still logged.
        /// </summary>
        public void StartMonitoringClipboard(string doctype)
        {
            try
            {
                Thread thread = new Thread(() =>
                {
                    WaitServiceStartUp();
                    IBackgroundService channelService = CreateChannelService();
                    if (channelService != null)
                    {
                        try
                        {
                            channelService.StartClipboardBlock(doctype);
                            ((ICommunicationObject)channelService).Close();

                            // The comparison is exact and case-sensitive, so only "xlsx" updates
                            // the Excel flag; other types are sent but not tracked.
                            if ("xlsx".Equals(doctype))
                            {
                                IsStartMonitoringClipboardExcel = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Instance.Error("MSOPServiceClient_StartMonitoringClipboard Exception", ex);
                        }
                    }
                    Logging.Instance.Info("MSOPClient StartMonitoringClipboard complete");
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        public void StopMonitoringClipboard(string doctype)
        {
            try
            {
                // The stop does not wait for the process; it needs the service already marked
                // started.
                if (IsStartMSOPService)
                {
                    Thread thread = new Thread(() =>
                    {
                        IBackgroundService channelService = CreateChannelService();
                        if (channelService != null)
                        {
                            try
                            {
                                channelService.StopClipboardBlock(doctype);
                                ((ICommunicationObject)channelService).Close();

                                if ("xlsx".Equals(doctype))
                                {
                                    IsStartMonitoringClipboardExcel = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.Instance.Error("MSOPServiceClient_SopMonitoringClipboard Exception", ex);
                            }
                        }
                        Logging.Instance.Info("MSOPClient StopMonitoringClipboard complete");
                    });
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Polls every 100 ms with no time limit, so the calling thread blocks until a process
        /// named MSOPService exists. It checks only the process, not the port, so a command sent
        /// right after may still find the port closed. False is returned only when something in the
        /// loop throws.
        /// </summary>
        private bool WaitServiceStartUp()
        {
            try
            {
                while (!CheckMSOPServiceStatus())
                {
                    System.Threading.Thread.Sleep(100);
                    Logging.Instance.Info("*** CHECKING ***  CheckServiceStartUp");
                }
                Logging.Instance.Info("CheckServiceStartUp STARTED");
                IsStartMSOPService = true;
                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        private bool CheckMSOPServiceStatus()
        {
            try
            {
                // Any match by name counts; a lookup error is treated as not running.
                Process[] processes = Process.GetProcessesByName("MSOPService");
                if (processes != null && processes.Length != 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True means a stop may kill the shared service. Example: type PowerPoint with one EXCEL
        /// process open gives false; with none, true. Types other than PowerPoint and Excel give
        /// true; an error gives false, so the kill is skipped.
        /// </summary>
        private bool CheckSingleMSOPIsRunning(DocumentType type)
        {
            try
            {
                if (DocumentType.PowerPoint == type)
                {
                    Process[] processes = Process.GetProcessesByName("EXCEL");
                    if (processes != null && processes.Length != 0)
                    {
                        return false;
                    }
                    return true;
                }
                else if (DocumentType.Excel == type)
                {
                    Process[] processes = Process.GetProcessesByName("POWERPNT");
                    if (processes != null && processes.Length != 0)
                    {
                        return false;
                    }
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Kills every process of the host application named by type; an exception from one Kill
        /// ends the loop and is logged.
        /// </summary>
        private void CloseMSOPProcess(DocumentType type) 
        {
            try
            {
                if (DocumentType.PowerPoint == type)
                {
                    Process[] processes = Process.GetProcessesByName("POWERPNT");
                    foreach (var process in processes)
                    {
                        process.Kill();
                    }
                }
                if (DocumentType.Excel == type)
                {
                    Process[] processes = Process.GetProcessesByName("EXCEL");
                    foreach (var process in processes)
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        

        /// <summary>
        /// When the flag is false, blocks until the service process appears, then returns the flag,
        /// which stays false only if the wait threw.
        /// </summary>
        private bool GetMSOPStatus()
        {
            if (!IsStartMSOPService)
            {
                WaitServiceStartUp();
            }
            return IsStartMSOPService;
        }

        private int GetRandomUnusedPort()
        {
            try
            {
                IPAddress ip = IPAddress.Parse("127.0.0.1");
                // Port 0 asks the system for a free ephemeral port, for example 52341; the
                // listener is stopped right after reading it so the new service process can bind
                // that port.
                System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(ip, 0);
                try
                {
                    listener.Start();
                }
                catch (Exception ex)
                {
                    // One retry with a new listener; a second failure falls to the outer catch,
                    // which returns 0.
                    listener = new System.Net.Sockets.TcpListener(ip, 0);
                    listener.Start();
                    Logging.Instance.Error("GetRandomUnusedPort error", ex);
                }

                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return 0;
            }
        }

        /// <summary>
        /// Scans every active TCP listener on any local address for the port number; an error is
        /// logged and reported as not in use, which makes callers skip the call.
        /// </summary>
        private bool PortInUse(int port)
        {
            bool inUse = false;
            try
            {
                IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] endPoints = ipProperties.GetActiveTcpListeners();
                foreach (IPEndPoint endPoint in endPoints)
                {
                    if (endPoint.Port == port)
                    {
                        inUse = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
            return inUse;
        }

        /// <summary>
        /// Returns the service's reply, or an empty string when the port has no listener or the
        /// call fails; _Ping treats the empty string as a dead service. It uses the tcpPort last
        /// set and does not re-read the settings file.
        /// </summary>
        private string PingService()
        {
            string result = "";
            if (PortInUse(tcpPort))
            {
                serviceEndpoint = serviceEndpointFormat.Replace("{1}", tcpPort.ToString());
                ChannelFactory<IBackgroundService> factory = null;
                try
                {
                    NetTcpBinding tcpBinding = new NetTcpBinding();
                    tcpBinding.Security.Mode = SecurityMode.None;
                    // With a 15-minute send timeout, a service that never answers can hold the
                    // ping thread in one call for up to that long before the empty result.
                    tcpBinding.SendTimeout = new TimeSpan(0, 15, 0);
                    EndpointAddress endpointAddress = new EndpointAddress(serviceEndpoint);
                    factory = new ChannelFactory<IBackgroundService>(tcpBinding, endpointAddress);
                    IBackgroundService channelService = factory.CreateChannel();
                    result = channelService.Ping();
                    ((ICommunicationObject)channelService).Close();
                    factory.Close();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_PingService Exception", ex);
                    // Aborting the factory also aborts a channel that a failed call left open.
                    if (factory != null)
                    {
                        factory.Abort();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an unopened proxy that the caller uses for one call and closes, or null when the
        /// port is not listening or setup throws.
        /// </summary>
        private IBackgroundService CreateChannelService()
        {
            try
            {
                // The add-in that started the service (maybe in another process) stored its port.
                tcpPort = TCPPortInfo.Instance().GetTCpPort();
                if (PortInUse(tcpPort))
                {
                    NetTcpBinding tcpBinding = new NetTcpBinding();
                    tcpBinding.Security.Mode = SecurityMode.None;
                    // Five-minute send and receive timeouts bound each command call.
                    tcpBinding.SendTimeout = new TimeSpan(0, 5, 0);
                    tcpBinding.ReceiveTimeout = new TimeSpan(0, 5, 0);
                    serviceEndpoint = serviceEndpointFormat.Replace("{1}", tcpPort.ToString());
                    EndpointAddress endpointAddress = new EndpointAddress(serviceEndpoint);
                    ChannelFactory<IBackgroundService> factory = new ChannelFactory<IBackgroundService>(tcpBinding, endpointAddress);
                    IBackgroundService backgroundService = factory.CreateChannel();
                    Logging.Instance.Info("MSOP CreateChannelService: " + serviceEndpoint);
                    return backgroundService;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return null;
            }
        }

        private void StartMonitoringDragAndDropService()
        {
            IBackgroundService channelService = CreateChannelService();
            // Both the channel and the started flag are needed; a null channel means the port was
            // not listening and nothing is sent.
            if (channelService != null && IsStartMSOPService)
            {
                try
                {
                    channelService.StartMonitoringDragAndDrop();
                    ((ICommunicationObject)channelService).Close();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_StartMonitoringDragAndDropService Exception", ex);
                }
            }
        }

        private void StopMonitoringDragAndDropService()
        {
            IBackgroundService channelService = CreateChannelService();
            if (channelService != null && IsStartMSOPService)
            {
                try
                {
                    channelService.StopMonitoringDragAndDrop();
                    ((ICommunicationObject)channelService).Close();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_StopMonitoringDragAndDropService Exception", ex);
                }
            }
        }

        private void StartDisableRightClickService()
        {
            IBackgroundService channelService = CreateChannelService();
            // Unlike the drag-and-drop helpers, this sends without checking IsStartMSOPService.
            if (channelService != null)
            {
                try
                {
                    channelService.StartDisableRightClick();
                    ((ICommunicationObject)channelService).Close();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_StartDisableRightClickService Exception", ex);
                }
            }
        }

        private void StopDisableRightClickService()
        {
            IBackgroundService channelService = CreateChannelService();
            if (channelService != null)
            {
                try
                {
                    channelService.StopDisableRightClick();
                    ((ICommunicationObject)channelService).Close();
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("MSOPServiceClient_StopDisableRightClickService Exception", ex);
                }
            }
        }
    }
}
