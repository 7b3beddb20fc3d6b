using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AddInCoreAPI;
using AddInCoreAPI.Utility;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The MSOPService helper the build installed under the user's application data, started and
    /// commanded by the add-ins' client, and the msoptcp.xml file the add-ins share it through.
    /// The helper is found by its process name, so these run alone.
    /// </summary>
    [Collection(MSOPServiceTests.Collection)]
    public class MSOPServiceTests
    {
        public const string Collection = "MSOPService";

        private static readonly string TcpFile = Path.Combine(Util.GetTempFolderPath(), "HoGoAddIn.2.02", "SettingCaldeliaAddIn", "msoptcp.xml");

        [Fact]
        public void ClientStartsTheHelperSendsItsCommandsAndStopsIt()
        {
            MSOPServiceClient client = NewClientOnceNoHelperRuns();
            client.StopUpMSOPService(DocumentType.Excel);

            client.StartUpMSOPService(DocumentType.Excel);
            try
            {
                WaitUntil(() => client.IsStartMSOPService && TCPPortInfo.Instance().GetTCpPort() != 0, "the helper's process and port");
                int port = TCPPortInfo.Instance().GetTCpPort();
                string pong = null;
                WaitUntil(() => (pong = Ping(port)) != null, "an answer on port " + port);
                Assert.Equal("SERVER - Processing Ping => OK", pong);
                WaitForCallsToEnd();
                client.StartMonitoringClipboard("xlsx");
                WaitUntil(() => client.IsStartMonitoringClipboardExcel, "StartClipboardBlock");
                WaitForCallsToEnd();
                client.StopMonitoringClipboard("xlsx");
                WaitUntil(() => !client.IsStartMonitoringClipboardExcel, "StopClipboardBlock");
            }
            finally
            {
                client.StopUpMSOPService(DocumentType.Excel);
            }

            WaitUntil(() => Process.GetProcessesByName("MSOPService").Length == 0, "the helper to end");
            Assert.Equal(0, TCPPortInfo.Instance().GetTCpPort());
        }

        [Fact]
        public void MsoptcpFileStartsWithNoServiceAndCountsCaptureBlocksBesideThePort()
        {
            string saved = File.Exists(TcpFile) ? File.ReadAllText(TcpFile) : null;
            TCPPortInfo info = TCPPortInfo.Instance();
            try
            {
                File.Delete(TcpFile);
                Task<int> port = Task.Run(() => info.GetTCpPort());
                Assert.True(port.Wait(10000), "GetTCpPort waits for a file that nothing writes before the helper starts");
                Assert.Equal(0, port.Result);
                Assert.True(info.SetCaptureBlockStatus(true));
                Assert.Equal(1, info.GetCaptureBlockStatus());

                Assert.True(info.WriteInfo(new TCPPort { Port = 4321, NumberOfStartCaptureBlock = 1 }));
                info.SetCaptureBlockStatus(true);
                info.SetCaptureBlockStatus(false);
                info.SetCaptureBlockStatus(false);
                info.SetCaptureBlockStatus(false);
                Assert.Equal(0, info.GetCaptureBlockStatus());
                Assert.Equal(4321, info.GetTCpPort());
            }
            finally
            {
                if (saved != null)
                {
                    File.WriteAllText(TcpFile, saved);
                }
            }
        }

        [Fact]
        public void DragAndDropDialogSwallowsTheRightButtonOnlyWhileRightClickIsDisabled()
        {
            MethodInfo callback = typeof(MSOPService.DragAndDropDialog).GetMethod("HookCallback", BindingFlags.Static | BindingFlags.NonPublic);
            Func<int, IntPtr> hook = message => (IntPtr)callback.Invoke(null, new object[] { 0, (IntPtr)message, IntPtr.Zero });
            const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204;

            MSOPService.DragAndDropDialog.isDisableRightClick = true;
            Assert.Equal((IntPtr)1, hook(WM_RBUTTONDOWN));
            Assert.Equal(IntPtr.Zero, hook(WM_LBUTTONDOWN));
            MSOPService.DragAndDropDialog.isDisableRightClick = false;
            Assert.Equal(IntPtr.Zero, hook(WM_RBUTTONDOWN));
            Assert.Equal(IntPtr.Zero, hook(WM_LBUTTONDOWN));
        }

        /// <summary>
        /// The client as a new add-in process has it. Each start adds a ping loop to its client;
        /// the loops of earlier clients in this test process stay idle once those are stopped.
        /// </summary>
        internal static MSOPServiceClient NewClient()
        {
            typeof(MSOPServiceClient).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            return MSOPServiceClient.Instance();
        }

        /// <summary>
        /// A new client once no helper process is left. Process.Kill does not wait, and a start
        /// that still finds a stopped helper by name takes it for a running one, with port 0.
        /// </summary>
        internal static MSOPServiceClient NewClientOnceNoHelperRuns()
        {
            WaitUntil(() => Process.GetProcessesByName("MSOPService").Length == 0, "the stopped helper's process to end");
            return NewClient();
        }

        /// <summary>
        /// Waits until no call to the helper is under way or closing but the ones the test holds open.
        /// Mono's net.tcp listener drops a connection that it accepts while it closes the channel of
        /// a call before (TcpChannelListener.AcceptTcpClient reads the remote end of each accepted
        /// channel's socket, disposed by then, or walks their list while the close takes one out),
        /// and that call hangs until the dropped socket is reset. The helper closes a call's channel
        /// some 50 ms after the call, and the client pings it every 2 s, so this goes before each call
        /// and command of a test.
        /// </summary>
        internal static void WaitForCallsToEnd(int held = 0)
        {
            int port = TCPPortInfo.Instance().GetTCpPort();
            WaitUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(connection => connection.RemoteEndPoint.Port == port
                && connection.State != TcpState.TimeWait) <= held, "the calls to the helper before to end");
        }

        /// <summary>
        /// The helper's answer to Ping on the port, or null while nothing answers there.
        /// </summary>
        private static string Ping(int port)
        {
            ChannelFactory<IBackgroundService> factory = new ChannelFactory<IBackgroundService>(
                new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://127.0.0.1:" + port + "/BackgroundService/mex"));
            try
            {
                IBackgroundService service = factory.CreateChannel();
                string pong = service.Ping();
                ((ICommunicationObject)service).Close();
                return pong;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }

    [CollectionDefinition(MSOPServiceTests.Collection, DisableParallelization = true)]
    public class MSOPServiceCollection
    {
    }
}
