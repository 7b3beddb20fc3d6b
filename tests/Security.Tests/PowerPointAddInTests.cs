/*
 * Drives the PowerPoint add-in inside an Office host process through OfficeHostProcess, and in one
 * test in-process through OfficeHost.PowerPointOffice. Plain and protected presentations check the
 * ribbon and the state of the Print button. The help and network buttons check which program the
 * add-in starts. The printer list is checked against real CUPS queues added and removed with
 * lpadmin. The print handler is checked by reading back the PowerPoint print job it creates, and
 * CreateProtectedPresentation points the protected file at the shared fixture's server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using AddInCoreAPI;
using FenveNor;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Security.Tests
{
    /// <summary>
    /// The PowerPoint add-in as the host example loads it into the Office stand-in. The help and
    /// network buttons need the shell stand-ins registered (stubs/Shell/register.sh); the printer
    /// list needs a running CUPS (the test adds its printers with lpadmin).
    /// </summary>
    public class PowerPointAddInTests : IClassFixture<BookendServerFixture>
    {
        private readonly BookendServerFixture _server;

        public PowerPointAddInTests(BookendServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void PlainPresentationOpensWithTheDefaultRibbonAndPrintDoesNothing()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "plain.pptx");
            TestDocuments.CreatePresentation(path, 3);
            // An English table supplies the expected ribbon labels.
            LanguageManager english = new LanguageManager();
            english.DetectLanguage += () => "en-us";
            english.Initializelanguage();

            using (OfficeHostProcess office = new OfficeHostProcess("powerpoint", "en_US.UTF-8", path))
            {
                office.WaitFor("opened plain.pptx");
                office.Send("ribbon");
                office.WaitFor("tab tabHoGoHelp \"" + english["tabHoGoHelp"] + "\"");
                // On a plain presentation Print must be enabled; the protected case below expects
                // it disabled.
                office.WaitFor("button btPrint \"" + english["btPrint"] + "\" enabled=True");
                office.Send("enabled FileSaveAs");
                office.WaitFor("FileSaveAs enabled=True");
                // A print dialog would hold the click until it closed.
                office.Send("click btPrint");
                office.WaitFor("clicked btPrint");
                office.Send("quit");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void ProtectedPresentationAsksForTheEmailAndCancelEndsTheOpenWithNothingDecrypted()
        {
            string path = CreateProtectedPresentation();

            using (OfficeHostProcess office = new OfficeHostProcess("powerpoint", "en_US.UTF-8", path))
            {
                office.WaitFor("dialog shown: WaitingDialog");
                office.WaitFor("dialog shown: RegisterForm");
                // Unlike the Excel case, cancelling here leaves the cover presentation open.
                office.Send("press Cancel");
                office.WaitFor("opened protected.pptx");
                office.Send("enabled btPrint");
                // A presentation opened without a licence must not offer printing.
                office.WaitFor("btPrint enabled=False");
                office.Send("quit");
                office.WaitFor("add-in shut down");
                Assert.Equal(0, office.WaitForExit());
                // No PowerPoint folder under the config home means no decrypted copy was written.
                Assert.False(Directory.Exists(Path.Combine(office.Home, ".config", "HoGoAddIn.2.02", "PowerPoint")));
            }
        }

        [Fact]
        public void HelpAndNetworkButtonsStartTheRegisteredPrograms()
        {
            string path = CreateProtectedPresentation();

            using (OfficeHostProcess office = new OfficeHostProcess("powerpoint", "en_US.UTF-8", path))
            {
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("press Cancel");
                office.WaitFor("opened protected.pptx");
                office.Send("click btnHelp");
                // The help URL comes from the fixture, and this line appears only once the
                // registered browser program has been started with it.
                office.WaitFor("stand-in browser: open " + BookendServerFixture.HelpUrl);
                office.Send("click btnNetwork");
                // The network button must launch the Internet settings panel, InetCpl.Cpl.
                office.WaitFor("stand-in Internet settings panel: open InetCpl.Cpl");
                office.Send("quit");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void HelpButtonStartsAnHtmlProgramRegisteredWithoutQuotes()
        {
            string path = CreateProtectedPresentation();
            // A machine registry whose HTML command names the browser stand-in unquoted, set for
            // this OfficeHost alone: the variable is restored once its process has started.
            string registry = TestDocuments.NewFolder();
            // Each key is a folder under ClassesRoot with its values in values.xml; the empty
            // value name is the key's default value.
            string command = Path.Combine(registry, "ClassesRoot", "htmlfile", "shell", "open", "command");
            // Five levels up from the test binaries' folder is the folder that holds
            // stubs/Shell/browser.
            string browser = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Shell", "browser"));
            Directory.CreateDirectory(command);
            // The command names the browser path without quotes, followed by %1, which the shell
            // replaces with the target.
            File.WriteAllText(Path.Combine(command, "values.xml"), "<values>\n<value name=\"\"\ntype=\"string\">" + browser + " %1</value>\n</values>\n");
            string machineRegistry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // The variable is set only around the process start, because the child takes its
            // environment when it starts and the tests that follow need the machine registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            OfficeHostProcess started;
            try
            {
                started = new OfficeHostProcess("powerpoint", "en_US.UTF-8", path);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", machineRegistry);
            }

            using (OfficeHostProcess office = started)
            {
                office.WaitFor("dialog shown: RegisterForm");
                office.Send("press Cancel");
                office.WaitFor("opened protected.pptx");
                office.Send("click btnHelp");
                office.WaitFor("stand-in browser: open " + BookendServerFixture.HelpUrl);
                office.Send("quit");
                Assert.Equal(0, office.WaitForExit());
            }
        }

        [Fact]
        public void PrinterListLeavesOutPdfPrinters()
        {
            // An eight-character random suffix keeps the queue names unique to this run, so
            // existing printers are never touched and leftovers from an earlier run cannot clash.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            string office = "SecurityTests_Office_" + suffix;
            string pdf = "SecurityTests_PDF_" + suffix;
            string network = "SecurityTests_Network_" + suffix;
            try
            {
                // A file:/dev/null device discards any job sent to the queue.
                AddPrinter(office, "file:/dev/null");
                // This queue has the same device as the office one, so only the PDF in its name
                // can set it apart.
                AddPrinter(pdf, "file:/dev/null");
                // A queue of another CUPS server, which CUPS marks remote.
                AddPrinter(network, "ipp://127.0.0.1:1/printers/remote");

                List<string> printers = PrinterForm.PrinterList();

                Assert.Contains(office, printers);
                Assert.Contains(network, printers);
                // The remote queue stays in the list, while only the queue named for PDF is
                // dropped.
                Assert.DoesNotContain(pdf, printers);
            }
            finally
            {
                // Every queue is removed even if an assertion failed. The result is ignored
                // because a queue may never have been added.
                foreach (string printer in new[] { office, pdf, network })
                {
                    Lpadmin("-x " + printer);
                }
            }
        }

        [Fact]
        public void OkPrintsTheActivePresentationWithTheChosenOptions()
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "slides.pptx");
            TestDocuments.CreatePresentation(path, 4);
            // Output goes to a StringWriter nobody reads. Initialize, InitializeDataBindings and
            // FinishInitialization run in that order before Open, so the add-in is fully set up
            // when the document opens.
            OfficeHost.PowerPointOffice office = new OfficeHost.PowerPointOffice(new StringWriter());
            EntryPoint addIn = office.CreateAddIn();
            addIn.Initialize(office);
            addIn.InitializeDataBindings();
            addIn.FinishInitialization();
            office.Open(path);

            using (PrinterForm form = new PrinterForm())
            {
                // The lists are filled by hand so the selections below have items to pick from;
                // the system printer list is never consulted.
                form.cmbPrinterName.DataSource = new List<string> { "Office_Printer" };
                form.cmbSildePerPage.DataSource = new List<int> { 1, 2, 3, 4 };
                form.cmbColor.DataSource = new List<string> { "Color", "Grayscale", "Pure Black And White" };
                // Three slides per page must become the three-slide handout output, and Grayscale
                // must become the black-and-white colour type, as asserted below.
                form.cmbSildePerPage.SelectedItem = 3;
                form.cmbColor.SelectedItem = "Grayscale";
                form.cbFitToSilde.Checked = false;
                form.cb_boderSlide.Checked = true;
                form.rdbOrderVertical.Checked = true;
                // Pages 2 to 3 and two copies each pass straight into the job's From, To and
                // Copies.
                form.txtFrom.Text = "2";
                form.txtTo.Text = "3";
                form.nudNumberOfCopies.Value = 2;
                // The handler reads the private _printerForm field, so the form is put there
                // before Printer_btnOK_Click is invoked by reflection with the OK button as its
                // sender.
                typeof(ThisAddIn).GetField("_printerForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, form);
                typeof(ThisAddIn).GetMethod("Printer_btnOK_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(addIn, new object[] { form.btnOk, EventArgs.Empty });
            }

            // Single fails unless exactly one print job was recorded.
            PowerPoint.PrintJob job = ((PowerPoint.Application)office.Application).PrintJobs.Single();
            Assert.Equal(path, job.FullName);
            Assert.Equal("Office_Printer", job.Printer);
            Assert.Equal(PowerPoint.PpPrintOutputType.ppPrintOutputThreeSlideHandouts, job.OutputType);
            Assert.Equal(PowerPoint.PpPrintColorType.ppPrintBlackAndWhite, job.PrintColorType);
            Assert.Equal(MsoTriState.msoFalse, job.FitToPage);
            Assert.Equal(MsoTriState.msoTrue, job.FrameSlides);
            Assert.Equal(PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, job.HandoutOrder);
            Assert.Equal(2, job.From);
            Assert.Equal(3, job.To);
            Assert.Equal(2, job.Copies);
            // Shuts the add-in down once the job has been checked.
            addIn.OnShutdown();
        }

        private string CreateProtectedPresentation()
        {
            string folder = TestDocuments.NewFolder();
            string content = Path.Combine(folder, "content.pptx");
            string path = Path.Combine(folder, "protected.pptx");
            TestDocuments.CreatePresentation(content, 2);
            TestDocuments.CreatePresentation(path, 1);
            // A two-slide content presentation is embedded in a one-slide cover, which is pointed
            // at the fixture's server by host and port.
            TestDocuments.Protect(path, File.ReadAllBytes(content), new Uri(_server.Host).Authority, BookendServerFixture.OwnerId,
                "F0E0D0C0B0A090807060504030201000", "000102030405060708090A0B0C0D0E0F");
            return path;
        }

        private static void AddPrinter(string name, string deviceUri)
        {
            // -p names the queue, -E enables it to accept jobs, and -v sets its device URI.
            Assert.True(Lpadmin("-p " + name + " -E -v " + deviceUri), "lpadmin could not add " + name + " (is cupsd running?)");
        }

        private static bool Lpadmin(string arguments)
        {
            // Runs lpadmin directly without a shell, and an exit code of 0 counts as success.
            using (Process lpadmin = Process.Start(new ProcessStartInfo("lpadmin", arguments) { UseShellExecute = false }))
            {
                lpadmin.WaitForExit();
                return lpadmin.ExitCode == 0;
            }
        }
    }
}
