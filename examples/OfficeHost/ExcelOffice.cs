/*
 * Drives a real Excel instance for the example host. Each command calls the Excel object model on
 * the active workbook, then checks the resulting state and reports through Say whether the action
 * happened or was cancelled. Workbook events are echoed as they fire, and Quitted is passed on to
 * OnQuitted. CreateAddIn hands this host to the add-in together with an Excel ApplicationFactory.
 */
namespace OfficeHost
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Office.Tools;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Excel with the BrataNix add-in.
    /// </summary>
    public class ExcelOffice : HostedOffice
    {
        private readonly Excel.Application _application;

        public ExcelOffice(TextWriter output) : base(output)
        {
            _application = new Excel.Application();
            _application.WorkbookOpen += wb => Say("event WorkbookOpen {0}", wb.Name);
            _application.WorkbookActivate += wb => Say("event WorkbookActivate {0}", wb.Name);
            _application.WorkbookDeactivate += wb => Say("event WorkbookDeactivate {0}", wb.Name);
            _application.Quitted += (sender, e) => OnQuitted();
        }

        public override object Application
        {
            get { return _application; }
        }

        public override string RibbonId
        {
            // The ribbon ID Office uses for Excel workbooks.
            get { return "Microsoft.Excel.Workbook"; }
        }

        public override bool HasQuit
        {
            get { return _application.HasQuit; }
        }

        public override EntryPoint CreateAddIn()
        {
            return new BrataNix.ThisAddIn(new Microsoft.Office.Tools.Excel.ApplicationFactory(), this);
        }

        public override void Open(string path)
        {
            Excel.Workbook wb = _application.Workbooks.Open(path);
            // The workbook may already be gone from the collection when Open returns, so
            // membership is checked instead of assuming success.
            Say(Workbooks().Contains(wb) ? "opened {0}" : "{0} is not open", wb.Name);
        }

        public override void Activate(string name)
        {
            Excel.Workbook[] workbooks = Workbooks().ToArray();
            // With no name, picks the workbook after the active one and wraps around. For A, B, C
            // with B active, SkipWhile leaves B, C and Skip(1) leaves C, so C wins. With C active
            // the list is empty and Concat yields A, and with no active workbook the result is
            // also the first one.
            Excel.Workbook wb = string.IsNullOrEmpty(name)
                ? workbooks.SkipWhile(w => w != _application.ActiveWorkbook).Skip(1).Concat(workbooks).FirstOrDefault()
                : workbooks.FirstOrDefault(w => w.Name == name || w.FullName == name);
            if (wb == null)
            {
                Say("no workbook {0}", name);
                return;
            }
            wb.Activate();
            Say("active {0}", wb.Name);
        }

        public override void Edit(string where, string text)
        {
            Excel.Workbook wb = ActiveWorkbook();
            if (wb != null)
            {
                // Defaults to cell A1 and the text "edited" when either is null.
                wb.ActiveSheet.get_Range(where ?? "A1").Value2 = text ?? "edited";
                Say("edited {0} {1}!{2}", wb.Name, wb.ActiveSheet.Name, (where ?? "A1").ToUpperInvariant());
            }
        }

        public override void Save()
        {
            Excel.Workbook wb = ActiveWorkbook();
            if (wb != null)
            {
                wb.Save();
                // Saved is read back because the save may not take place.
                Say(wb.Saved ? "saved {0}" : "{0} not saved", wb.Name);
            }
        }

        public override void Print(string printer)
        {
            Excel.Workbook wb = ActiveWorkbook();
            if (wb != null)
            {
                if (!string.IsNullOrEmpty(printer))
                {
                    // Switches the application-wide printer only when one is named; otherwise the
                    // current one prints.
                    _application.ActivePrinter = printer;
                }
                Say(wb.PrintOut() ? "printed {0} on {1}" : "printing {0} on {1} cancelled", wb.Name, _application.ActivePrinter);
            }
        }

        public override void Close()
        {
            Excel.Workbook wb = ActiveWorkbook();
            if (wb != null)
            {
                wb.Close();
                // A workbook still in the collection means the close was cancelled.
                Say(Workbooks().Contains(wb) ? "closing {0} cancelled" : "closed {0}", wb.Name);
            }
        }

        public override void ListWindows()
        {
            foreach (Excel.Workbook wb in _application.Workbooks)
            {
                Say("{0}window \"{1}\" visible={2} state={3} file={4}", wb == _application.ActiveWorkbook ? "* " : "  ",
                    wb.Window.Caption, wb.Window.Visible, wb.Window.WindowState, wb.FullName);
            }
            // The window count can differ from the workbook lines printed above.
            Say("{0} window(s)", _application.Windows.Count);
        }

        public override void Quit()
        {
            _application.Quit();
            if (!_application.HasQuit)
            {
                Say("quit cancelled: a workbook stays open");
            }
        }

        private System.Collections.Generic.List<Excel.Workbook> Workbooks()
        {
            return _application.Workbooks.Cast<Excel.Workbook>().ToList();
        }

        private Excel.Workbook ActiveWorkbook()
        {
            // Reports and returns null when nothing is open, and every caller then skips its
            // action.
            if (_application.ActiveWorkbook == null)
            {
                Say("no workbook is open");
            }
            return _application.ActiveWorkbook;
        }
    }
}
