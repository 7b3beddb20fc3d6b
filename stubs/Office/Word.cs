// Office stand-in (Microsoft.Office.Interop.Word and Microsoft.Office.Tools.Word): a plain replacement
// for Word's object model, only the members the Word add-in and the host example call. Documents are
// the real .docx files (see OfficeFile); windows are objects with a caption, visibility and state; the
// application events are raised when the host does what a user would (open, activate, type, save,
// print, close, quit), on the thread that created the Application, as Word marshals its object model
// calls.
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using DocumentFormat.OpenXml.Packaging;
    using Microsoft.Office.Core;
    using Microsoft.Office.StandIn;
    using OpenXml = DocumentFormat.OpenXml.Wordprocessing;

    public delegate void ApplicationEvents4_DocumentChangeEventHandler();
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforePrintEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowActivateEventHandler(Document Doc, Window Wn);
    public delegate void ApplicationEvents4_WindowDeactivateEventHandler(Document Doc, Window Wn);
    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);

    public enum WdProtectionType
    {
        wdNoProtection = -1,
        wdAllowOnlyRevisions = 0,
        wdAllowOnlyComments = 1,
        wdAllowOnlyFormFields = 2,
        wdAllowOnlyReading = 3,
    }

    public enum WdWindowState
    {
        wdWindowStateNormal = 0,
        wdWindowStateMaximize = 1,
        wdWindowStateMinimize = 2,
    }

    public class Application
    {
        private readonly OfficeMainWindow _mainWindow;
        private Document _activeDocument;
        private bool _isQuitting;
        private bool _isQuitAfterClose;

        public Application()
        {
            _mainWindow = new OfficeMainWindow("Word");
            LanguageSettings = new OfficeLanguageSettings(CultureInfo.CurrentUICulture);
            Documents = new Documents(this);
            Windows = new Windows(this);
            ProtectedViewWindows = new ProtectedViewWindows();
            Options = new Options { AllowDragAndDrop = true };
            ActivePrinter = "Printer on Ne00:";
        }

        public event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_DocumentBeforePrintEventHandler DocumentBeforePrint;
        public event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
        public event ApplicationEvents4_WindowDeactivateEventHandler WindowDeactivate;
        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;

        /// <summary>
        /// Stand-in only: raised once Word has quit (documents closed), for the host to unload the
        /// add-in and end.
        /// </summary>
        public event EventHandler Quitted;

        public string Version
        {
            get { return "16.0"; }
        }

        public OfficeLanguageSettings LanguageSettings { get; private set; }
        public Documents Documents { get; private set; }
        public Windows Windows { get; private set; }
        public ProtectedViewWindows ProtectedViewWindows { get; private set; }
        public Options Options { get; private set; }
        public string ActivePrinter { get; set; }

        /// <summary>
        /// The number of files queued for saving in the background; the stand-in saves in the
        /// foreground, so none.
        /// </summary>
        public int BackgroundSavingStatus
        {
            get { return 0; }
        }

        /// <summary>
        /// Throws when no document is open, as Word.
        /// </summary>
        public Document ActiveDocument
        {
            get
            {
                if (_activeDocument == null)
                {
                    throw new COMException("This command is not available because no document is open.");
                }
                return _activeDocument;
            }
        }

        internal Document ActiveDocumentOrNull
        {
            get { return _activeDocument; }
        }

        /// <summary>
        /// The insertion point of the active document, where the user types.
        /// </summary>
        public Selection Selection
        {
            get { return new Selection(ActiveDocument); }
        }

        /// <summary>
        /// Stand-in only: true once Quit has gone through.
        /// </summary>
        public bool HasQuit { get; private set; }

        /// <summary>
        /// Closes every document (one that stays open stops the quit) and leaves; SaveChanges as in
        /// Document.Close. Asked for again while it is under way, the quit goes on as it is; asked
        /// for while a document is closing (from its DocumentBeforeClose), it closes the others and
        /// leaves once that close is through.
        /// </summary>
        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            Call(() =>
            {
                if (HasQuit || _isQuitting)
                {
                    return;
                }
                _isQuitting = true;
                foreach (Document doc in Documents.Items.ToList())
                {
                    doc.Close(SaveChanges);
                }
                _isQuitting = false;
                _isQuitAfterClose = Documents.Items.Any(doc => doc.IsClosing);
                QuitIfNoneOpen();
            });
        }

        /// <summary>
        /// A document's close is through (or cancelled): ends a quit that waited for it.
        /// </summary>
        internal void OnDocumentClosed()
        {
            if (_isQuitAfterClose && !Documents.Items.Any(doc => doc.IsClosing))
            {
                _isQuitAfterClose = false;
                QuitIfNoneOpen();
            }
        }

        private void QuitIfNoneOpen()
        {
            if (Documents.Count == 0)
            {
                HasQuit = true;
                if (Quitted != null)
                {
                    Quitted(this, EventArgs.Empty);
                }
            }
        }

        internal void Call(Action action)
        {
            _mainWindow.Call(action);
        }

        /// <summary>
        /// Word's order: the old window deactivates, the active document changes, the new window
        /// activates. Closing the last document still raises DocumentChange.
        /// </summary>
        internal void Activate(Document doc)
        {
            if (_activeDocument == doc)
            {
                return;
            }
            Document previous = _activeDocument;
            _activeDocument = doc;
            if (previous != null && WindowDeactivate != null)
            {
                WindowDeactivate(previous, previous.Window);
            }
            if (DocumentChange != null)
            {
                DocumentChange();
            }
            // A DocumentChange handler may have closed the document or activated another.
            if (doc != null && _activeDocument == doc && WindowActivate != null)
            {
                WindowActivate(doc, doc.Window);
            }
        }

        internal bool OnDocumentBeforeClose(Document doc)
        {
            bool cancel = false;
            if (DocumentBeforeClose != null)
            {
                DocumentBeforeClose(doc, ref cancel);
            }
            return cancel;
        }

        internal bool OnDocumentBeforeSave(Document doc)
        {
            bool saveAsUI = false;
            bool cancel = false;
            if (DocumentBeforeSave != null)
            {
                DocumentBeforeSave(doc, ref saveAsUI, ref cancel);
            }
            return cancel;
        }

        internal bool OnDocumentBeforePrint(Document doc)
        {
            bool cancel = false;
            if (DocumentBeforePrint != null)
            {
                DocumentBeforePrint(doc, ref cancel);
            }
            return cancel;
        }

        internal void OnWindowSelectionChange(Selection selection)
        {
            if (WindowSelectionChange != null)
            {
                WindowSelectionChange(selection);
            }
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application _application;
        internal readonly List<Document> Items = new List<Document>();

        internal Documents(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Opens the file (or activates it when it is already open) and activates it. Only FileName,
        /// PasswordDocument and Visible are used.
        /// </summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null,
            object OpenAndRepair = null, object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            Document doc = null;
            _application.Call(() =>
            {
                string path = Convert.ToString(FileName, CultureInfo.InvariantCulture);
                string fullName = Path.IsPathRooted(path) ? path : Path.GetFullPath(path);
                doc = Items.Find(d => d.FullName == fullName);
                if (doc == null)
                {
                    doc = new Document(_application, fullName, PasswordDocument as string);
                    doc.Window.Visible = !(Visible is bool) || (bool)Visible;
                    Items.Add(doc);
                }
                _application.Activate(doc);
            });
            return doc;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public class Document
    {
        private readonly Application _application;
        private readonly List<string> _typedText = new List<string>();

        internal Document(Application application, string fullName, string password)
        {
            _application = application;
            SetFullName(fullName);
            Password = password;
            CustomDocumentProperties = new DocumentProperties();
            CustomXMLParts = new CustomXMLParts();
            OfficeFile.Load(fullName, CustomDocumentProperties, CustomXMLParts);
            Window = new Window(this) { Caption = Name, Visible = true, WindowState = WdWindowState.wdWindowStateNormal };
            ProtectionType = WdProtectionType.wdNoProtection;
            Saved = true;
        }

        public string FullName { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The password the file is opened with or given later; kept with the document (the
        /// stand-in writes no encrypted file).
        /// </summary>
        public string Password { get; set; }

        public dynamic CustomDocumentProperties { get; private set; }
        public CustomXMLParts CustomXMLParts { get; private set; }
        public bool Saved { get; set; }
        public WdProtectionType ProtectionType { get; private set; }

        /// <summary>
        /// Stand-in only: the document's one window.
        /// </summary>
        public Window Window { get; private set; }

        public void Activate()
        {
            _application.Call(() => _application.Activate(this));
        }

        public void Protect(WdProtectionType Type, object NoReset = null, object Password = null, object UseIRM = null, object EnforceStyleLock = null)
        {
            ProtectionType = Type;
        }

        public void Unprotect(object Password = null)
        {
            ProtectionType = WdProtectionType.wdNoProtection;
        }

        /// <summary>
        /// Raises DocumentBeforeSave; unless a handler cancels, writes the file.
        /// </summary>
        public void Save()
        {
            _application.Call(() =>
            {
                if (_application.OnDocumentBeforeSave(this))
                {
                    return;
                }
                WriteFile(FullName);
            });
        }

        /// <summary>
        /// Raises DocumentBeforeSave; unless a handler cancels, writes the document to FileName, which
        /// it then is. Only FileName, Password and WritePassword are used.
        /// </summary>
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles,
            ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions,
            ref object LineEnding, ref object AddBiDiMarks)
        {
            string path = Convert.ToString(FileName, CultureInfo.InvariantCulture);
            string password = Password as string;
            _application.Call(() =>
            {
                if (_application.OnDocumentBeforeSave(this))
                {
                    return;
                }
                string fullName = Path.IsPathRooted(path) ? path : Path.GetFullPath(path);
                if (fullName != FullName)
                {
                    File.Copy(FullName, fullName, true);
                }
                WriteFile(fullName);
                SetFullName(fullName);
                Window.Caption = Name;
                if (password != null)
                {
                    this.Password = password;
                }
            });
        }

        /// <summary>
        /// Raises DocumentBeforePrint; true when the document went to the active printer.
        /// </summary>
        public bool PrintOut()
        {
            bool printed = false;
            _application.Call(() => printed = !_application.OnDocumentBeforePrint(this));
            return printed;
        }

        /// <summary>
        /// Stand-in only: true while DocumentBeforeClose runs for the document.
        /// </summary>
        internal bool IsClosing { get; private set; }

        /// <summary>
        /// Raises DocumentBeforeClose; unless a handler cancels, saves when SaveChanges is true
        /// (changes are dropped otherwise, as when the user answers Don't Save), closes the window
        /// and activates the next document. A close asked for while the document is already
        /// closing (from a DocumentBeforeClose handler) is the same close.
        /// </summary>
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            _application.Call(() =>
            {
                if (!_application.Documents.Items.Contains(this) || IsClosing)
                {
                    return;
                }
                IsClosing = true;
                bool isCancelled = _application.OnDocumentBeforeClose(this);
                IsClosing = false;
                if (!isCancelled)
                {
                    if (SaveChanges is bool && (bool)SaveChanges && !Saved)
                    {
                        WriteFile(FullName);
                    }
                    _application.Documents.Items.Remove(this);
                    if (_application.ActiveDocumentOrNull == this)
                    {
                        _application.Activate(_application.Documents.Items.LastOrDefault());
                    }
                }
                _application.OnDocumentClosed();
            });
        }

        internal void TypeText(Selection selection, string text)
        {
            _application.Call(() =>
            {
                _application.OnWindowSelectionChange(selection);
                _typedText.Add(text);
                Saved = false;
            });
        }

        private void SetFullName(string fullName)
        {
            FullName = fullName;
            Name = Path.GetFileName(fullName);
        }

        /// <summary>
        /// Writes the custom properties and parts, and the typed text as new paragraphs at the end
        /// of the body.
        /// </summary>
        private void WriteFile(string path)
        {
            OfficeFile.Save(path, CustomDocumentProperties, CustomXMLParts, null);
            if (_typedText.Count > 0)
            {
                using (WordprocessingDocument package = WordprocessingDocument.Open(path, true))
                {
                    OpenXml.Body body = package.MainDocumentPart.Document.Body;
                    foreach (string text in _typedText)
                    {
                        OpenXml.Paragraph paragraph = new OpenXml.Paragraph(new OpenXml.Run(new OpenXml.Text(text)));
                        OpenXml.SectionProperties section = body.GetFirstChild<OpenXml.SectionProperties>();
                        if (section != null)
                        {
                            body.InsertBefore(paragraph, section);
                        }
                        else
                        {
                            body.AppendChild(paragraph);
                        }
                    }
                }
            }
            _typedText.Clear();
            Saved = true;
        }
    }

    /// <summary>
    /// The insertion point of a document's window.
    /// </summary>
    public class Selection
    {
        private readonly Document _document;

        internal Selection(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Typing: the selection moves (WindowSelectionChange) and the document is left unsaved.
        /// </summary>
        public void TypeText(string Text)
        {
            _document.TypeText(this, Text);
        }
    }

    public class Window
    {
        internal Window(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
        public string Caption { get; set; }
        public bool Visible { get; set; }
        public WdWindowState WindowState { get; set; }
    }

    /// <summary>
    /// The windows of the open documents, hidden ones included.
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
            get { return _application.Documents.Items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _application.Documents.Items.Select(d => d.Window).ToList().GetEnumerator();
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

    public class Options
    {
        public bool AllowDragAndDrop { get; set; }
    }
}

namespace Microsoft.Office.Tools.Word
{
    /// <summary>
    /// The factory VSTO hands a Word add-in's constructor.
    /// </summary>
    public class ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }
}
