using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.Utility;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The started MSOPService helper's clipboard block and drag-and-drop dialog, and the add-in's
    /// watchdog over that dialog. Office's windows are the OfficeWindow program bundled under
    /// Office's process names.
    /// </summary>
    [Collection(MSOPServiceTests.Collection)]
    public class ClipboardAndWatchdogTests
    {
        [Fact]
        public void ClipboardIsClearedWhenTheFocusMovesFromExcelToWordOnly()
        {
            MSOPServiceClient client = StartHelper();
            MSOPServiceTests.WaitForCallsToEnd();
            client.StartMonitoringClipboard("xlsx");
            WaitUntil(() => client.IsStartMonitoringClipboardExcel, "StartClipboardBlock");
            RunOnSta(() => Clipboard.SetText("protected cells"));
            try
            {
                // No window holds the focus for the polling thread's first samples, which come
                // every 3 s until a window has it.
                Thread.Sleep(3500);
                using (OfficeWindow("WINWORD", "Document1 - Word"))
                {
                    Thread.Sleep(3500);
                    using (OfficeWindow("EXCEL", "Content_KRMSOP_1.xlsx - Excel"))
                    {
                        Thread.Sleep(1000);
                        Assert.Equal("protected cells", ClipboardText());
                        using (OfficeWindow("WINWORD", "Document2 - Word"))
                        {
                            WaitUntil(() => ClipboardText() == "", "the clipboard to be cleared");
                        }
                    }
                }
            }
            finally
            {
                MSOPServiceTests.WaitForCallsToEnd();
                client.StopMonitoringClipboard("xlsx");
                WaitUntil(() => !client.IsStartMonitoringClipboardExcel, "StopClipboardBlock");
                client.StopUpMSOPService(DocumentType.Excel);
            }
        }

        [Fact]
        public void StoppingThePresentationBlockKeepsTheWorkbookBlockClearing()
        {
            AssertClipboardClearedFromExcelToWord(() =>
            {
                WaitUntil(() => Call(service => service.StartClipboardBlock("pptx")), "StartClipboardBlock pptx");
                WaitUntil(() => Call(service => service.StopClipboardBlock("pptx")), "StopClipboardBlock pptx");
            });
        }

        [Fact]
        public void ClipboardBlockGoesOnAfterAWindowWhoseProcessHasEnded()
        {
            AssertClipboardClearedFromExcelToWord(() =>
            {
                // The window's process ends once it is shown; a child it started keeps the window.
                string program = Path.Combine(TestDocuments.NewFolder(), "orphan");
                File.WriteAllText(program + ".c", "#include <X11/Xlib.h>\n#include <stdio.h>\n#include <unistd.h>\n"
                    + "int main(void) { Display *d = XOpenDisplay(NULL); Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 200, 100, 0, 0, 0);\n"
                    + "XStoreName(d, w, \"Orphan\"); XMapRaised(d, w); XSync(d, False);\n"
                    + "if (fork() != 0) _exit(0); printf(\"%d\\n\", getpid()); fflush(stdout); sleep(60); return 0; }\n");
                Process gcc = Process.Start(new ProcessStartInfo("gcc", "-o \"" + program + "\" \"" + program + ".c\" -lX11") { UseShellExecute = false });
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
                Process orphan = Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true });
                Process child = Process.GetProcessById(int.Parse(orphan.StandardOutput.ReadLine()));
                try
                {
                    WaitUntil(() => Util.FindWindow(null, "Orphan") != 0, "the window Orphan");
                    // Long enough for a sample, which comes every 3 s until a window has been seen.
                    Thread.Sleep(4000);
                }
                finally
                {
                    child.Kill();
                }
            });
        }

        /// <summary>
        /// Starts the helper and its workbook block, runs the case's steps, then shows a protected
        /// workbook's window and a Word window, which clears the clipboard.
        /// </summary>
        private static void AssertClipboardClearedFromExcelToWord(Action steps)
        {
            MSOPServiceClient client = StartHelper();
            try
            {
                WaitUntil(() => Call(service => service.StartClipboardBlock("xlsx")), "StartClipboardBlock xlsx");
                steps();
                RunOnSta(() => Clipboard.SetText("protected cells"));
                using (OfficeWindow("EXCEL", "Content_KRMSOP_1.xlsx - Excel"))
                {
                    // The first samples come every 3 s until a window has been seen.
                    Thread.Sleep(3500);
                    Assert.Equal("protected cells", ClipboardText());
                    using (OfficeWindow("WINWORD", "Document1 - Word"))
                    {
                        WaitUntil(() => ClipboardText() == "", "the clipboard to be cleared");
                    }
                }
            }
            finally
            {
                Call(service => service.StopClipboardBlock("xlsx"));
                client.StopUpMSOPService(DocumentType.Excel);
            }
        }

        [Fact]
        public void WatchdogKeepsTheHelperWhileTheDragAndDropDialogIsOpenAndStopsItWhenItCloses()
        {
            MSOPServiceClient client = StartHelper();
            try
            {
                // The first start holds its call until the dialog closes; the second finds the
                // dialog open and returns, as each activation of a protected presentation does.
                MSOPServiceTests.WaitForCallsToEnd();
                client.StartMonitoringDragAndDrop(false);
                WaitUntil(() => Util.FindWindow(null, "DragAndDropDialog") != 0, "the dialog");
                MSOPServiceTests.WaitForCallsToEnd(1);
                client.StartMonitoringDragAndDrop(false);
                WaitUntil(() => client.IsStartDragAndDrop, "the second start to return");
                client.PingDragAndDropForm();
                Thread.Sleep(3000);
                Assert.NotEmpty(Process.GetProcessesByName("MSOPService"));

                Assert.True(Call(service => service.StopMonitoringDragAndDrop(), 1));
                WaitUntil(() => Process.GetProcessesByName("MSOPService").Length == 0, "the watchdog to stop the helper");
            }
            finally
            {
                client.IsStartDragAndDrop = false;
                client.StopUpMSOPService(DocumentType.PowerPoint);
            }
        }

        private static MSOPServiceClient StartHelper()
        {
            MSOPServiceClient client = MSOPServiceTests.NewClientOnceNoHelperRuns();
            client.StartUpMSOPService(DocumentType.Excel);
            WaitUntil(() => client.IsStartMSOPService && TCPPortInfo.Instance().GetTCpPort() != 0, "the helper's process and port");
            // Not a call, which each test's own first call would follow at once (see
            // MSOPServiceTests.WaitForCallsToEnd).
            int port = TCPPortInfo.Instance().GetTCpPort();
            WaitUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port), "the helper to listen");
            return client;
        }

        /// <summary>
        /// Calls the helper on the port in msoptcp.xml, beside the calls the test holds open; false
        /// while nothing answers there.
        /// </summary>
        private static bool Call(Action<IBackgroundService> call, int held = 0)
        {
            MSOPServiceTests.WaitForCallsToEnd(held);
            int port = TCPPortInfo.Instance().GetTCpPort();
            ChannelFactory<IBackgroundService> factory = new ChannelFactory<IBackgroundService>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://127.0.0.1:" + port + "/BackgroundService/mex"));
            try
            {
                IBackgroundService service = factory.CreateChannel();
                call(service);
                ((ICommunicationObject)service).Close();
                return true;
            }
            catch (Exception)
            {
                factory.Abort();
                return false;
            }
        }

        /// <summary>
        /// A window with that title in a process with that name (OfficeWindow bundled under it),
        /// shown on top; disposing ends the process.
        /// </summary>
        private static IDisposable OfficeWindow(string processName, string title)
        {
            string program = Path.Combine(BundleFolder.Value, processName + ".exe");
            Process process = Process.Start(new ProcessStartInfo(program, "\"" + title + "\"") { UseShellExecute = false });
            WaitUntil(() => Util.FindWindow(null, title) != 0, "the window " + title);
            return new Ended(process);
        }

        private static readonly Lazy<string> BundleFolder = new Lazy<string>(() =>
        {
            string folder = TestDocuments.NewFolder();
            string excel = Path.Combine(folder, "EXCEL.exe");
            Process bundle = Process.Start(new ProcessStartInfo("mkbundle",
                "--simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o \"" + excel + "\" OfficeWindow.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            bundle.StandardOutput.ReadToEnd();
            bundle.WaitForExit();
            Assert.Equal(0, bundle.ExitCode);
            File.Copy(excel, Path.Combine(folder, "WINWORD.exe"));
            return folder;
        });

        private sealed class Ended : IDisposable
        {
            private readonly Process _process;

            public Ended(Process process)
            {
                _process = process;
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        private static string ClipboardText()
        {
            string text = null;
            RunOnSta(() => text = Clipboard.GetText());
            return text;
        }

        private static void RunOnSta(Action action)
        {
            Thread thread = new Thread(() => action());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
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
}
