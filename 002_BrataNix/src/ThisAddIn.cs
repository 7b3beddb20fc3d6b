/*
 * Applies protected-document handling to Excel workbooks through a shared document manager. When a
 * workbook that carries a true BookendDocument custom property is activated, the add-in reads
 * encrypted metadata from a custom XML part named by the BookendMetadataID property, registers or
 * activates the document in the manager, starts capture blocking and disables F12. Excel events
 * wired in ThisAddIn_Startup (activate, before close, before and after save, before print,
 * deactivate) send closes and saves through the manager's confirm and background-save logic.
 * Ribbon state comes from delegates set on the object made in CreateRibbonExtensibilityObject.
 * Shutdown clears old temp files, stops services and workers, then quits Excel and kills its own
 * process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Excel.Extensions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

using AddInCoreAPI;
using AddInCoreAPI.BusinessLogic;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.Utility;
using FenveNor;

using System.Threading;
using System.Runtime.CompilerServices;

using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Packaging;

using System.Xml.Linq;

namespace BrataNix
{
    public partial class ThisAddIn : IBookEndOffice
    {
        /// <summary>
        /// Backing field for DocManager. It is created on first read of that property, not in the
        /// constructor.
        /// </summary>
        private IDocumentManager _docManager;
        /// <summary>
        /// Ribbon object made in CreateRibbonExtensibilityObject. Handlers call its Set...Delegate
        /// methods and then ribbon.Invalidate so Office asks the callbacks again. Members that read
        /// it do so inside try blocks, so a null ribbon is logged and the member falls back.
        /// </summary>
        private BookendRibbon _caldeliaControls;
        /// <summary>
        /// Set to "12.0" by the constructor. It is matched with Contains against
        /// Application.Version to spot Office 2007.
        /// </summary>
        private string Office2007Version;
        /// <summary>
        /// Lock taken by every background thread that AfterSaveWorkbook starts, so their
        /// wait-then-SaveContent sequences run one after another.
        /// </summary>
        private object _lockSaveContent;
        /// <summary>
        /// Lock taken by the thread in RestartApplication, so two restart prompts from the
        /// blacklist checker are not handled at the same time.
        /// </summary>
        private object _lockRestartApp;
        /// <summary>
        /// Set when the screenshot watcher thread is started, so later activations of protected
        /// workbooks do not start another one.
        /// </summary>
        private bool isStartcheckingInsertScreenShot;
        /// <summary>
        /// Exit flag for the screenshot watcher loop. ThisAddIn_Shutdown sets it.
        /// </summary>
        private bool isStopcheckingInsertScreenShot;
        /// <summary>
        /// Set once the screenshot gallery has been disabled, so the watcher does not keep
        /// resetting the ribbon delegate every second.
        /// </summary>
        private bool isCheckingInsertScreenShot;

        /// <summary>
        /// SheetSelectionChange sets this to true. HandleWorkbookBeforeClose,
        /// Application_WorkbookBeforeSave and AfterSaveWorkbook all check it before they run the
        /// confirm-and-save flow.
        /// </summary>
        public bool isChangeContent { get; set; }

        /// <summary>
        /// Tells DocManager.SaveContent whether the save came from a close. The close path sets it
        /// to true and the plain save path sets it to false.
        /// </summary>
        public bool isClosedocumentEvent { get; set; }

        /// <summary>
        /// The first read creates a DocumentManager bound to this add-in. A caller can replace the
        /// instance through the setter.
        /// </summary>
        public IDocumentManager DocManager
        {
            get
            {
                if (_docManager == null)
                {
                    _docManager = new DocumentManager(this);
                }
                return _docManager;
            }
            set
            {
                _docManager = value;
            }
        }

        /// <summary>
        /// Reads and writes the license field on the settings singleton directly. SaveSetting is
        /// what writes it to disk.
        /// </summary>
        public string LicenseInfoSetting
        {
            get
            {
                return AddInCoreAPI.Model.ReadWriteSettingsXML.Instance._licenseInfoSetting;
            }
            set
            {
                AddInCoreAPI.Model.ReadWriteSettingsXML.Instance._licenseInfoSetting = value;
            }
        }

        /// <summary>
        /// Writes the current LicenseInfoSetting through the settings singleton. Failures are
        /// logged and not rethrown.
        /// </summary>
        public void SaveSetting()
        {
            try
            {
                AddInCoreAPI.Model.ReadWriteSettingsXML.Instance.WriteAccountLicenseSettingsXML(LicenseInfoSetting);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Finds the open workbook with this exact full path, then scans its custom document
        /// properties for the first name that matches exactly (case-sensitive). It returns that
        /// value, or null when the workbook is not open, the property is missing, or an error
        /// occurs. The dynamic return type lets callers assign the result to a string or cast it to
        /// bool without an explicit conversion.
        /// </summary>
        public dynamic GetValueProperty(string propertyName, string fullPath)
        {
            object result = null;
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    foreach (Microsoft.Office.Core.DocumentProperty docPro in wb.CustomDocumentProperties)
                    {
                        if (docPro.Name.Equals(propertyName))
                        {
                            result = docPro.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetValueProperty Exception", ex);
            }
            return result;

        }

        /// <summary>
        /// Returns true only when GetValueProperty gives a non-null value. So a property that
        /// exists but holds null counts as missing, and so does any workbook that is not open.
        /// </summary>
        public bool CheckPropertyExist(string propertyName, string fullPath)
        {
            bool result = true;
            try
            {
                object valueProperty = GetValueProperty(propertyName, fullPath);
                if (valueProperty == null)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logging.Instance.Error("ThisAddIn_CheckPropertyExist Exception ", ex);
            }

            return result;
        }

        /// <summary>
        /// Grants full access on the path, then finds the custom XML part by id and returns the
        /// text of the root's "data" child. It returns an empty string when the workbook is not
        /// open, no part has that id, or the element is missing. A parse or COM error also hides
        /// the waiting dialog and shows a localized error box.
        /// </summary>
        public string ReadCustomXMLPart(string idCustomXMLPart, string fullPath)
        {
            string result = String.Empty;
            try
            {
                Util.SetFullAccessControlToPath(fullPath, "EXCEL ReadCustomXMLPart");
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    Microsoft.Office.Core.CustomXMLPart customXMLPart = wb.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (customXMLPart != null)
                    {
                        XDocument customXMLData = XDocument.Parse(customXMLPart.XML);
                        // Root.Element("data") matches the shape WriteCustomXMLPart produces:
                        // <BookendDocument><data>content</data></BookendDocument>.
                        XElement element = customXMLData.Root.Element("data");
                        if (element != null)
                        {
                            result = element.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DocManager.ShowWaitingDialog(false);
                System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["ReadFileException"] + " \n" + ex.Message, AddInCoreAPI.LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                Logging.Instance.Error("Excel ReadCustomXMLPart Exception ", ex);
            }

            return result;
        }

        /// <summary>
        /// Replaces, and does not edit, the part: it deletes any part with the given id, then adds
        /// a new part. It returns the new part's Id, so the caller must store that id where
        /// GetMetaDataEncrypted looks for it (the BookendMetadataID property). An empty string
        /// means no workbook matched or the add failed.
        /// </summary>
        public string WriteCustomXMLPart(string idCustomXMLPart, string content, string fullPath)
        {
            string result = string.Empty;
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    Microsoft.Office.Core.CustomXMLPart customXMLPart = wb.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (customXMLPart != null)
                    {
                        customXMLPart.Delete();
                    }

                    // The content is placed into the XML without escaping. It must already be
                    // valid XML text, because a raw '<' or '&' would make Add throw, and the
                    // method would then log the error and return an empty string.
                    string strXML = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><BookendDocument><data>{0}</data></BookendDocument>", content);
                    Microsoft.Office.Core.CustomXMLPart xmlPart = wb.CustomXMLParts.Add(strXML, Missing.Value);
                    if (xmlPart != null)
                    {
                        result = xmlPart.Id;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Only updates a property that CheckPropertyExist already sees (present with a non-null
        /// value) and returns true when it does. It never creates a property; AddPropertyDocument
        /// does that.
        /// </summary>
        public bool UpdatePropertyDocument(string propertyName, object value, string fullPath)
        {
            bool result = false;
            try
            {
                if (CheckPropertyExist(propertyName, fullPath) == true)
                {
                    Excel.Workbook wb = GetWorkbook(fullPath);
                    // The custom properties collection is late-bound, so indexing by name and
                    // setting Value go through COM dispatch.
                    wb.CustomDocumentProperties[propertyName].Value = value;
                    result = true;
                }

            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Adds the value as a string-typed custom property that is not linked to cell content
        /// (LinkToContent is false). Nothing is done when the workbook is not open, and errors are
        /// logged.
        /// </summary>
        public void AddPropertyDocument(string propertyName, object value, string fullPath)
        {
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    wb.CustomDocumentProperties.Add(propertyName, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, value);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Sets the workbook's open password. A null or empty password also calls Unprotect without
        /// a password argument.
        /// </summary>
        public void SetPassword(string password, string fullPath)
        {
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    wb.Password = password;
                    if (string.IsNullOrEmpty(password) == true)
                    {
                        wb.Unprotect(Missing.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Returns true both after a save and when no open workbook matches the path. It returns
        /// false only when an exception is thrown.
        /// </summary>
        public bool Save(string fullPath, bool isSave)
        {
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);

                if (wb != null)
                {
                    // Turned off before each save so Excel does not strip personal information
                    // from the file's properties when it writes the file.
                    wb.RemovePersonalInformation = false;
                    wb.Save();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_Save Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Does nothing on Office 2007. On other versions it opens the file, passing the password
        /// in Workbooks.Open's fifth position (Password), with every other argument left as
        /// Missing.
        /// </summary>
        public void OpenDocument(string path, bool visible, string password)
        {
            try
            {
                string version = this.Application.Version.ToString();
                // For example, Version "12.0" matches and the method returns; "16.0" does not
                // match and the workbook opens.
                if (version.Contains(Office2007Version))
                {
                    return;
                }

                Application.Workbooks.Open(path, Missing.Value, Missing.Value, Missing.Value, password, Missing.Value,
                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                           Missing.Value, Missing.Value, Missing.Value);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Opens the stream as a spreadsheet package and counts Open XML SDK validation errors. It
        /// returns true only when there are none. A stream that is not a valid spreadsheet package
        /// throws, which is logged and gives false.
        /// </summary>
        public bool ValidateStream(Stream streamDocument)
        {
            try
            {
                var validator = new OpenXmlValidator();
                using (var doc = SpreadsheetDocument.Open(streamDocument, true))
                {
                    var count = validator.Validate(doc).Count();
                    return count == 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Shows or hides the window that GetDocumentWindow finds by caption. If no window matches,
        /// nothing happens.
        /// </summary>
        public void VisibleDocumentWindow(string fullPath, bool isVisible)
        {
            try
            {
                Excel.Window window = this.GetDocumentWindow(fullPath);
                if (window != null)
                {
                    window.Visible = isVisible;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_VisibleDocumentWindow Exception", ex);
            }
        }

        /// <summary>
        /// Closes the matching workbook with SaveChanges set to false, so unsaved edits are dropped
        /// without a prompt.
        /// </summary>
        public void CloseDocument(string fullPath)
        {
            try
            {
                Excel.Workbook wb = GetWorkbook(fullPath);
                if (wb != null)
                {
                    wb.Close(false, Missing.Value, Missing.Value);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_CloseDocument Exception", ex);
            }
        }

        /// <summary>
        /// Stops capture blocking and restores F12 first. Then it quits Excel when
        /// GetListOpenDocument reports exactly one open document (protected-view windows included);
        /// otherwise it closes only the active workbook without saving.
        /// </summary>
        public void CloseActiveDocument()
        {
            try
            {
                DocManager.StopBlockCapture();
                EnableF12();

                if (GetListOpenDocument() == 1)
                {
                    Application.Quit();
                }
                else if (Application.ActiveWorkbook != null)
                {
                    Application.ActiveWorkbook.Close(false, Missing.Value, Missing.Value);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Reads metadata in two steps. The BookendMetadataID property holds a custom XML part id,
        /// and that part's data element holds the encrypted metadata. An empty string comes back
        /// when the property, the id or the part is missing.
        /// </summary>
        public string GetMetaDataEncrypted(string fullPath)
        {
            string result = string.Empty;
            try
            {
                Logging.Instance.Info("EXCEL GetMetaData from file path=" + fullPath);
                Util.SetFullAccessControlToPath(fullPath, "GetMetaDataEncrypted");
                if (CheckPropertyExist("BookendMetadataID", fullPath) == true)
                {
                    // Assigning the dynamic result to a string fails at run time if the property
                    // holds a non-string value. That failure is caught below and leaves the result
                    // empty.
                    string idCustomXMLPart = GetValueProperty("BookendMetadataID", fullPath);
                    if (string.IsNullOrWhiteSpace(idCustomXMLPart) == false)
                    {
                        result = ReadCustomXMLPart(idCustomXMLPart, fullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Renames the matching window. GetDocumentWindow finds windows by caption, so once the
        /// caption differs from the file name, later lookups only succeed if the document model's
        /// Caption holds the new text.
        /// </summary>
        public void SetCaptionForDocument(string caption, string fullPath)
        {
            try
            {
                Excel.Window window = this.GetDocumentWindow(fullPath);
                if (window != null)
                {
                    window.Caption = caption;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_SetCaptionForDocument Exception ", ex);
            }
        }

        /// <summary>
        /// isActive true minimizes the window and false maximizes it. Nothing happens when no
        /// window matches.
        /// </summary>
        public void SetMinimizeDocument(string fullPath, bool isActive)
        {
            try
            {
                Excel.Window window = this.GetDocumentWindow(fullPath);
                if (window != null)
                {
                    if (isActive == true)
                    {
                        window.WindowState = Excel.XlWindowState.xlMinimized;
                    }
                    else
                    {
                        window.WindowState = Excel.XlWindowState.xlMaximized;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Ribbon enable callback used for protected workbooks and their working copies. Controls
        /// whose id ends in "GroupRecoverUnsavedFiles" or contains "SheetMoveOrCopy" are always
        /// disabled. All others are decided by the document manager, which has a separate rule set
        /// for Office 2007.
        /// </summary>
        public bool GetEnabled(string controlId)
        {
            try
            {
                if (controlId.EndsWith("GroupRecoverUnsavedFiles")) return false;
                if (controlId.Contains("SheetMoveOrCopy"))
                {
                    return false;
                }
                // The version check depends on CreateRibbonExtensibilityObject having created
                // _caldeliaControls. Any exception leaves the control disabled.
                if (_caldeliaControls.isVersion2007)
                {
                    return DocManager.GetEnabled2007(controlId, DocumentType.Excel);
                }
                return DocManager.GetEnabled(controlId, DocumentType.Excel);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Enable callback used for ordinary workbooks; the document manager's default rules decide
        /// each control. Any error disables the control.
        /// </summary>
        public bool GetEnabledDefault(string controlId)
        {
            try
            {
                return DocManager.GetEnabledDefault(controlId, DocumentType.Excel);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        public void OnUnlockDocument(string control)
        {
            try
            {
                string fullPath = Application.ActiveWorkbook.FullName;
                string fullPathOriginal = DocManager.GetOriginalDocumentPath(fullPath);
                if (fullPathOriginal != string.Empty)
                {
                    string fileName = Path.GetFileName(fullPathOriginal);
                    string unlockFileName = "unlock_" + fileName;
                    string unlockFile = Path.Combine(Path.GetDirectoryName(fullPathOriginal), unlockFileName);

                    UnlockType unlockType = DocManager.ShowUnlockComfirmingDialog(ref unlockFile);
                    if (unlockType == UnlockType.Cancel)
                    {
                        return;
                    }

                    IDocumentModel documentModel = DocManager.GetDocumentByPath(fullPath);
                    DocManager.OpenUnlockDocument(documentModel, fullPathOriginal, unlockFile);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Label callbacks for the ribbon's tab and its help, network and unlock buttons. Each one
        /// returns a fixed localized string whatever controlId is passed, or an empty label if
        /// lookup fails.
        /// </summary>
        public string GetLabelTab(string controlId)
        {
            try
            {
                return AddInCoreAPI.LanguageManager.Instance()["tabHoGoHelp"];
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        public string GetLabelHelp(string controlId)
        {
            try
            {
                return AddInCoreAPI.LanguageManager.Instance()["btnHelp"];
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        public string GetLabelNetwork(string controlId)
        {
            try
            {
                return AddInCoreAPI.LanguageManager.Instance()["btnNetwork"];
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        public string GetLabelUnlock(string controlId)
        {
            try
            {
                return AddInCoreAPI.LanguageManager.Instance()["btUnlock"];
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        /// <summary>
        /// Counts open documents as workbooks plus protected-view windows. For example, 1 workbook
        /// and 1 protected-view window gives 2. The protected-view collection is skipped on Office
        /// 2007. Any error returns 0, and callers only act on a count of exactly 1, so an error
        /// never triggers their quit or close-all paths.
        /// </summary>
        public int GetListOpenDocument()
        {
            int openDocumentCount = 0;
            try
            {
                if (!_caldeliaControls.isVersion2007)
                {
                    openDocumentCount = Application.ProtectedViewWindows.Count;
                }
                openDocumentCount = openDocumentCount + Application.Workbooks.Count;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetListOpenDocument Exception ", ex);
                return 0;
            }
            return openDocumentCount;
        }

        /// <summary>
        /// The same instance is handed to Office and kept here, so delegates set later by the event
        /// handlers reach the ribbon Office displays.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            try
            {
                // Every other member uses _caldeliaControls. If this fails, null is returned and
                // no custom ribbon loads.
                _caldeliaControls = new BookendRibbon();
                return _caldeliaControls;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return null;
            }
        }

        #region "Private Method"

        /// <summary>
        /// Looks for an open workbook whose FullName equals the path exactly (case-sensitive, no
        /// normalization) and returns the first match, or null when none matches or enumeration
        /// fails.
        /// </summary>
        private Excel.Workbook GetWorkbook(string fullPath)
        {
            Excel.Workbook wb = null;
            try
            {
                foreach (Excel.Workbook workbook in Application.Workbooks)
                {
                    if (workbook.FullName.Equals(fullPath))
                    {
                        wb = workbook;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetWorkbook Exception", ex);
                wb = null;
            }

            return wb;
        }

        /// <summary>
        /// Finds a window for the path by caption. A window matches if its caption equals either
        /// the file name or the Caption of the document model registered for the path. For example,
        /// "C:\x\report.xlsx" tries "report.xlsx" and the model's caption, and the first window
        /// matching either is returned. Null comes back for an empty path or no match.
        /// </summary>
        private Excel.Window GetDocumentWindow(string fullPath)
        {
            Excel.Window windowResult = null;
            try
            {
                if (string.IsNullOrEmpty(fullPath) == false)
                {
                    string fileName = this.GetNameFromFullPath(fullPath);
                    string caption = fileName;
                    IDocumentModel documentModel = DocManager.GetDocumentByPath(fullPath);
                    if (documentModel != null)
                    {
                        caption = documentModel.Caption;
                    }

                    foreach (Excel.Window window in Application.Windows)
                    {
                        if (!fileName.Equals(window.Caption) &&
                            !caption.Equals(window.Caption))
                        {
                            continue;
                        }
                        windowResult = window;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetDocumentWindow Exception", ex);
            }

            return windowResult;
        }

        /// <summary>
        /// Returns the file-name part of a path, or an empty string for a null or empty path or on
        /// error.
        /// </summary>
        private string GetNameFromFullPath(string path)
        {
            try
            {
                string fileName = string.Empty;
                if (string.IsNullOrEmpty(path) == false)
                {
                    fileName = Path.GetFileName(path);
                }
                return fileName;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        /// <summary>
        /// Tells whether a workbook needs protected handling. If BookendDocument exists, its value
        /// decides; a false value returns false without checking anything else. If the property is
        /// absent, the workbook counts as protected when the document manager knows an original
        /// path for it, which marks a working copy. A non-bool property value makes the cast throw,
        /// and the result is false.
        /// </summary>
        private bool CheckCaldeLiaOffice(string fullPath)
        {
            try
            {
                if (CheckPropertyExist("BookendDocument", fullPath) == true)
                {
                    if ((bool)GetValueProperty("BookendDocument", fullPath) == true)
                        return true;
                }
                else
                {
                    if (!string.IsNullOrEmpty(DocManager.GetOriginalDocumentPath(fullPath)))
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
            return false;
        }

        #endregion

        #region Event Processing

        /// <summary>
        /// Runs on every workbook activation and picks one of three paths. A workbook with the
        /// BookendDocument property gets full protection when the value is true. A working copy
        /// known to the document manager gets protection plus the blacklist checker. Any other
        /// workbook gets the default ribbon rules and F12 back. The whole handler is skipped while
        /// the blacklist message box is open.
        /// </summary>
        private void WorkbookActivateHandler(Excel.Workbook wb)
        {
            try
            {
                if (BlackListAddInChecker.isOpenMessageBox)
                {
                    return;
                }

                DocManager.StartWorker();
                // Language detection is hooked up and started only while the language manager
                // reports it is not ready. The callbacks supply the Office UI language and refresh
                // ribbon labels.
                if (LanguageManager.Instance().isReady == false)
                {
                    LanguageManager.Instance().DetectLanguage +=
                        new LanguageManager.DetectLanguageDelegate(
                            DetectLanguageOffice);
                    LanguageManager.Instance().UpdateTextControl +=
                        new LanguageManager.UpdateTextControlDelegate(UpdateTextControlLanguage);
                    LanguageManager.Instance().Initializelanguage();
                }

                String fullPath = wb.FullName;
                if (CheckPropertyExist("BookendDocument", fullPath) == true)
                {
                    // A BookendDocument property with a false value skips all protection steps.
                    // Such a workbook only gets the ribbon delegates set below.
                    if ((bool)GetValueProperty("BookendDocument", fullPath) == true)
                    {
                        string version = this.Application.Version.ToString();
                        Logging.Instance.Info("WorkbookActivateHandler fullPath: " + fullPath);
                        // Office 2007 shows a not-supported message and returns before any
                        // service, capture block or ribbon delegate is set up.
                        if (version.Contains(Office2007Version))
                        {
                            System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["PPTX_Notsupport"]);
                            return;
                        }

                        // Order of protection steps: start the service client, start the
                        // screenshot watcher (one per session), block capture, disable F12, then
                        // copy the clipboard.
                        MSOPServiceClient.Instance().StartUpMSOPService(DocumentType.Excel);
                        CheckDisableInsertScreenShotStartup();
                        DocManager.StartBlockCapture();
                        DisableF12();
                        ClipBoardManagement.Instance.CopyClipboard();

                        // The metadata is built from the encrypted string. If ValidateData fails,
                        // nothing is registered, but the ribbon delegates below are still set.
                        IDocumentMetaData doc = new DocumentMetaData(GetMetaDataEncrypted(fullPath));
                        if (doc.ValidateData() == true)
                        {
                            doc.MetaDataId = GetValueProperty("BookendMetadataID", fullPath);
                            // Documents are matched by ContentId. An unknown id opens and
                            // registers the document, using the workbook's Name as caption. The
                            // same id at the same path just makes it active again. The same id
                            // already open from another path shows a message and registers
                            // nothing.
                            IDocumentModel documentModel = DocManager.GetDocument(doc.ContentId);
                            if (documentModel == null)
                            {
                                string caption = wb.Name;
                                DocManager.OpenDocument(doc, caption, fullPath, true, DocumentType.Excel);
                            }
                            else if (fullPath.Equals(documentModel.FullPath))
                            {
                                DocManager.ActiveDocument(fullPath);
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["ExistedDocumentMessage"]);
                            }
                        }
                    }

                    // Reached for any workbook that has the property, whatever its value, unless
                    // the Office 2007 return was taken. Invalidate makes Office ask the new
                    // callbacks again.
                    _caldeliaControls.SetEnableDelegate(new EnableControlDelegate(this.GetEnabled));
                    _caldeliaControls.SetUnlockDelegate(new UnlockControlDelegate(this.OnUnlockDocument));
                    _caldeliaControls.ribbon.Invalidate();
                }
                else
                {
                    // No property, but the manager maps this path to an original, so this is a
                    // working copy. Protection is applied again and the blacklist checker watches
                    // this path until deactivation stops it.
                    string originalPath = DocManager.GetOriginalDocumentPath(fullPath);
                    if (!string.IsNullOrEmpty(originalPath))
                    {
                        ClipBoardManagement.Instance.CopyClipboard();
                        DocManager.ActiveDocument(originalPath);
                        DocManager.StartBlockCapture();
                        DisableF12();
                        _caldeliaControls.SetEnableDelegate(new EnableControlDelegate(this.GetEnabled));
                        _caldeliaControls.SetUnlockDelegate(new UnlockControlDelegate(this.OnUnlockDocument));
                        _caldeliaControls.ribbon.Invalidate();

                        BlackListAddInChecker.Instance().Start(fullPath);
                    }
                    else
                    {
                        // Ordinary workbook: the default enable rules apply, the blacklist checker
                        // stops and F12 works again.
                        _caldeliaControls.SetEnableDelegate(new EnableControlDelegate(this.GetEnabledDefault));
                        _caldeliaControls.SetUnlockDelegate(new UnlockControlDelegate(this.OnUnlockDocument));
                        _caldeliaControls.ribbon.Invalidate();

                        BlackListAddInChecker.Instance().Stop();
                        EnableF12();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_WorkbookActivateHandler Exception", ex);
            }
        }

        /// <summary>
        /// Decides whether Excel may close a workbook. While a background save or upload runs,
        /// every close is cancelled. For protected workbooks, the manager's status and
        /// isChangeContent choose between closing silently, asking whether to save, or leaving
        /// Excel's own prompt. For other workbooks, the add-in may quit Excel or close all
        /// workbooks when this is the last document.
        /// </summary>
        private void HandleWorkbookBeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            if (DocManager.IsSavingOrUploadBackground() == true)
            {
                cancel = true;
                return;
            }
            try
            {
                string fullPath = wb.FullName;
                if (CheckCaldeLiaOffice(fullPath) == true)
                {
                    ClipBoardManagement.Instance.ClearClipboard();
                    // An original document (as opposed to a working copy) returns here after the
                    // clipboard is cleared, and the close goes ahead with no further cleanup.
                    if (DocManager.CheckOriginalDocument(fullPath) == true)
                    {
                        return;
                    }
                    int eStatus = DocManager.CanCloseDocumentWordExcel(fullPath);
                    // Status 0, or no recorded change, closes without asking. For example, status
                    // 1 with isChangeContent false still takes this path. Saved is set to true so
                    // Excel shows no prompt of its own.
                    if (eStatus == 0 || isChangeContent == false)
                    {
                        wb.Saved = true;
                        DocManager.CloseDocument(fullPath);
                        DocManager.RemoveOpeningDocument(fullPath);
                        DocManager.StopBlockCapture();
                        EnableF12();
                        return;
                    }

                    if (eStatus == 1)
                    {
                        // Saved is set to true before the add-in's own dialog so Excel adds no
                        // second save prompt when the close goes ahead.
                        wb.Saved = true;
                        bool isConfirmSave = DocManager.IsDocumentConfirmSave(fullPath);
                        isClosedocumentEvent = true;
                        if (isConfirmSave == true)
                        {
                            SaveType selectSave = DocManager.ConfirmSavingType(fullPath, true);
                            // DontSave is the only choice that lets the close go ahead.
                            if (selectSave == SaveType.DontSave)
                            {
                                DocManager.CloseDocument(fullPath);
                                DocManager.RemoveOpeningDocument(fullPath);
                                DocManager.StopBlockCapture();
                                EnableF12();
                                return;
                            }

                            else if (selectSave == SaveType.Cancel)
                            {
                                cancel = true;
                                // The workbook stays open, so capture blocking and F12 stay as
                                // they are.
                                return;
                            }
                            else
                            {
                                // The Save choice runs AfterSaveWorkbook on a new thread. That
                                // method then starts a further thread that waits for background
                                // work before it calls SaveContent.
                                new Thread(() =>
                                {
                                    AfterSaveWorkbook(wb);
                                }).Start();
                            }

                        }
                        else
                        {
                            // With nothing to confirm the close is cancelled and the workbook
                            // stays open, protected as it is.
                            cancel = true;
                            return;
                        }
                        // Only Save reaches here: the close is cancelled, and the save closes the
                        // workbook once it is written.
                        cancel = true;
                        DocManager.StopBlockCapture();
                        EnableF12();
                        return;
                    }
                    // Any other status marks the workbook unsaved and lets the close continue, so
                    // Excel's usual save prompt applies.
                    wb.Saved = false;
                }
                else
                {
                    int numberOfDocumentOpening = GetListOpenDocument();
                    string tempPath = Util.GetTempFolderPath();
                    // This must match the folder that CleanupTempFile empties,
                    // "{temp}\HoGoAddIn.2.02\Excel".
                    string tempOfAddIn = string.Format("{0}\\HoGoAddIn.2.02\\{1}", tempPath, "Excel");
                    // For example, "{temp}\HoGoAddIn.2.02\Excel\x.xlsx" being the only open
                    // document quits Excel. Both checks can run for the same close, because
                    // quitting does not return from this method.
                    if (fullPath.Contains(tempOfAddIn) && numberOfDocumentOpening == 1)
                    {
                        DocManager.StopBlockCapture();
                        EnableF12();
                        this.Application.Quit();
                    }

                    if(numberOfDocumentOpening == 1)
                    {
                        this.Application.Workbooks.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_HandleWorkbookBeforeClose Exception", ex);
            }
        }

        private void Application_WorkbookOpen(Excel.Workbook wb)
        {
        }

        /// <summary>
        /// Called through BlackListAddInChecker's delegate. It turns off cell drag and drop for the
        /// whole Excel session and writes the setting only when it is on.
        /// </summary>
        private void DisableDragandDrop()
        {
            try
            {
                if (Application.CellDragAndDrop == true)
                {
                    Application.CellDragAndDrop = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Selecting any cell in any sheet counts as a change. The flag is set by selection, not
        /// only by edits.
        /// </summary>
        private void Application_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            isChangeContent = true;
        }

        private void Application_SheetChange(object sender, Excel.Range Target)
        {
        }

        /// <summary>
        /// Printing is refused when the document manager forbids it. Otherwise working copies
        /// (paths with an original) may print only when the active printer matches no blacklist
        /// entry and its name contains neither "PDF" nor "XPS" in any letter case. Workbooks that
        /// are not working copies print normally.
        /// </summary>
        private void Application_WorkbookBeforePrint(Excel.Workbook wb, ref bool cancel)
        {
            try
            {
                if (DocManager.CheckPrintDocument() == false)
                {
                    cancel = true;
                    return;
                }

                // Cancel is set to true before the checks, so an exception in the printer tests
                // leaves the print cancelled.
                cancel = true;
                List<string> listBlock = CaptureBlock.GetPrinterBlackList();
                string fullpathOriginal = DocManager.GetOriginalDocumentPath(wb.FullName);
                if (!string.IsNullOrEmpty(fullpathOriginal))
                {
                    string activePrinter = Application.ActivePrinter;
                    // Each blacklist entry is a case-sensitive substring test against the full
                    // ActivePrinter string.
                    if (listBlock.Any(s => activePrinter.Contains(s)))
                    {
                        DocManager.ShowWaitingDialog(false);
                        System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["PrinterBlackListMessage"]);
                        cancel = true;
                    }
                    else
                    {
                        // For example, a printer named "My Pdf Printer" upper-cases to contain
                        // "PDF" and is refused with the same blacklist message.
                        if (activePrinter.ToUpper().Contains("PDF"))
                        {
                            DocManager.ShowWaitingDialog(false);
                            System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["PrinterBlackListMessage"]);
                            cancel = true;
                        }
                        else
                        {
                            if (activePrinter.ToUpper().Contains("XPS"))
                            {
                                DocManager.ShowWaitingDialog(false);
                                System.Windows.Forms.MessageBox.Show(AddInCoreAPI.LanguageManager.Instance()["PrinterBlackListMessage"]);
                                cancel = true;
                            }
                            else
                            {
                                cancel = false;
                            }
                        }
                    }
                }
                else
                {
                    cancel = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Clears the clipboard through the manager when leaving a working copy. The blacklist
        /// checker is stopped for every workbook; the activation handler starts it again for
        /// working copies.
        /// </summary>
        private void Application_WorkbookDeactivate(Excel.Workbook wb)
        {
            try
            {
                Logging.Instance.Info(" ** DEBUG ** : Application_WorkbookDeactivate");
                string fullpathOriginal = DocManager.GetOriginalDocumentPath(wb.FullName);
                if (!string.IsNullOrEmpty(fullpathOriginal))
                {
                    Logging.Instance.Info(" ** DEBUG ** : Application_WorkbookDeactivate ClearClipBoard");
                    DocManager.ClearClipBoard();
                }

                BlackListAddInChecker.Instance().Stop();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Handles a user save of a protected workbook that has a recorded change. Status 1 asks
        /// how to save; Cancel aborts, and any other choice hands the save to AfterSaveWorkbook.
        /// Excel's own save is then cancelled, so the file is written by the document manager
        /// instead. Any other status also cancels the save. Workbooks that do not need
        /// confirmation, or have no change, save normally.
        /// </summary>
        private void Application_WorkbookBeforeSave(Excel.Workbook wb, bool saveAsUI, ref bool cancel)
        {
            try
            {
                saveAsUI = false;
                if (DocManager.IsDocumentConfirmSave(wb.FullName) == true && isChangeContent == true)
                {
                    // Marks this save as not part of a close, so SaveContent gets false for the
                    // close flag.
                    isClosedocumentEvent = false;
                    int eStatus = DocManager.CanCloseDocumentWordExcel(wb.FullName);
                    if (eStatus == 1)
                    {
                        saveAsUI = false;
                        SaveType eSelect = DocManager.ConfirmSavingType(wb.FullName, false);
                        if (eSelect == SaveType.Cancel)
                        {
                            cancel = true;
                        }
                        else
                        {
                            if (_caldeliaControls.isVersion2007)
                            {
                                Logging.Instance.Error("Application_WorkbookBeforeSave if Office 2007");
                                AfterSaveWorkbook(wb);
                            }
                            else
                            {
                                AfterSaveWorkbook(wb);
                            }

                            cancel = true;
                        }
                    }
                    else
                    {
                        cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Starts the manager's content save on a background thread, only when the workbook needs
        /// confirmation and a change is recorded. The thread holds _lockSaveContent, polls every
        /// millisecond until background saving or uploading ends, then calls SaveContent with the
        /// current close flag. isReadyShowMessageBox is read again after the wait, so clearing it
        /// during that wait skips the save.
        /// </summary>
        private void AfterSaveWorkbook(Excel.Workbook wb)
        {
            try
            {
                bool isConfirmSave = DocManager.IsDocumentConfirmSave(wb.FullName);
                DocManager.isReadyShowMessageBox = true;
                if (isConfirmSave == true && isChangeContent == true)
                {
                    DocManager.isReadyShowMessageBox = true;
                    new Thread(() =>
                    {
                        lock (_lockSaveContent)
                        {
                            while (DocManager.IsSavingOrUploadBackground() == true)
                            {
                                Thread.Sleep(1);
                                Logging.Instance.Info("AfterSaveWorkbook" + DocManager.IsSavingOrUploadBackground().ToString());
                            }

                            Logging.Instance.Info("DocManager.SaveContent");
                            if (DocManager.isReadyShowMessageBox == true)
                            {
                                DocManager.SaveContent(wb.FullName, isClosedocumentEvent);
                            }
                        }
                    }).Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Every successful Excel save goes through the same gated background save. A failed save
        /// does nothing.
        /// </summary>
        private void Application_WorkbookAfterSave(Excel.Workbook Wb, bool Success)
        {
            if (Success)
            {
                AfterSaveWorkbook(Wb);
            }
        }

        /// <summary>
        /// Hooks the Excel application events to this add-in's handlers and subscribes to the
        /// blacklist checker's restart and drag-and-drop requests. It also tells the checker it is
        /// serving Excel.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            this.Application.WorkbookActivate += new Excel.AppEvents_WorkbookActivateEventHandler(WorkbookActivateHandler);
            this.Application.WorkbookBeforeClose += new Excel.AppEvents_WorkbookBeforeCloseEventHandler(HandleWorkbookBeforeClose);
            this.Application.WorkbookBeforeSave += new Excel.AppEvents_WorkbookBeforeSaveEventHandler(Application_WorkbookBeforeSave);
            this.Application.WorkbookAfterSave += new Excel.AppEvents_WorkbookAfterSaveEventHandler(Application_WorkbookAfterSave);
            this.Application.WorkbookBeforePrint += new Excel.AppEvents_WorkbookBeforePrintEventHandler(Application_WorkbookBeforePrint);
            this.Application.WorkbookDeactivate += new Excel.AppEvents_WorkbookDeactivateEventHandler(Application_WorkbookDeactivate);
            this.Application.SheetSelectionChange += new Excel.AppEvents_SheetSelectionChangeEventHandler(Application_SheetSelectionChange);
            this.Application.WorkbookOpen += new Excel.AppEvents_WorkbookOpenEventHandler(Application_WorkbookOpen);
            this.Application.SheetChange += new Excel.AppEvents_SheetChangeEventHandler(Application_SheetChange);
            BlackListAddInChecker.Instance().RestartApplication += new BlackListAddInChecker.RestartApplicationDelegate(RestartApplication);
            BlackListAddInChecker.Instance().DisableDragandDrop += new BlackListAddInChecker.DisableDragandDropDelegate(DisableDragandDrop);
            BlackListAddInChecker.Instance().DocType = DocumentType.Excel;
        }

        /// <summary>
        /// Runs when the add-in unloads. It deletes old temp files, stops the screenshot watcher
        /// and blacklist checker, stops the service client, and closes documents and workers in the
        /// manager. It then cleans recovery registry entries for this Excel version and finally
        /// quits and kills the process. An exception at any step skips the steps after it.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            try
            {
                CleanupTempFile();

                isStopcheckingInsertScreenShot = true;
                BlackListAddInChecker.isOpenMessageBox = false;
                BlackListAddInChecker.Instance().Shutdown();
                Logging.Instance.Info("ThisAddIn_Shutdown_ BlackListAddInChecker.Instance().Shutdown() complete");
                MSOPServiceClient.Instance().StopUpMSOPService(DocumentType.Excel);
                // Flag on the port-info singleton that marks the application as shutting down.
                TCPPortInfo.Instance().RequestShutDownApp = true;
                Logging.Instance.Info("ThisAddIn_Shutdown_MSOPServiceClient.Instance().StopUpMSOPService(DocumentType.Excel) complete");
                this.DocManager.CloseBookendDocument();
                this.DocManager.StopWorker();
                this.DocManager.StopBlockCapture();
                this.DocManager.Shutdown(DocumentType.Excel);
                BlackListAddInChecker.Instance().CleanDocumentRecoveryRegistry(this.Application.Version.ToString());
                // This runs last because it quits Excel and kills its EXCEL process.
                CloseAllExcelProcess();
                Logging.Instance.Info("ThisAddIn_Shutdown complete");                
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_Shutdown Exception ", ex);
            }
        }

        /// <summary>
        /// Deletes top-level files in "{temp}\HoGoAddIn.2.02\Excel" that were created more than
        /// three hours ago. A file that is locked or access-denied is logged and skipped. Errors
        /// from listing the folder are not caught here and reach ThisAddIn_Shutdown's handler.
        /// </summary>
        private void CleanupTempFile()
        {
            string tempPath = Util.GetTempFolderPath();
            DirectoryInfo dir = new DirectoryInfo(string.Format("{0}\\HoGoAddIn.2.02\\{1}", tempPath, "Excel"));
            if (dir.Exists == true)
            {
                foreach (FileInfo file in dir.GetFiles())
                {
                    try
                    {
                        TimeSpan span = DateTime.UtcNow - file.CreationTimeUtc;
                        // For example, a file created 4 hours ago gives a span of 4h, which is
                        // more than 3h, so it is deleted. A file exactly 3 hours old is kept.
                        if (span > TimeSpan.FromHours(3))
                        {
                            file.Delete();
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Logging.Instance.Error("Delete file Exception ", ex);
                    }
                }
            }
        }

        
        /// <summary>
        /// Counts open workbooks whose FullName equals the path exactly. It returns 0 for a null or
        /// empty path or when enumeration fails.
        /// </summary>
        private int GetNumberOfDocumentOpening(string fullPath)
        {
            int count = 0;
            try
            {
                if(!string.IsNullOrEmpty(fullPath))
                {
                    foreach (Excel.Workbook workbook in Application.Workbooks)
                    {
                        if (fullPath.Equals(workbook.FullName))
                        {
                            count++;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logging.Instance.Error(ex);
            }
            return count;
        }

        #endregion

        #region "Implementation"

        /// <summary>
        /// Called from FinishInitialization before OnStartup, so the Startup and Shutdown handlers
        /// are attached before either event fires.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        /// <summary>
        /// Shows the bad-add-in Yes/No prompt with Excel's main window as owner, by wrapping
        /// Application.Hwnd in a NativeWindow. It sets isOpenMessageBox first, which makes
        /// WorkbookActivateHandler return early while the prompt is up; RestartApplication clears
        /// the flag afterwards. The handle is released in finally so the wrapper stops tracking
        /// Excel's window.
        /// </summary>
        public DialogResult ShowDialog()
        {
            BlackListAddInChecker.isOpenMessageBox = true;
            System.Windows.Forms.NativeWindow nativeWindow = null;
            try
            {
                nativeWindow = new System.Windows.Forms.NativeWindow();
                nativeWindow.AssignHandle(new System.IntPtr(Globals.ThisAddIn.Application.Hwnd));

                return MessageBox.Show(nativeWindow, AddInCoreAPI.LanguageManager.Instance()["DisableBadAddInMessage"], AddInCoreAPI.LanguageManager.Instance()["TitleWarning"],
                      MessageBoxButtons.YesNo);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                // If wrapping the handle failed, nativeWindow may still be null, and the same
                // prompt is shown without an owner.
                return MessageBox.Show(nativeWindow, AddInCoreAPI.LanguageManager.Instance()["DisableBadAddInMessage"], AddInCoreAPI.LanguageManager.Instance()["TitleWarning"],
                      MessageBoxButtons.YesNo);
            }
            finally
            {
                if (nativeWindow != null)
                {
                    nativeWindow.ReleaseHandle();
                }
            }
        }

        /// <summary>
        /// Called by the blacklist checker with the path of the workbook that triggered it. A new
        /// thread holding _lockRestartApp acts only while isRestartApplication is set. Yes records
        /// the bad add-in in the registry and quits Excel. No closes that workbook in the manager
        /// and in Excel without saving. Both answers clear the flags.
        /// </summary>
        public void RestartApplication(string fullPathBlackList)
        {
            try
            {
                new Thread(() =>
                {
                    lock (_lockRestartApp)
                    {
                        if (BlackListAddInChecker.isRestartApplication == true)
                        {
                            if (ShowDialog() == System.Windows.Forms.DialogResult.Yes)
                            {
                                BlackListAddInChecker.isOpenMessageBox = false;
                                BlackListAddInChecker.isRestartApplication = false;
                                BlackListAddInChecker.Instance().UpdateRegistryBadAddIn(DocumentType.Excel);
                                Application.Quit();
                            }
                            else
                            {
                                BlackListAddInChecker.isOpenMessageBox = false;
                                BlackListAddInChecker.isRestartApplication = false;
                                DocManager.CloseDocument(fullPathBlackList);
                                CloseDocument(fullPathBlackList);
                            }
                        }
                    }
                }).Start();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        public string DetectLanguageOffice()
        {
            try
            {
                // Turns the Office UI language id into a .NET culture name. For example, an
                // English UI gives "en-US" and a Japanese UI gives "ja-JP".
                string language = System.Globalization.CultureInfo.GetCultureInfo(this.Application.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI)).Name;
                Logging.Instance.Info("ThisAddIn_DetectLanguageOffice Language=" + language);
                // Any name containing "en-" gives "en-us", so "en-GB" does too. Plain "ja" and any
                // "ja-" name give "ja-jp". Every other language, and any error, gives an empty
                // string.
                if (language.Contains("en-"))
                {
                    return "en-us";
                }
                else if (language.Equals("ja"))
                {
                    return "ja-jp";
                }
                else if (language.Contains("ja-"))
                {
                    return "ja-jp";
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_DetectLanguageOffice Exception ", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Called by the language manager after the language changes. It sets the four label
        /// callbacks again and invalidates the ribbon so Office asks for the labels again; nothing
        /// is done on Office 2007.
        /// </summary>
        public void UpdateTextControlLanguage()
        {
            try
            {
                String version = this.Application.Version.ToString();
                if (!version.Contains(Office2007Version))
                {
                    _caldeliaControls.SetGetLabelTabDelegate(new GetLabelTabControlDelegate(this.GetLabelTab));
                    _caldeliaControls.SetGetLabelHelpDelegate(new GetLabelHelpControlDelegate(this.GetLabelHelp));
                    _caldeliaControls.SetGetLabelNetworkDelegate(new GetLabelNetworkControlDelegate(this.GetLabelNetwork));
                    _caldeliaControls.SetGetLabelUnlockDelegate(new GetLabelUnlockControlDelegate(this.GetLabelUnlock));
                    _caldeliaControls.ribbon.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// OnKey with an empty string makes F12 do nothing in Excel, and the keyboard hook catches
        /// the key outside Excel's OnKey handling. Any failure is ignored without logging.
        /// </summary>
        private void DisableF12()
        {
            try
            {
                Application.OnKey("{F12}", "");
                InterceptKeys.SetHook();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passing Missing as the procedure gives F12 back its normal Excel action, and the
        /// keyboard hook is released. Failures are ignored.
        /// </summary>
        private void EnableF12()
        {
            try
            {
                Application.OnKey("{F12}", System.Type.Missing);
                InterceptKeys.ReleaseHook();
            }
            catch
            {
            }
        }

        public DocumentType GetDocumentType()
        {
            return DocumentType.Excel;
        }

        /// <summary>
        /// Called from the watcher's background thread. It installs the screenshot enable callback
        /// and invalidates the ribbon so the gallery is asked for again.
        /// </summary>
        private void DisableInsertScreenShot()
        {
            try
            {
                _caldeliaControls.SetEnabledScreenShot(new EnableControlDelegateScreenshot(this.GetDisableInsertScreenShot));
                _caldeliaControls.ribbon.Invalidate();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }

        }

        /// <summary>
        /// Disables only the control whose id is exactly "ScreenshotInsertGallery". Every other id
        /// passed to this callback stays enabled.
        /// </summary>
        private bool GetDisableInsertScreenShot(string controlId)
        {
            try
            {
                if ("ScreenshotInsertGallery".Equals(controlId))
                    return false;
                else
                    return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return true;
            }

        }

        /// <summary>
        /// Starts one polling thread per add-in session. Every second it checks the capture-block
        /// status, and the first time that status is above zero it disables the screenshot gallery.
        /// Errors in a pass are logged as warnings and the loop goes on until the shutdown flag is
        /// set.
        /// </summary>
        private void CheckDisableInsertScreenShotStartup()
        {
            try
            {
                if (isStartcheckingInsertScreenShot == false)
                {
                    isStartcheckingInsertScreenShot = true;
                    new Thread(() =>
                    {
                        while (!isStopcheckingInsertScreenShot)
                        {
                            try
                            {
                                Logging.Instance.Info("CheckDisableInsertScreenShot running ....");
                                Thread.Sleep(1000);
                                if (TCPPortInfo.Instance().GetCaptureBlockStatus() > 0 &&
                                    isCheckingInsertScreenShot == false)
                                {
                                    DisableInsertScreenShot();
                                    isCheckingInsertScreenShot = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.Instance.Warn("System is busy: ", ex);
                            }
                        }
                    }).Start();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Closes the active workbook without a prompt. It marks the workbook saved and turns off
        /// AutoRecover for it, closes any other workbooks and quits Excel. A failure here is
        /// logged, and the process kill below still runs.
        /// </summary>
        private void CloseAllExcelProcess()
        {
            Logging.Instance.Info("Call CloseAllExcelProcess " + this.Application.Version.ToString());
            try
            {
                if (Application.ActiveWorkbook != null)
                {
                    // Marking the workbook saved and turning off AutoRecover before Close(false)
                    // keeps Excel from prompting or keeping a recovery copy of it.
                    Application.ActiveWorkbook.Saved = true;
                    Application.ActiveWorkbook.EnableAutoRecover = false;
                    this.Application.ActiveWorkbook.Close(false, Missing.Value, Missing.Value);
                }
                if (Application.Workbooks.Count > 0)
                {
                    Application.Workbooks.Close();
                }

                Logging.Instance.Info("Call Application.Quit()");
                Application.Quit();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Application.Workbooks.Close() Exception ", ex);
            }

            try
            {
                Thread thread = new Thread(() =>
                {
                    Logging.Instance.Info("Start thread Run - Close & kill Excel process");
                    // Lists every process named EXCEL. The filter on the next line narrows this to
                    // the current process.
                    Process[] workers = Process.GetProcessesByName("EXCEL");
                    // Only this Excel's own process; other Excel instances keep running.
                    workers = workers.Where(c => c.Id == Process.GetCurrentProcess().Id).ToArray();
                    if (workers != null && workers.Length > 0)
                    {
                        workers =
                            workers.OrderBy(c => c.StartTime.Millisecond).ToArray();
                        foreach (Process worker in workers)
                        {
                            worker.Kill();
                        }
                    }
                });
                thread.Start();
                // Shutdown waits here until the kill has been issued.
                thread.Join(); //wait for the process to complete and then close the thread.
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Close Excel process Exception ", ex);
            }
        }
        #endregion    
    }
}
