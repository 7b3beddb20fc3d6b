/*
 * Connects Word to a document manager so that documents marked by a custom document property get
 * special handling. The IBookEndOffice members form the Word-side toolkit that DocManager calls:
 * custom properties, custom XML parts, passwords, windows, saving and closing, all found by
 * matching a document's full path against Word's open windows. InternalStartup, called from
 * FinishInitialization, registers ThisAddIn_Startup, which subscribes the Word event handlers.
 * DocumentChangeHandler then sorts the active document into a marked copy, an original with a
 * known mapping, or an ordinary file, and sets the ribbon callbacks to match. The save and close
 * handlers hand finished saves to a background thread that waits, then calls AfterSaveDocument;
 * isChangeContent and isClosedocumentEvent carry state between these handlers.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using System.Linq;
using System.Diagnostics;
using System.Xml.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Packaging;

using AddInCoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.BusinessLogic;
using AddInCoreAPI.Utility;
using FenveNor;
using ICoreAPI = AddInCoreAPI.ICoreAPI;

namespace HoGoWordAddIn
{
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, ICoreAPI.IBookEndOffice
    {
        /// <summary>
        /// Stays null until DocManager is first read, which creates a DocumentManager bound to this
        /// add-in.
        /// </summary>
        private ICoreAPI.IDocumentManager _docManager;
        private BookendRibbon _hogoControls;
        /// <summary>
        /// Set by DocumentCloseHandler just before it asks about saving, and cleared by
        /// Application_DocumentBeforeSave. AfterSaveDocument passes it to DocManager.SaveContent,
        /// so a save that a close started is reported differently from a plain save.
        /// </summary>
        public bool isClosedocumentEvent { get; set; }
        /// <summary>
        /// Set by Document_ContentChange and cleared by AfterSaveDocument. When false,
        /// DocumentCloseHandler closes a marked document without asking about saving.
        /// </summary>
        public bool isChangeContent { get; set; }
        /// <summary>
        /// Ends the polling loop in CheckDisableInsertScreenShotStartup; ThisAddIn_Shutdown sets
        /// it.
        /// </summary>
        private bool isStopcheckingInsertScreenShot;
        /// <summary>
        /// Once true, the polling loop stops applying the screenshot ribbon change again, so it
        /// runs at most once per add-in load.
        /// </summary>
        private bool isCheckingInsertScreenShot;
        /// <summary>
        /// Compared with Contains against Application.Version, so for example "12.0" matches while
        /// "16.0" does not.
        /// </summary>
        private string Office2007Version = "12.0";
        /// <summary>
        /// Lets only one background thread at a time run the blacklist restart dialog in
        /// RestartApplication.
        /// </summary>
        private object _lockRestartApp = new object();

        #region ICoreAPI.IBookEndOffice
        public ICoreAPI.IDocumentManager DocManager
        {
            get
            {
                // Lazy creation: the first read builds the manager, and a value assigned through
                // the setter replaces it.
                return _docManager ?? (_docManager = new DocumentManager(this));
            }
            set { _docManager = value; }
        }

        /// <summary>
        /// Passes straight through to the settings singleton; nothing is written to disk until
        /// SaveSetting runs.
        /// </summary>
        public string LicenseInfoSetting
        {
            get { return ReadWriteSettingsXML.Instance._licenseInfoSetting; }
            set { ReadWriteSettingsXML.Instance._licenseInfoSetting = value; }
        }

        /// <summary>
        /// Writes the current LicenseInfoSetting value through the settings singleton.
        /// </summary>
        public void SaveSetting()
        {
            ReadWriteSettingsXML.Instance.WriteAccountLicenseSettingsXML(LicenseInfoSetting);
        }

        /// <summary>
        /// Returns the value of the first custom document property whose name matches exactly and
        /// case-sensitively. It returns null when no open window shows fullPath, when no property
        /// matches, or when a COM call fails, since the failure is only logged. Callers use the
        /// dynamic result both as a string (the metadata id) and as a bool (the marker property).
        /// </summary>
        public dynamic GetValueProperty(string propertyName, string fullPath)
        {
            object result = null;
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Word.Document document = window.Document;
                    // Properties are iterated through dynamic and then cast, so a non-property
                    // item throws here and is handled by the catch below.
                    foreach (dynamic docProperty in document.CustomDocumentProperties)
                    {
                        Office.DocumentProperty property = (Office.DocumentProperty)docProperty;
                        // Stops at the first match, so if two properties shared a name the later
                        // one would never be read.
                        if (property.Name.Equals(propertyName))
                        {
                            result = property.Value;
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
        /// Reports existence by reading the value, so a property that is present but holds null
        /// counts as absent. A missing window also gives false.
        /// </summary>
        public bool CheckPropertyExist(string propertyName, string fullPath)
        {
            bool result = true;
            try
            {
                object value = GetValueProperty(propertyName, fullPath);
                // GetValueProperty swallows its own errors and returns null, so most failures come
                // through here as false rather than through the catch.
                if (value == null)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_CheckPropertyExist Exception ", ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the text of the data element under the root of the custom XML part with the
        /// given id. It returns empty when the window, the part or the element is missing. This
        /// matches the layout that WriteCustomXMLPart produces.
        /// </summary>
        public string ReadCustomXMLPart(string idCustomXMLPart, string fullPath)
        {
            string result = string.Empty;
            try
            {
                // Access rights on the file are adjusted before the document is touched; the
                // second argument is a label for that call.
                Util.SetFullAccessControlToPath(fullPath, "WORD ReadCustomXMLPart");
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Office.CustomXMLPart customXml = window.Document.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (customXml != null)
                    {
                        // XDocument.Parse throws on malformed XML; that goes to the catch below,
                        // which closes the waiting dialog and shows an error box instead of
                        // failing silently.
                        XElement xRoot = XDocument.Parse(customXml.XML).Root;
                        var dataElement = xRoot.Element("data");
                        if (dataElement != null)
                        {
                            result = dataElement.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The waiting dialog is hidden first so the error box is not covered by it.
                DocManager.ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["ReadFileException"] + " \n" + ex.Message, LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                Logging.Instance.Error("Word ReadCustomXMLPart Exception ", ex);
            }
            return result;
        }

        /// <summary>
        /// Replaces the custom XML part that has the given id with a fresh part holding content. It
        /// returns the new part's id, or empty when the window is not found or a COM call fails.
        /// </summary>
        public string WriteCustomXMLPart(string idCustomXMLPart, string content, string fullPath)
        {
            Util.SetFullAccessControlToPath(fullPath, "WORD WriteCustomXMLPart");
            string result = string.Empty;
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Word.Document document = window.Document;
                    Office.CustomXMLPart customXml = document.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (customXml != null)
                    {
                        // Delete comes before Add, so after this call the old id no longer
                        // resolves and only the returned id finds the data.
                        customXml.Delete();
                    }

                    // content is placed between the data tags without escaping, so it must already
                    // be text that is legal inside XML. For example, content "abc" gives a
                    // BookendDocument root with a data element holding abc, and ReadCustomXMLPart
                    // returns "abc".
                    string xmlMetaData = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><{0}><data>{1}</data></{0}>", "BookendDocument", content);
                    Office.CustomXMLPart newMetadataPart = document.CustomXMLParts.Add(xmlMetaData);
                    if (newMetadataPart != null)
                    {
                        // Word gives the new part its own Id, which callers need in order to find
                        // the part again.
                        result = newMetadataPart.Id;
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
        /// Changes an existing custom property only; a property that CheckPropertyExist does not
        /// find is not created, and false is returned.
        /// </summary>
        public bool UpdatePropertyDocument(string propertyName, object value, string fullPath)
        {
            bool result = false;
            try
            {
                if (CheckPropertyExist(propertyName, fullPath))
                {
                    Word.Window window = GetDocumentWindow(fullPath);
                    if (window != null && window.Document != null)
                    {
                        Word.Document document = window.Document;
                        dynamic documentProperties = document.CustomDocumentProperties;
                        // Indexing the collection by name through dynamic finds the property, and
                        // assigning Value changes it in place.
                        documentProperties[propertyName].Value = value;
                        result = true;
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
        /// Adds a custom property that is not linked to content and is typed as a string. Adding a
        /// name that already exists makes Word throw, which is only logged.
        /// </summary>
        public void AddPropertyDocument(string propertyName, object value, string fullPath)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Word.Document document = window.Document;
                    dynamic documentProperties = document.CustomDocumentProperties;
                    // The arguments are name, LinkToContent, Type and Value, in that order.
                    documentProperties.Add(propertyName, false, Office.MsoDocProperties.msoPropertyTypeString, value);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Sets the open password of the document shown at fullPath; the change takes effect when
        /// the document is next saved.
        /// </summary>
        public void SetPassword(string password, string fullPath)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Word.Document document = window.Document;
                    document.Password = password;
                    // For a blank password the document is given read-only protection and then
                    // unprotected straight away, so it ends up without protection.
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        document.Protect(Word.WdProtectionType.wdAllowOnlyReading);
                        document.Unprotect();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Saves the document at fullPath in place. It returns true when no window matches, because
        /// nothing was attempted, and false only when a COM call throws.
        /// </summary>
        public bool Save(string fullPath, bool isSave)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {

                    Logging.Instance.Info("Word AddIn Save " + fullPath);
                    window.Document.Save();
                }
                // isSave does not change the result; only an exception gives false.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Opens a file by path with a password. Nothing happens under Word 2007, and failures are
        /// only logged.
        /// </summary>
        public void OpenDocument(string path, bool visible, string password)
        {
            try
            {
                // Under Word 2007 the call returns at once and does not open the file.
                if (this.Application.Version.Contains(Office2007Version))
                {
                    return;
                }

                // The Documents.Open arguments that are set are path, AddToRecentFiles = false,
                // PasswordDocument = password and Visible = false; the rest are left at Word's
                // defaults.
                Application.Documents.Open(path, Type.Missing, Type.Missing, false, password, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Returns true when the Open XML validator finds no MarkupCompatibility errors. Other
        /// error types are ignored, so a package with schema errors but no compatibility errors
        /// still passes, and a stream that cannot be opened gives false.
        /// </summary>
        public bool ValidateStream(Stream streamDocument)
        {
            try
            {
                OpenXmlValidator validator = new OpenXmlValidator();
                using (WordprocessingDocument document = WordprocessingDocument.Open(streamDocument, true))
                {
                    // For example, 3 schema errors and 0 compatibility errors count as 0 here, so
                    // the method returns true.
                    int numberOfErrors = validator.Validate(document).Where(errorInfo => errorInfo.ErrorType == ValidationErrorType.MarkupCompatibility).Count();
                    return numberOfErrors == 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Shows or hides the Word window for fullPath; a path with no window is ignored.
        /// </summary>
        public void VisibleDocumentWindow(string fullPath, bool isVisible)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null)
                {
                    window.Visible = isVisible;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Closes the document at fullPath with SaveChanges = false, so unsaved edits are
        /// discarded.
        /// </summary>
        public void CloseDocument(string fullPath)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null && window.Document != null)
                {
                    Word.Document document = window.Document;
                    // Word still raises DocumentBeforeClose for this close, so
                    // DocumentCloseHandler runs as well.
                    document.Close(false);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Stops block capture, then closes the active document, or quits Word when that document
        /// is the only one open.
        /// </summary>
        public void CloseActiveDocument()
        {
            try
            {
                DocManager.StopBlockCapture();
                // GetListOpenDocument counts protected-view windows too, so one normal window plus
                // one protected-view window counts as 2 and closes only the document.
                if (GetListOpenDocument() == 1)
                {
                    Application.Quit(Type.Missing, Type.Missing, Type.Missing);
                }
                else
                {
                    Application.ActiveDocument.Close(Type.Missing, Type.Missing, Type.Missing);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Looks up the metadata part id in the BookendMetadataID property and returns that part's
        /// data text, or empty when either step finds nothing.
        /// </summary>
        public string GetMetaDataEncrypted(string fullPath)
        {
            Logging.Instance.Info("WORD GetMetaData from file path=" + fullPath);
            Util.SetFullAccessControlToPath(fullPath, "GetMetaDataEncrypted");
            string result = string.Empty;
            try
            {
                // CheckPropertyExist and GetValueProperty each search the properties, so the list
                // is walked twice for the same name.
                if (CheckPropertyExist("BookendMetadataID", fullPath))
                {
                    string idXml = GetValueProperty("BookendMetadataID", fullPath);
                    if (!string.IsNullOrWhiteSpace(idXml))
                    {
                        result = ReadCustomXMLPart(idXml, fullPath);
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
        /// Sets the title-bar caption of the window for fullPath; an unknown path is ignored.
        /// </summary>
        public void SetCaptionForDocument(string caption, string fullPath)
        {
            try
            {
                Word.Window window = GetDocumentWindow(fullPath);
                if (window != null)
                {
                    window.Caption = caption;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        public void SetMinimizeDocument(string fullPath, bool isActive)
        {
        }


        /// <summary>
        /// Ribbon enable callback for marked and original documents. It hands the control id to the
        /// DocManager check that fits the Word version found by the ribbon.
        /// </summary>
        public bool GetEnabled(string controlId)
        {
            if (_hogoControls.isVersion2007)
            {
                return DocManager.GetEnabled2007(controlId, DocumentType.Word);
            }
            return DocManager.GetEnabled(controlId, DocumentType.Word);
        }

        /// <summary>
        /// Enable callback used for ordinary documents. It returns false when the check throws, so
        /// controls turn off rather than the ribbon failing.
        /// </summary>
        public bool GetEnabledDefault(string controlId)
        {
            try
            {
                return DocManager.GetEnabledDefault(controlId, DocumentType.Word);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Ribbon callback for the unlock button. It works only when the active document maps to an
        /// original path, and it builds a suggested output path next to that original.
        /// </summary>
        public void OnUnlockDocument(string control)
        {
            try
            {
                string fullPath = Application.ActiveDocument.FullName;
                string fileOriginalPath = DocManager.GetOriginalDocumentPath(fullPath);
                if (fileOriginalPath != string.Empty)
                {
                    string fileName = Path.GetFileName(fileOriginalPath);
                    string unlockFile = "unlock_" + fileName;
                    string unlockPath = Path.Combine(Path.GetDirectoryName(fileOriginalPath), unlockFile);
                    // The dialog gets unlockPath by ref and may change it; the value it leaves is
                    // the one passed on below.
                    UnlockType unlockType = DocManager.ShowUnlockComfirmingDialog(ref unlockPath);
                    if (unlockType == UnlockType.Cancel)
                    {
                        return;
                    }
                    // The open document record is looked up by the active document's own path, not
                    // by the original path.
                    ICoreAPI.IDocumentModel openDoc = DocManager.GetDocumentByPath(fullPath);
                    DocManager.OpenUnlockDocument(openDoc, fileOriginalPath, unlockPath);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Clears the open password of doc, then saves it as unlockFile with an empty write
        /// password, so the saved copy opens without a password.
        /// </summary>
        public void UnlockProcess(string unlockFile, Word.Document doc)
        {
            object MissingValue = System.Reflection.Missing.Value;
            try
            {
                // Clearing Password before SaveAs makes the new file come out without an open
                // password.
                doc.Password = string.Empty;
                object fileName = unlockFile;
                object writePassword = string.Empty;
                // SaveAs takes sixteen ref arguments; only FileName (first) and WritePassword
                // (sixth) are set, and the rest use Missing so Word keeps its defaults.
                doc.SaveAs(ref fileName, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref writePassword, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue, ref MissingValue);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_UnlockProcess Exception ", ex);
            }
            finally
            {
                // Two collect-and-finalize rounds run even when SaveAs throws, so unreachable
                // wrappers around COM objects are finalized and let go of their references.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        #endregion

        /// <summary>
        /// Ribbon label callbacks: each returns a localized string by key, or empty if the lookup
        /// throws, so the ribbon shows no text rather than failing.
        /// </summary>
        public string GetLabelTab(string controlId)
        {
            try
            {
                return LanguageManager.Instance()["tabHoGoHelp"];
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
                return LanguageManager.Instance()["btnHelp"];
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
                return LanguageManager.Instance()["btnNetwork"];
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
                return LanguageManager.Instance()["btUnlock"];
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                return "";
            }
        }

        #region  private methods
        /// <summary>
        /// Counts open document windows, adding protected-view windows except under Word 2007. It
        /// returns 0 on any COM error, which callers treat as not being the last document.
        /// </summary>
        public int GetListOpenDocument()
        {
            int result = 0;
            try
            {
                // The protected-view collection is skipped under Word 2007, so there the count
                // covers normal windows only.
                if (!_hogoControls.isVersion2007)
                {
                    result = Application.ProtectedViewWindows.Count;
                }
                result += Application.Windows.Count;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetListOpenDocument Exception ", ex);
                return 0;
            }
            return result;
        }

        /// <summary>
        /// Word calls this to obtain the ribbon; _hogoControls is assigned only here, and
        /// GetEnabled, GetListOpenDocument and every ribbon refresh below dereference it.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            _hogoControls = new BookendRibbon();
            return _hogoControls;
        }

        /// <summary>
        /// Handles saves of documents the manager wants confirmed. Word's Save As dialog is
        /// suppressed, the user picks a save type, and unless the save is cancelled or started by a
        /// close, a background thread waits for the save to finish and then syncs the content.
        /// </summary>
        private void Application_DocumentBeforeSave(Word.Document doc, ref bool saveAsUI, ref bool cancel)
        {
            Logging.Instance.Info("ThisAddIn_Application_DocumentBeforeSave Start");

            try
            {
                // Other documents pass through untouched and save normally.
                if (DocManager.IsDocumentConfirmSave(doc.FullName))
                {
                    isClosedocumentEvent = false;
                    // Turning off saveAsUI stops Word's own Save As dialog, so only the manager's
                    // choice applies.
                    saveAsUI = false;
                    SaveType saveType = DocManager.ConfirmSavingType(doc.FullName, false);
                    // Cancel stops the save; any other choice lets Word go on saving.
                    if (saveType == SaveType.Cancel)
                    {
                        cancel = true;
                    }
                    else if (!isClosedocumentEvent)
                    {
                        Logging.Instance.Info("DEBUG DocumentBeforeSave" + Application.BackgroundSavingStatus);
                        // The wait runs on a new thread so this event returns and Word can
                        // actually perform the save that the thread waits for.
                        new Thread(() =>
                        {
                            WaitForAfterSave(doc);
                        }).Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Finds Word's window for a document by full path. It returns null for a null or empty
        /// path, for no match, or when enumeration throws. Protected-view windows are not in
        /// Application.Windows, so they are never found.
        /// </summary>
        private Word.Window GetDocumentWindow(string fullPath)
        {
            Word.Window resultWindow = null;
            try
            {
                if (!string.IsNullOrEmpty(fullPath))
                {
                    foreach (Word.Window window in Application.Windows)
                    {
                        // The comparison is exact and case-sensitive, so a path that differs only
                        // in letter case finds no window.
                        if (fullPath.Equals(window.Document.FullName))
                        {
                            resultWindow = window;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_GetDocumentWindow Exception", ex);
            }
            return resultWindow;
        }

        /// <summary>
        /// Decides whether a document is handled by this add-in. When the marker property exists,
        /// its value decides, so a present but false marker gives false without checking the
        /// original path. When the marker is absent, a non-empty original-path mapping gives true.
        /// </summary>
        private bool CheckHoGoOffice(string fullPath)
        {
            try
            {
                if (CheckPropertyExist("BookendDocument", fullPath))
                {
                    // The dynamic property value is used as a bool here, so it must hold a boolean
                    // value at run time.
                    if (GetValueProperty("BookendDocument", fullPath))
                    {
                        return true;
                    }
                }
                else if (!string.IsNullOrEmpty(DocManager.GetOriginalDocumentPath(fullPath)))
                {
                    // Reached only when the marker property is absent and DocManager knows an
                    // original path for this file.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Runs when the active document changes. It sets up localization on first use, starts the
        /// manager's worker, and then sorts the active document into one of three cases. A marked
        /// copy is registered or activated through its metadata, an original with a known mapping
        /// starts capture blocking, and any other document gets default ribbon state.
        /// </summary>
        private void DocumentChangeHandler()
        {
            try
            {
                // While the blacklist dialog from ShowDialog is open, document changes are
                // ignored.
                if (BlackListAddInChecker.isOpenMessageBox)
                {
                    return;
                }

                Logging.Instance.Info("ThisAddIn_DocumentChangeHandler Start ");

                // Both handlers are attached before Initializelanguage so that the language lookup
                // and label refresh they provide are ready when initialization raises them.
                if (!LanguageManager.Instance().isReady)
                {
                    LanguageManager.Instance().DetectLanguage += DetectLanguageOffice;
                    LanguageManager.Instance().UpdateTextControl += UpdateTextControlLanguage;
                    LanguageManager.Instance().Initializelanguage();
                }

                DocManager.StartWorker();
                // With no documents open, the worker is started but nothing else is set.
                if (Application.Documents.Count > 0)
                {
                    string fullPath = Application.ActiveDocument.FullName;
                    // Marked copy: the marker custom property exists on the active document.
                    if (CheckPropertyExist("BookendDocument", fullPath))
                    {
                        GetDocumentWindow(fullPath);
                        if (GetValueProperty("BookendDocument", fullPath))
                        {
                            // Under Word 2007 only a message is shown, and the ribbon delegates
                            // below are not set.
                            if (this.Application.Version.Contains(Office2007Version))
                            {
                                MessageBox.Show(LanguageManager.Instance()["PPTX_Notsupport"]);
                                return;
                            }
                            DocManager.GetOriginalDocumentPath(fullPath);
                            DocManager.StartBlockCapture();
                            // The clipboard is copied through ClipBoardManagement and capture
                            // blocking starts before the document is registered.
                            ClipBoardManagement.Instance.CopyClipboard();
                            // Drag and drop is turned off for the whole Word instance, not just
                            // this document.
                            Application.Options.AllowDragAndDrop = false;
                            // The metadata is built from the custom XML part text; when it fails
                            // ValidateData the document is not registered, but the blacklist
                            // checker still starts.
                            ICoreAPI.IDocumentMetaData docMetaData = new DocumentMetaData(GetMetaDataEncrypted(fullPath));
                            if (docMetaData.ValidateData())
                            {
                                docMetaData.MetaDataId = GetValueProperty("BookendMetadataID", fullPath);
                                // ContentId decides whether the same content is already open. A
                                // match at the same path is treated as a re-activation, and a
                                // match at another path only shows a message.
                                var docObj = DocManager.GetDocument(docMetaData.ContentId);
                                if (docObj == null)
                                {
                                    string title = Application.ActiveDocument.Name;
                                    DocManager.OpenDocument(docMetaData, title, fullPath, true, DocumentType.Word);
                                }
                                else
                                {
                                    // The same path means this window is the one already
                                    // registered, so it is hidden and activated through the
                                    // manager.
                                    if (fullPath.Equals(docObj.FullPath))
                                    {
                                        VisibleDocumentWindow(fullPath, false);
                                        DocManager.ActiveDocument(fullPath);
                                    }
                                    else
                                    {
                                        MessageBox.Show(LanguageManager.Instance()["ExistedDocumentMessage"]);
                                    }
                                }
                            }
                            BlackListAddInChecker.Instance().Start(fullPath);
                        }
                        // Marked documents get the restricted enable callback, which also applies
                        // when the marker value is false.
                        _hogoControls.SetEnableDelegate(GetEnabled);
                        _hogoControls.SetUnlockDelegate(OnUnlockDocument);
                        _hogoControls.ribbon.Invalidate();
                    }
                    else  // For Original document
                    {
                        // A non-empty result means this file is the original behind a copy the
                        // manager tracks.
                        string bookendPath = DocManager.GetOriginalDocumentPath(fullPath);
                        if (!string.IsNullOrEmpty(bookendPath))
                        {
                            ClipBoardManagement.Instance.CopyClipboard();
                            DocManager.ActiveDocument(bookendPath);
                            DocManager.StartBlockCapture();

                            _hogoControls.SetEnableDelegate(GetEnabled);
                            _hogoControls.SetUnlockDelegate(OnUnlockDocument);
                            _hogoControls.ribbon.Invalidate();

                            BlackListAddInChecker.Instance().Start(fullPath);
                        }
                        else //Other document
                        {
                            // Ordinary documents get the default enable callback, and blacklist
                            // checking stops for them.
                            _hogoControls.SetEnableDelegate(GetEnabledDefault);
                            _hogoControls.SetUnlockDelegate(OnUnlockDocument);
                            _hogoControls.ribbon.Invalidate();
                            BlackListAddInChecker.Instance().Stop();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_DocumentChangeHandler Exception ", ex);
            }
        }

        /// <summary>
        /// Runs before Word closes a document. While the manager is still saving or uploading,
        /// every close is cancelled. For handled documents it closes at once when nothing changed
        /// or when the manager allows it, or asks about saving when changes are pending. A last
        /// document left in the add-in's temp folder by another path makes Word quit.
        /// </summary>
        private void DocumentCloseHandler(Word.Document doc, ref bool cancel)
        {
            // The check comes before the try block, so a busy manager cancels the close no matter
            // which document it is.
            if (!DocManager.IsSavingOrUploadBackground())
            {
                try
                {
                    string fullPath = doc.FullName;

                    // Non-original handled documents go through the save logic below; an original
                    // that CheckOriginalDocument recognizes only has its clipboard cleared.
                    if (CheckHoGoOffice(fullPath))
                    {
                        ClipBoardManagement.Instance.ClearClipboard();
                        // The result drives the branches below: 0 or no recorded change closes at
                        // once, 1 asks about saving, and any other value leaves the close to Word.
                        if (!DocManager.CheckOriginalDocument(fullPath))
                        {
                            int result = DocManager.CanCloseDocumentWordExcel(fullPath);
                            Logging.Instance.Info(string.Format("DocumentCloseHandler isChangeContent {0}", isChangeContent.ToString()));
                            // For example, result 1 with isChangeContent false still takes this
                            // branch, because the flag says nothing changed.
                            if (result == 0 || !isChangeContent)
                            {
                                // Marking the document as saved stops Word's own save prompt for
                                // this close.
                                doc.Saved = true;
                                DocManager.CloseDocument(fullPath);
                                DocManager.RemoveOpeningDocument(fullPath);
                                DocManager.StopBlockCapture();
                            }
                            else if (result == 1)
                            {
                                // Marked saved first so that Word does not show its own prompt
                                // alongside the manager's dialog.
                                doc.Saved = true;
                                bool isConfirmSaving = DocManager.IsDocumentConfirmSave(doc.FullName);
                                // Set before ConfirmSavingType so that a save it starts sees the
                                // close context when it reaches AfterSaveDocument.
                                isClosedocumentEvent = true;
                                if (isConfirmSaving)
                                {
                                    SaveType saveType = DocManager.ConfirmSavingType(doc.FullName, true);
                                    if (saveType == SaveType.DontSave)
                                    {
                                        DocManager.CloseDocument(fullPath);
                                        DocManager.RemoveOpeningDocument(fullPath);
                                        DocManager.StopBlockCapture();
                                        return;
                                    }
                                    if (saveType == SaveType.Cancel)
                                    {
                                        cancel = true;
                                    }
                                    else
                                    {
                                        // The thread starts only when Word reports no background
                                        // save in progress at this moment.
                                        if (Application.BackgroundSavingStatus == 0)
                                        {
                                            new Thread(() =>
                                            {
                                                WaitForAfterSave(doc);
                                            }).Start();
                                        }
                                    }
                                }
                                // In this branch the close is always cancelled, so the document
                                // stays open. Only the DontSave outcome above closes it, and it
                                // returns before reaching here.
                                cancel = true;
                                DocManager.StopBlockCapture();
                            }
                        }
                    }
                    else //Check HoGo for Original document by Other AddIn
                    {
                        // A file inside the add-in's Word temp folder that CheckHoGoOffice does
                        // not recognize still makes Word quit when it is the last open window.
                        string tempFolder = Util.GetTempFolderPath();
                        string tempWord = string.Format("{0}\\HoGoAddIn.2.02\\{1}", tempFolder, "Word");
                        // GetListOpenDocument returns 0 on error, so a failed count never triggers
                        // the quit.
                        if (fullPath.Contains(tempWord) && this.GetListOpenDocument() == 1)
                        {
                            DocManager.StopBlockCapture();
                            Application.Quit(Type.Missing, Type.Missing, Type.Missing);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("ThisAddIn_DocumentCloseHandler Exception ", ex);
                }
            }
            else
            {
                // A pending save or upload blocks the close; the user can try again once it
                // finishes.
                cancel = true;
            }
        }

        /// <summary>
        /// Runs on a background thread and blocks until both Word and the manager report no pending
        /// save, then syncs the content.
        /// </summary>
        private void WaitForAfterSave(Word.Document doc)
        {
            try
            {
                // The loop ends once Word reports no background save and the manager is no
                // longer busy. It sleeps only 1 ms and logs on every pass.
                while (Application.BackgroundSavingStatus > 0 || DocManager.IsSavingOrUploadBackground())
                {
                    Thread.Sleep(1);
                    Logging.Instance.Info("WaitForAfterSave" + Application.BackgroundSavingStatus + "|" + DocManager.IsSavingOrUploadBackground());
                }
                AfterSaveDocument(doc);
            }
            catch (ThreadAbortException ex)
            {
                Logging.Instance.Error("ThisAddIn_WaitForAfterSave Exception ", ex);
            }
        }

        /// <summary>
        /// Asks the manager to save content for the document's path, passing whether a close
        /// started the save, then clears isChangeContent. The flag stays set if SaveContent throws.
        /// </summary>
        private void AfterSaveDocument(Word.Document doc)
        {
            try
            {
                Logging.Instance.Info("ThisAddIn.AfterSaveDocument call DocManager.SaveContent " + doc.FullName);
                DocManager.SaveContent(doc.FullName, isClosedocumentEvent);
                // Cleared only after a successful SaveContent, so a later close still sees the
                // change if syncing failed.
                isChangeContent = false;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// When a window loses focus, the clipboard is cleared for originals the manager tracks,
        /// and blacklist checking stops for any document.
        /// </summary>
        private void Application_WindowDeactivate(Word.Document doc, Word.Window wn)
        {
            try
            {
                string originalPath = DocManager.GetOriginalDocumentPath(doc.FullName);
                Logging.Instance.Info("Application_WindowDeactivate path=" + originalPath);
                if (!string.IsNullOrEmpty(originalPath))
                {
                    Logging.Instance.Info("Application_WindowDeactivate ClearClipBoard()");
                    DocManager.ClearClipBoard();
                }
                // Runs for every window, so checking restarts only when DocumentChangeHandler runs
                // again.
                BlackListAddInChecker.Instance().Stop();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        private void Application_WindowActivate(Word.Document Doc, Word.Window Wn)
        {
        }

        /// <summary>
        /// Wired to WindowSelectionChange, so it sets isChangeContent whenever the selection moves
        /// in a document that CheckHoGoOffice accepts; AfterSaveDocument clears it again.
        /// </summary>
        private void Document_ContentChange(Word.Selection Sel)
        {
            if (CheckHoGoOffice(Application.ActiveDocument.FullName))
            {
                isChangeContent = true;
                Logging.Instance.Info(string.Format("ContentChange isChangeContent {0}", isChangeContent.ToString()));
            }
        }

        /// <summary>
        /// Blocks printing of originals the manager tracks to blacklisted printers or to printers
        /// whose name contains PDF or XPS in any letter case. Untracked documents print normally.
        /// </summary>
        private void Application_DocumentBeforePrint(Word.Document doc, ref bool cancel)
        {
            try
            {
                // cancel is set before anything else, so an exception in the checks below leaves
                // the print cancelled.
                cancel = true;
                if (string.IsNullOrEmpty(DocManager.GetOriginalDocumentPath(doc.FullName)))
                {
                    cancel = false;
                    return;
                }
                // A match is a substring test against the active printer's full name string.
                var printerBlackLists = CaptureBlock.GetPrinterBlackList();
                var activePrinter = Application.ActivePrinter;
                // For example, a printer named "My pdf writer" passes the blacklist test but
                // upper-cases to "MY PDF WRITER", which contains PDF, so printing is cancelled.
                if (printerBlackLists.Any(s => activePrinter.Contains(s)))
                {
                    DocManager.ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["PrinterBlackListMessage"]);
                    cancel = true;
                }
                else if (activePrinter.ToUpper().Contains("PDF"))
                {
                    DocManager.ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["PrinterBlackListMessage"]);
                    cancel = true;
                }
                else if (activePrinter.ToUpper().Contains("XPS"))
                {
                    DocManager.ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["PrinterBlackListMessage"]);
                    cancel = true;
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
        /// Subscribes every Word event handler used by this class and connects the blacklist
        /// checker's restart event. It is registered through InternalStartup and runs once per
        /// load.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            this.Application.DocumentChange += new Word.ApplicationEvents4_DocumentChangeEventHandler(DocumentChangeHandler);
            this.Application.DocumentBeforeClose += new Word.ApplicationEvents4_DocumentBeforeCloseEventHandler(DocumentCloseHandler);
            this.Application.DocumentBeforeSave += new Word.ApplicationEvents4_DocumentBeforeSaveEventHandler(Application_DocumentBeforeSave);
            this.Application.DocumentBeforePrint += new Word.ApplicationEvents4_DocumentBeforePrintEventHandler(Application_DocumentBeforePrint);
            this.Application.WindowActivate += new Word.ApplicationEvents4_WindowActivateEventHandler(Application_WindowActivate);
            this.Application.WindowDeactivate += new Word.ApplicationEvents4_WindowDeactivateEventHandler(Application_WindowDeactivate);
            // The content-change flag is driven by selection changes, since Word offers no plain
            // edit event on the Application.
            this.Application.WindowSelectionChange += new Word.ApplicationEvents4_WindowSelectionChangeEventHandler(Document_ContentChange);
            // The checker raises this with the path of the document to act on; its document type
            // is set to Word right after.
            BlackListAddInChecker.Instance().RestartApplication += new BlackListAddInChecker.RestartApplicationDelegate(RestartApplication);
            BlackListAddInChecker.Instance().DocType = DocumentType.Word;
        }

        /// <summary>
        /// Stops background work, closes the manager's documents, deletes temp files older than
        /// three hours, and then quits Word without saving. If Quit throws, this Word process is
        /// killed instead.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            try
            {
                // Set first so the screenshot polling thread ends on its next pass.
                isStopcheckingInsertScreenShot = true;
                BlackListAddInChecker.isOpenMessageBox = false;
                DocManager.CloseBookendDocument();
                DocManager.Shutdown(DocumentType.Word);
                BlackListAddInChecker.Instance().Shutdown();
                string tempFolder = Util.GetTempFolderPath();
                var di = new DirectoryInfo(string.Format("{0}\\HoGoAddIn.2.02\\{1}", tempFolder, "Word"));
                if (di.Exists)
                {
                    foreach (var file in di.GetFiles())
                    {
                        // CreationTimeUtc is compared with UtcNow, so local clock changes do not
                        // matter. For example, a file created four hours ago is deleted and one
                        // created two hours ago is kept.
                        if ((DateTime.UtcNow - file.CreationTimeUtc) > TimeSpan.FromHours(3))
                        {
                            file.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_Shutdown Exception ", ex);
            }

            // A separate try block lets Word quit even when the cleanup above threw.
            try
            {
                Application.Quit(false, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_Shutdown Disable AddIn Exception ", ex);
                // If Quit fails, this Word's own WINWORD process is killed; other Word instances
                // keep running.
                foreach (var process in Process.GetProcessesByName("WINWORD").Where(c => c.Id == Process.GetCurrentProcess().Id).OrderBy(c => c.StartTime.Millisecond).ToArray())
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Only registers the Startup and Shutdown handlers; FinishInitialization calls it before
        /// OnStartup.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion

        /// <summary>
        /// Shows the yes/no blacklist warning owned by Word's main window. If showing it with that
        /// owner throws, it is shown once more from the catch.
        /// </summary>
        public DialogResult ShowDialog()
        {
            // The flag is set before the dialog so DocumentChangeHandler stays idle while it is
            // shown. RestartApplication clears it once the user answers.
            BlackListAddInChecker.isOpenMessageBox = true;
            NativeWindow window = null;
            try
            {
                window = new NativeWindow();
                // Wrapping the process's main window handle lets the box be owned by Word's
                // window; ReleaseHandle below detaches it without destroying the window.
                window.AssignHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                return MessageBox.Show(window, LanguageManager.Instance()["DisableBadAddInMessage"], LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
                // window may still be null here if NativeWindow creation failed, and the box is
                // then shown without an owner.
                return MessageBox.Show(window, LanguageManager.Instance()["DisableBadAddInMessage"], LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo);
            }
            finally
            {
                if (window != null)
                {
                    window.ReleaseHandle();
                }
            }
        }

        /// <summary>
        /// Starts a thread that, under the lock, shows the blacklist dialog when the checker has
        /// flagged a restart. Yes records the bad add-in and quits Word, and No closes the
        /// blacklisted document. It returns at once without waiting.
        /// </summary>
        public void RestartApplication(string fullPathBlackList)
        {
            try
            {
                // A new thread keeps the checker's caller from blocking on the modal dialog.
                new Thread(() =>
                {
                    lock (_lockRestartApp)
                    {
                        // The flag is checked inside the lock, so threads waiting on the lock find
                        // it cleared and skip a second dialog.
                        if (BlackListAddInChecker.isRestartApplication)
                        {
                            DialogResult result = ShowDialog();
                            if (result == DialogResult.Yes)
                            {
                                BlackListAddInChecker.isOpenMessageBox = false;
                                BlackListAddInChecker.isRestartApplication = false;
                                BlackListAddInChecker.Instance().UpdateRegistryBadAddIn(DocumentType.Word);
                                Application.Quit(false, Type.Missing, Type.Missing);
                                return;
                            }
                            // Both flags are cleared on either answer, so DocumentChangeHandler
                            // resumes and a later detection can show the dialog again.
                            BlackListAddInChecker.isOpenMessageBox = false;
                            BlackListAddInChecker.isRestartApplication = false;
                            DocManager.CloseDocument(fullPathBlackList);
                            CloseDocument(fullPathBlackList);
                        }
                    }
                }).Start();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
            return;
        }

        #region  Multi Language
        /// <summary>
        /// Maps Word's UI language to a code the language manager knows. Any English culture gives
        /// "en-us", "ja" or any "ja-" culture gives "ja-jp", and anything else or a failure gives
        /// empty.
        /// </summary>
        public string DetectLanguageOffice()
        {
            try
            {
                // LanguageSettings returns a language id that CultureInfo turns into a name such
                // as "en-GB", which gives "en-us", or "fr-FR", which gives empty.
                var uiLanguage = new CultureInfo(Application.LanguageSettings[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI]).Name;
                Logging.Instance.Info("ThisAddIn_DetectLanguageOffice Language=" + uiLanguage);
                if (uiLanguage.Contains("en-"))
                {
                    return "en-us";
                }
                // The neutral name "ja" has no hyphen, so the Contains test below would miss it;
                // hence the separate exact check.
                if (uiLanguage.Equals("ja"))
                {
                    return "ja-jp";
                }
                if (uiLanguage.Contains("ja-"))
                {
                    return "ja-jp";
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ThisAddIn_DetectLanguageOffice Exception ", ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Handler for the language manager's text update. Outside Word 2007 it sets the label
        /// callbacks and refreshes the ribbon so they are read again.
        /// </summary>
        public void UpdateTextControlLanguage()
        {
            try
            {
                // Under Word 2007 the labels are left as they are.
                if (!this.Application.Version.Contains(Office2007Version))
                {
                    _hogoControls.SetGetLabelTabDelegate(GetLabelTab);
                    _hogoControls.SetGetLabelHelpDelegate(GetLabelHelp);
                    _hogoControls.SetGetLabelNetworkDelegate(GetLabelNetwork);
                    _hogoControls.SetGetLabelUnlockDelegate(GetLabelUnlock);
                    _hogoControls.ribbon.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }
        #endregion

        public DocumentType GetDocumentType()
        {
            return DocumentType.Word;
        }

        /// <summary>
        /// Installs the screenshot enable callback and refreshes the ribbon so the
        /// insert-screenshot gallery turns off.
        /// </summary>
        private void DisableInsertScreenShot()
        {
            try
            {
                _hogoControls.SetEnabledScreenShot(GetDisableInsertScreenShot);
                _hogoControls.ribbon.Invalidate();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Returns false only for the ScreenshotInsertGallery id, and true for every other control.
        /// </summary>
        private bool GetDisableInsertScreenShot(string controlId)
        {
            if ("ScreenshotInsertGallery".Equals(controlId))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a thread that checks the capture-block status once a second and turns off
        /// screenshot insertion the first time the status is positive, until shutdown sets the stop
        /// flag.
        /// </summary>
        private void CheckDisableInsertScreenShotStartup()
        {
            try
            {
                new Thread(() =>
                {
                    // Sleeping before each check means the first status read comes about one
                    // second after start.
                    while (!isStopcheckingInsertScreenShot)
                    {
                        Thread.Sleep(1000);
                        int captureBlockStatus = TCPPortInfo.Instance().GetCaptureBlockStatus();
                        // A status of 0 or less changes nothing, and after the first change the
                        // flag keeps it from being applied again.
                        if (captureBlockStatus > 0 && !isCheckingInsertScreenShot)
                        {
                            this.DisableInsertScreenShot();
                            isCheckingInsertScreenShot = true;
                        }
                    }
                }).Start();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error(ex);
            }
        }
    }
}
