// Office stand-in (Microsoft.Office.Interop.Excel): a plain replacement for Excel's object model,
// only the members the Excel add-in and the host example call. Workbooks are the real .xlsx files
// (see OfficeFile); windows are objects with a caption, visibility and state; the application events
// are raised when the host does what a user would (open, activate, edit, save, print, close, quit),
// on the thread that created the Application, as Excel marshals its object model calls.
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Office.Core;
    using Microsoft.Office.StandIn;

    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_WorkbookBeforePrintEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public enum XlWindowState
    {
        xlMaximized = -4137,
        xlMinimized = -4140,
        xlNormal = -4143,
    }

    public class Application
    {
        private readonly OfficeMainWindow _mainWindow;
        private readonly Dictionary<string, object> _keys = new Dictionary<string, object>();

        public Application()
        {
            _mainWindow = new OfficeMainWindow("Excel");
            LanguageSettings = new OfficeLanguageSettings(CultureInfo.CurrentUICulture);
            Workbooks = new Workbooks(this);
            Windows = new Windows(this);
            ProtectedViewWindows = new ProtectedViewWindows();
            ActivePrinter = "Printer on Ne00:";
            CellDragAndDrop = true;
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WorkbookBeforePrintEventHandler WorkbookBeforePrint;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        /// <summary>
        /// Stand-in only: raised once Excel has quit (workbooks closed), for the host to unload the
        /// add-in and end.
        /// </summary>
        public event EventHandler Quitted;

        public string Version
        {
            get { return "16.0"; }
        }

        /// <summary>
        /// The handle of Excel's (hidden) main window.
        /// </summary>
        public int Hwnd
        {
            get { return _mainWindow.Handle.ToInt32(); }
        }

        public OfficeLanguageSettings LanguageSettings { get; private set; }
        public Workbooks Workbooks { get; private set; }
        public Windows Windows { get; private set; }
        public ProtectedViewWindows ProtectedViewWindows { get; private set; }
        public Workbook ActiveWorkbook { get; internal set; }
        public string ActivePrinter { get; set; }
        public bool CellDragAndDrop { get; set; }

        /// <summary>
        /// Stand-in only: true once Quit has gone through.
        /// </summary>
        public bool HasQuit { get; private set; }

        /// <summary>
        /// An empty procedure disables the key; Missing gives it back its normal action.
        /// </summary>
        public void OnKey(string Key, object Procedure)
        {
            if (Procedure == null || Procedure == Type.Missing)
            {
                _keys.Remove(Key);
            }
            else
            {
                _keys[Key] = Procedure;
            }
        }

        /// <summary>
        /// Stand-in only: whether Excel runs the key's normal action.
        /// </summary>
        public bool IsKeyEnabled(string Key)
        {
            return !_keys.ContainsKey(Key);
        }

        /// <summary>
        /// Closes every workbook (a workbook that stays open stops the quit) and leaves.
        /// </summary>
        public void Quit()
        {
            Call(() =>
            {
                if (HasQuit)
                {
                    return;
                }
                Workbooks.Close();
                if (Workbooks.Count == 0)
                {
                    HasQuit = true;
                    if (Quitted != null)
                    {
                        Quitted(this, EventArgs.Empty);
                    }
                }
            });
        }

        internal void Call(Action action)
        {
            _mainWindow.Call(action);
        }

        internal void Activate(Workbook wb)
        {
            if (ActiveWorkbook == wb)
            {
                return;
            }
            Workbook previous = ActiveWorkbook;
            ActiveWorkbook = wb;
            if (previous != null && WorkbookDeactivate != null)
            {
                WorkbookDeactivate(previous);
            }
            if (wb != null && WorkbookActivate != null)
            {
                WorkbookActivate(wb);
            }
        }

        internal void OnWorkbookOpen(Workbook wb)
        {
            if (WorkbookOpen != null)
            {
                WorkbookOpen(wb);
            }
        }

        internal bool OnWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (WorkbookBeforeClose != null)
            {
                WorkbookBeforeClose(wb, ref cancel);
            }
            return cancel;
        }

        internal bool OnWorkbookBeforeSave(Workbook wb)
        {
            bool cancel = false;
            if (WorkbookBeforeSave != null)
            {
                WorkbookBeforeSave(wb, false, ref cancel);
            }
            return cancel;
        }

        internal void OnWorkbookAfterSave(Workbook wb, bool success)
        {
            if (WorkbookAfterSave != null)
            {
                WorkbookAfterSave(wb, success);
            }
        }

        internal bool OnWorkbookBeforePrint(Workbook wb)
        {
            bool cancel = false;
            if (WorkbookBeforePrint != null)
            {
                WorkbookBeforePrint(wb, ref cancel);
            }
            return cancel;
        }

        internal void OnSheetSelectionChange(Worksheet sheet, Range target)
        {
            if (SheetSelectionChange != null)
            {
                SheetSelectionChange(sheet, target);
            }
        }

        internal void OnSheetChange(Worksheet sheet, Range target)
        {
            if (SheetChange != null)
            {
                SheetChange(sheet, target);
            }
        }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _application;
        internal readonly List<Workbook> Items = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Opens the file (or activates it when it is already open), raises WorkbookOpen and
        /// activates it. Only Filename and Password are used.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            Workbook wb = null;
            _application.Call(() =>
            {
                string fullName = Path.IsPathRooted(Filename) ? Filename : Path.GetFullPath(Filename);
                wb = Items.Find(w => w.FullName == fullName);
                if (wb == null)
                {
                    wb = new Workbook(_application, fullName, Password as string);
                    Items.Add(wb);
                    _application.OnWorkbookOpen(wb);
                }
                _application.Activate(wb);
            });
            return wb;
        }

        /// <summary>
        /// Closes every workbook, each as Workbook.Close would.
        /// </summary>
        public void Close()
        {
            _application.Call(() =>
            {
                foreach (Workbook wb in Items.ToList())
                {
                    wb.Close();
                }
            });
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public class Workbook
    {
        private readonly Application _application;
        private readonly Dictionary<string, Dictionary<string, string>> _editedCells = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<Worksheet> _sheets;
        private bool _isClosing;

        internal Workbook(Application application, string fullName, string password)
        {
            _application = application;
            FullName = fullName;
            Name = Path.GetFileName(fullName);
            Password = password;
            CustomDocumentProperties = new DocumentProperties();
            CustomXMLParts = new CustomXMLParts();
            OfficeFile.Load(fullName, CustomDocumentProperties, CustomXMLParts);
            _sheets = OfficeFile.GetSheetNames(fullName).Select(name => new Worksheet(this, name)).ToList();
            Window = new Window { Caption = Name, Visible = true, WindowState = XlWindowState.xlNormal };
            Saved = true;
            EnableAutoRecover = true;
        }

        public string FullName { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The password the file is opened with or given later; kept with the workbook (the stand-in
        /// writes no encrypted file).
        /// </summary>
        public string Password { get; set; }

        public dynamic CustomDocumentProperties { get; private set; }
        public CustomXMLParts CustomXMLParts { get; private set; }
        public bool Saved { get; set; }
        public bool RemovePersonalInformation { get; set; }
        public bool EnableAutoRecover { get; set; }

        public Worksheet ActiveSheet
        {
            get { return _sheets.FirstOrDefault(); }
        }

        /// <summary>
        /// Stand-in only: the workbook's one window.
        /// </summary>
        public Window Window { get; private set; }

        public void Activate()
        {
            _application.Call(() => _application.Activate(this));
        }

        /// <summary>
        /// Removes workbook structure protection; the stand-in keeps no structure protection.
        /// </summary>
        public void Unprotect(object Password)
        {
        }

        /// <summary>
        /// Raises WorkbookBeforeSave; unless a handler cancels, writes the file and raises
        /// WorkbookAfterSave.
        /// </summary>
        public void Save()
        {
            _application.Call(() =>
            {
                if (_application.OnWorkbookBeforeSave(this))
                {
                    return;
                }
                WriteFile();
                _application.OnWorkbookAfterSave(this, true);
            });
        }

        /// <summary>
        /// Raises WorkbookBeforePrint; true when the workbook went to the active printer.
        /// </summary>
        public bool PrintOut()
        {
            bool printed = false;
            _application.Call(() => printed = !_application.OnWorkbookBeforePrint(this));
            return printed;
        }

        /// <summary>
        /// Raises WorkbookBeforeClose; unless a handler cancels, saves when SaveChanges is true
        /// (changes are dropped otherwise, as when the user answers Don't Save), closes the window
        /// and activates the next workbook. A close asked for while the workbook is already closing
        /// (from a WorkbookBeforeClose handler) is the same close.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            _application.Call(() =>
            {
                if (!_application.Workbooks.Items.Contains(this) || _isClosing)
                {
                    return;
                }
                _isClosing = true;
                bool isCancelled = _application.OnWorkbookBeforeClose(this);
                _isClosing = false;
                if (isCancelled)
                {
                    return;
                }
                if (SaveChanges is bool && (bool)SaveChanges && !Saved)
                {
                    WriteFile();
                }
                _application.Workbooks.Items.Remove(this);
                if (_application.ActiveWorkbook == this)
                {
                    _application.Activate(_application.Workbooks.Items.LastOrDefault());
                }
            });
        }

        internal void Edit(Worksheet sheet, Range target, string text)
        {
            _application.Call(() =>
            {
                _application.OnSheetSelectionChange(sheet, target);
                if (!_editedCells.ContainsKey(sheet.Name))
                {
                    _editedCells[sheet.Name] = new Dictionary<string, string>();
                }
                _editedCells[sheet.Name][target.Address] = text;
                Saved = false;
                _application.OnSheetChange(sheet, target);
            });
        }

        private void WriteFile()
        {
            OfficeFile.Save(FullName, CustomDocumentProperties, CustomXMLParts, _editedCells);
            _editedCells.Clear();
            Saved = true;
        }
    }

    public class Worksheet
    {
        internal Worksheet(Workbook workbook, string name)
        {
            Parent = workbook;
            Name = name;
        }

        public Workbook Parent { get; private set; }
        public string Name { get; private set; }

        public Range get_Range(string Cell)
        {
            return new Range(this, Cell.ToUpperInvariant());
        }
    }

    public class Range
    {
        private readonly Worksheet _sheet;

        internal Range(Worksheet sheet, string address)
        {
            _sheet = sheet;
            Address = address;
        }

        public string Address { get; private set; }

        /// <summary>
        /// Typing a value into the cell: selects it (SheetSelectionChange), changes it (SheetChange)
        /// and leaves the workbook unsaved.
        /// </summary>
        public object Value2
        {
            set { _sheet.Parent.Edit(_sheet, this, Convert.ToString(value, CultureInfo.InvariantCulture)); }
        }
    }

    public class Window
    {
        public string Caption { get; set; }
        public bool Visible { get; set; }
        public XlWindowState WindowState { get; set; }
    }

    /// <summary>
    /// The windows of the open workbooks.
    /// </summary>
    public class Windows : IEnumerable
    {
        private readonly Application _application;

        internal Windows(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return _application.Workbooks.Items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _application.Workbooks.Items.Select(w => w.Window).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// The stand-in opens no file in Protected View.
    /// </summary>
    public class ProtectedViewWindows
    {
        public int Count
        {
            get { return 0; }
        }
    }
}
