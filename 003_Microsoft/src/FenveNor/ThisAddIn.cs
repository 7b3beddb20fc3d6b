/*
 * Hosts a PowerPoint add-in that hooks application window, save and close events to track
 * protected presentations through an IDocumentManager and to drive the ribbon's callbacks. A
 * presentation counts as protected when its BookendDocument custom property is true, or when the
 * manager maps its path back to an original document. Its metadata string is reached in two steps:
 * the BookendMetadataID property names a custom XML part, and that part's data element holds the
 * text. Window activation loads the metadata, then opens or activates the document in the manager,
 * starts capture blocking and drag-and-drop monitoring, and swaps the ribbon's enable, unlock and
 * print delegates. Save and close confirmations hand the actual saving to background threads that
 * wait on the manager, and shutdown clears old temp files, stops the helper service and may kill
 * this PowerPoint process.
 */
namespace FenveNor {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml.Linq;

    using AddInCoreAPI;
    using AddInCoreAPI.BusinessLogic;
    using AddInCoreAPI.ICoreAPI;
    using AddInCoreAPI.Model;
    using AddInCoreAPI.Utility;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Validation;
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.PowerPoint;
    using Microsoft.Office.Tools;
    using Microsoft.Office.Tools.Ribbon;

    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IBookEndOffice {
        /// <summary>
        /// Filled lazily by the DocManager getter; assigning null through the setter makes the next
        /// read build a fresh DocumentManager.
        /// </summary>
        private IDocumentManager _docManager;
        /// <summary>
        /// The ribbon object built in CreateRibbonExtensibilityObject; the window and language
        /// handlers push delegates into it and then invalidate its ribbon so the new callbacks take
        /// effect.
        /// </summary>
        private BookendRibbon _caldeliaControls;

        /// <summary>
        /// Cleared by the before-save handler and set by the close-with-save path;
        /// AfterSaveDocument passes its current value to SaveContent, telling the manager whether
        /// the save came from closing.
        /// </summary>
        public bool isClosedocumentEvent { get; set; }

        public bool isChangeContent { get; set; }

        /// <summary>
        /// The ?? with assignment means the first read constructs a DocumentManager bound to this
        /// add-in, and every later read returns that same instance.
        /// </summary>
        public IDocumentManager DocManager {
            get {
                return this._docManager ?? (this._docManager = new DocumentManager(this));
            }

            set {
                this._docManager = value;
            }
        }

        /// <summary>
        /// Reads and writes a field on the ReadWriteSettingsXML singleton, so the value lives there
        /// rather than in this class; SaveSetting persists it.
        /// </summary>
        public string LicenseInfoSetting {
            get {
                return ReadWriteSettingsXML.Instance._licenseInfoSetting;
            }

            set {
                ReadWriteSettingsXML.Instance._licenseInfoSetting = value;
            }
        }

        /// <summary>
        /// Matched with Contains against Application.Version: on a match, password opens return
        /// early, protected documents get a not-supported message, and ribbon labels are left
        /// unchanged.
        /// </summary>
        string Office2007Version = "12.0";

        /// <summary>
        /// Persists the current license setting through the singleton; a failure is only logged, so
        /// callers cannot tell that nothing was written.
        /// </summary>
        public void SaveSetting() {
            try {
                ReadWriteSettingsXML.Instance.WriteAccountLicenseSettingsXML(this.LicenseInfoSetting);
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Returns the raw value of the first custom document property whose name equals
        /// propertyName with ordinal, case-sensitive comparison. Null comes back for an unknown
        /// path, an absent name or any error, so a caller cannot tell a missing property from one
        /// holding null.
        /// </summary>
        public dynamic GetValueProperty(string propertyName, string fullPath) {
            object value = null;

            try {
                Presentation presentation = this.GetPresentation(fullPath);
                if (presentation != null) {
                    // CustomDocumentProperties is typed as object in the interop, so items are
                    // enumerated dynamically and then cast to DocumentProperty.
                    foreach (dynamic prop in presentation.CustomDocumentProperties) {
                        var p = (DocumentProperty)prop;
                        if (p.Name.Equals(propertyName)) {
                            value = p.Value;
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return value;
        }

        /// <summary>
        /// Existence is judged by a non-null value from GetValueProperty, so an unopened path, or a
        /// property whose value is null, gives false.
        /// </summary>
        public bool CheckPropertyExist(string propertyName, string fullPath) {
            bool ret = true;
            try {
                if (this.GetValueProperty(propertyName, fullPath) == null) {
                    ret = false;
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_CheckPropertyExist Exception", ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Holds the dialog opened by OnPrinterDocument so the OK and Cancel handlers can read its
        /// controls and close it; each print request replaces it.
        /// </summary>
        private PrinterForm _printerForm;

        /// <summary>
        /// Returns the text of the data element directly under the root of the part with this id,
        /// the shape WriteCustomXMLPart stores. Empty comes back when the presentation, the part or
        /// the element is missing. Unlike the other helpers, a failure hides the waiting dialog and
        /// shows a modal error box before logging.
        /// </summary>
        public string ReadCustomXMLPart(string idCustomXMLPart, string fullPath) {
            string value = string.Empty;
            try {
                Util.SetFullAccessControlToPath(fullPath, "POWERPOINT ReadCustomXMLPart");
                Microsoft.Office.Interop.PowerPoint.Presentation presentation = this.GetPresentation(fullPath);
                if (presentation != null) {
                    var aXMLPart = presentation.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (aXMLPart != null) {
                        // XElement.Value joins all descendant text, so content stored with nested
                        // elements comes back as plain concatenated text.
                        var xRoot = XDocument.Parse(aXMLPart.XML).Root;
                        var xeData = xRoot.Element("data");
                        if (xeData != null) {
                            value = xeData.Value;
                        }
                    }
                }
            } catch (Exception ex) {
                this.DocManager.ShowWaitingDialog(false);
                System.Windows.Forms.MessageBox.Show(LanguageManager.Instance()["ReadFileException"] + " \n" + ex.Message, LanguageManager.Instance()["TitleError"], System.Windows.Forms.MessageBoxButtons.OK);
                Logging.Instance.Error("Powerpoint ReadCustomXMLPart Exception ", ex);
            }

            return value;
        }

        /// <summary>
        /// Replaces rather than updates: any part with this id is deleted and a new part is added,
        /// and the id returned is the one Office assigns to the new part, which callers must keep
        /// in place of the old id. Empty comes back when the presentation is not open or adding
        /// fails.
        /// </summary>
        public string WriteCustomXMLPart(string idCustomXMLPart, string content, string fullPath) {
            string value = string.Empty;
            try {
                Util.SetFullAccessControlToPath(fullPath, "POWERPOINT WriteCustomXMLPart");
                Microsoft.Office.Interop.PowerPoint.Presentation presentation = this.GetPresentation(fullPath);

                if (presentation != null) {
                    var aXMLPart = presentation.CustomXMLParts.SelectByID(idCustomXMLPart);
                    if (aXMLPart != null) {
                        aXMLPart.Delete();
                    }

                    // content is inserted without escaping, so it must already be valid XML text;
                    // for example abc becomes <BookendDocument><data>abc</data></BookendDocument>.
                    var itemContent = string.Format(@"<?xml version=""1.0"" encoding=""utf-8"" ?><BookendDocument><data>{0}</data></BookendDocument>", content);
                    // Type.Missing leaves the schema collection argument unset.
                    var xmlpart = presentation.CustomXMLParts.Add(itemContent, Type.Missing);
                    if (xmlpart != null) {
                        value = xmlpart.Id;
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return value;
        }

        /// <summary>
        /// Changes only a property that already has a non-null value and returns false otherwise;
        /// it never creates one, so new names go through AddPropertyDocument.
        /// </summary>
        public bool UpdatePropertyDocument(string propertyName, object value, string fullPath) {
            bool ret = false;
            try {
                if (this.CheckPropertyExist(propertyName, fullPath)) {
                    var presentation = this.GetPresentation(fullPath);
                    if (presentation != null) {
                        presentation.CustomDocumentProperties[propertyName].Value = value;
                        ret = true;
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return ret;
        }

        /// <summary>
        /// The property is always added as msoPropertyTypeString and not linked to content; any
        /// error from Add is logged and swallowed, so the caller gets no sign that nothing was
        /// added.
        /// </summary>
        public void AddPropertyDocument(string propertyName, object value, string fullPath) {
            try {
                Presentation presentation = this.GetPresentation(fullPath);
                if (presentation != null) {
                    presentation.CustomDocumentProperties.Add(propertyName, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeString, value);
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Sets the open password on the presentation at fullPath, falling back to the presentation
        /// behind a matching protected view window when the path is not among open presentations.
        /// The info log is written in every case, including when neither was found or setting
        /// failed.
        /// </summary>
        public void SetPassword(string password, string fullPath) {
            try {
                Presentation presentation = this.GetPresentation(fullPath);
                if (presentation == null) {
                    var presentationProtect = this.GetPresentationProtectWindow(fullPath);
                    if (presentationProtect != null) {
                        presentationProtect.Presentation.Password = password;
                    }
                } else {
                    presentation.Password = password;
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            Logging.Instance.Info("PPTX set password save file");
        }

        /// <summary>
        /// Returns true also when the path matches no open presentation, since nothing was
        /// attempted; false comes back only when Save throws.
        /// </summary>
        public bool Save(string fullPath, bool isSave) {
            try {
                Presentation presentation = this.GetPresentation(fullPath);
                if (presentation != null) {
                    presentation.Save();
                }

                return true;
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Without a password the file opens with ReadOnly and Untitled false and WithWindow
        /// following visible. With a password it opens in protected view and Edit then leaves
        /// protected view; visible is not used on that path. On the Office2007Version match the
        /// password path returns without opening anything.
        /// </summary>
        public void OpenDocument(string path, bool visible, string password) {
            try {
                if (string.IsNullOrEmpty(password)) {
                    this.Application.Presentations.Open(path, MsoTriState.msoFalse, MsoTriState.msoFalse, visible ? MsoTriState.msoTrue : MsoTriState.msoFalse);
                } else {
                    if (this.Application.Version.Contains(this.Office2007Version)) {
                        return;
                    }

                    // Arguments are the file, the read password and OpenAndRepair set true; Edit
                    // with an empty modify password switches the window to editing.
                    var pro = this.Application.ProtectedViewWindows.Open(path, password, Microsoft.Office.Core.MsoTriState.msoTrue);
                    pro.Edit(string.Empty);
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_OpenDocumnent Exception", ex);
            }
        }

        /// <summary>
        /// Opens the stream as an editable presentation package and runs the Open XML SDK
        /// validator; only MarkupCompatibility errors fail the check. Any exception, such as a
        /// stream that is not a valid package, gives false.
        /// </summary>
        public bool ValidateStream(Stream streamDocument) {
            try {
                var validator = new OpenXmlValidator();
                var documentPPT = PresentationDocument.Open(streamDocument, true);
                // Other error types are ignored: three schema errors and no MarkupCompatibility
                // errors still give count 0 and so true.
                var count = validator.Validate(documentPPT).Where(errorInfo => errorInfo.ErrorType == ValidationErrorType.MarkupCompatibility).Count();
                return count == 0;
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Acts only on a presentation that is already open, calling Presentations.Open again on
        /// the same path with WithWindow true when isVisible is set and false when it is not.
        /// </summary>
        public void VisibleDocumentWindow(string fullPath, bool isVisible) {
            try {
                if (this.GetPresentation(fullPath) != null) {
                    if (isVisible) {
                        this.Application.Presentations.Open(
                            fullPath,
                            MsoTriState.msoFalse,
                            MsoTriState.msoFalse,
                            isVisible ? MsoTriState.msoTrue : MsoTriState.msoTrue);
                    } else {
                        this.Application.Presentations.Open(
                            fullPath,
                            MsoTriState.msoFalse,
                            MsoTriState.msoFalse,
                            isVisible ? MsoTriState.msoTrue : MsoTriState.msoFalse);
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Closes the open presentation at fullPath, logging before and after; a path that is not
        /// open does nothing beyond the first log line.
        /// </summary>
        public void CloseDocument(string fullPath) {
            try {
                Logging.Instance.Info("ThisAddIn_CloseDocument fullPath=" + fullPath);
                var presentation = this.GetPresentation(fullPath);
                if (presentation != null) {
                    presentation.Close();
                    Logging.Instance.Info("ThisAddIn_CloseDocument Successful");
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_CloseDocument Exception", ex);
            }
        }

        /// <summary>
        /// Capture blocking always stops first. When this is the only open presentation it is not
        /// closed; instead drag-and-drop monitoring and the helper service for PowerPoint are
        /// stopped. Otherwise the active presentation is closed.
        /// </summary>
        public void CloseActiveDocument() {
            try {
                this.DocManager.StopBlockCapture();
                if (this.GetListOpenDocument() == 1) {
                    MSOPServiceClient.Instance().StopMonitoringDragAndDrop();
                    MSOPServiceClient.Instance().StopUpMSOPService(DocumentType.PowerPoint);
                    Logging.Instance.Info("CloseActiveDocument => After StopUpMSOPService");
                } else if (this.Application.ActivePresentation != null) {
                    this.Application.ActivePresentation.Close();
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_CloseDocument Exception", ex);
            }
        }

        /// <summary>
        /// Follows BookendMetadataID to the custom XML part and returns that part's data text, or
        /// empty when the property is missing or blank. SetFullAccessControlToPath runs outside the
        /// try, so an exception from it reaches the caller.
        /// </summary>
        public string GetMetaDataEncrypted(string fullPath) {
            Util.SetFullAccessControlToPath(fullPath, "POWERPOINT GetMetaDataEncrypted");
            string value = string.Empty;
            try {
                if (this.CheckPropertyExist("BookendMetadataID", fullPath)) {
                    // The dynamic value is converted to string at run time; a non-string property
                    // value throws, the catch logs it, and the result stays empty.
                    string idCustomXMLPart = this.GetValueProperty("BookendMetadataID", fullPath);

                    if (!string.IsNullOrWhiteSpace(idCustomXMLPart)) {
                        value = this.ReadCustomXMLPart(idCustomXMLPart, fullPath);
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return value;
        }

        /// <summary>
        /// Returns the file-name part of the path, for example C:\a\b.pptx gives b.pptx, and empty
        /// for null or empty input or on any error.
        /// </summary>
        private string GetNameFromFullPath(string path) {
            var nameFile = string.Empty;
            try {
                if (!string.IsNullOrEmpty(path)) {
                    nameFile = Path.GetFileName(path);
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return nameFile;
        }

        public void SetCaptionForDocument(string caption, string fullPath) {
        }

        public void SetMinimizeDocument(string fullPath, bool isActive) {
        }

        /// <summary>
        /// Enable callback the ribbon gets for protected documents; it asks the manager with
        /// DocumentType.PowerPoint and treats any error as disabled.
        /// </summary>
        public bool GetEnabled(string controlId) {
            try {
                return this.DocManager.GetEnabled(controlId, DocumentType.PowerPoint);
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Enable callback installed for ordinary presentations outside the temp folder; here too
        /// an error disables the control.
        /// </summary>
        public bool GetEnabledDefault(string controlId) {
            try {
                return this.DocManager.GetEnabledDefault(controlId, DocumentType.PowerPoint);
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return false;
            }
        }

        public void OnUnlockDocument(string control) {
            try {
                var currentFile = this.Application.ActivePresentation.FullName;

                var originalPath = this.DocManager.GetOriginalDocumentPath(currentFile);

                if (originalPath != string.Empty) {
                    var filename = Path.GetFileName(originalPath);
                    var unlockName = "unlock_" + filename;
                    var newPathUnlockDocument = originalPath.Replace(filename, unlockName);

                    // Passed by ref, so the path the dialog hands back, possibly edited by the
                    // user, is the one logged and used below.
                    var type = this.DocManager.ShowUnlockComfirmingDialog(ref newPathUnlockDocument);
                    if (type == UnlockType.Cancel) {
                        return;
                    }

                    Logging.Instance.Debug("PPTX create unlok copy: " + newPathUnlockDocument);

                    var docModel = this.DocManager.GetDocumentByPath(currentFile);

                    this.DocManager.OpenUnlockDocument(docModel, originalPath, newPathUnlockDocument);
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Shows a modal print dialog for the active presentation when it maps to an original
        /// document. The form is stored in _printerForm before its buttons are wired so both
        /// handlers can reach it; labels come from LanguageManager and the range end defaults to
        /// the slide count.
        /// </summary>
        public void OnPrinterDocument(string control) {
            try {
                var currentFile = this.Application.ActivePresentation.FullName;
                var originalPath = this.DocManager.GetOriginalDocumentPath(currentFile);
                if (originalPath != string.Empty) {
                    this._printerForm = new PrinterForm();

                    this._printerForm.btnOk.Click += this.Printer_btnOK_Click;
                    this._printerForm.btnCancel.Click += this.Printer_btnCancel_Click;

                    this._printerForm.btnOk.Text = LanguageManager.Instance()["btnOK"];
                    this._printerForm.btnCancel.Text = LanguageManager.Instance()["btnCancel"];
                    this._printerForm.Text = LanguageManager.Instance()["lblPrint"];
                    this._printerForm.lblColor.Text = LanguageManager.Instance()["lblColor"];
                    this._printerForm.lblFrom.Text = LanguageManager.Instance()["lblFrom"];
                    this._printerForm.lblName.Text = LanguageManager.Instance()["lblName"];
                    this._printerForm.lblNumberOfCopies.Text = LanguageManager.Instance()["lblNumberOfCopies"];
                    this._printerForm.lblOrder.Text = LanguageManager.Instance()["lblOrder"];
                    this._printerForm.lblSlidePerPage.Text = LanguageManager.Instance()["lblSlidePerPage"];
                    this._printerForm.lblTo.Text = LanguageManager.Instance()["lblTo"];
                    this._printerForm.grbPrinter.Text = LanguageManager.Instance()["lblPrinter"];
                    this._printerForm.grbSetting.Text = LanguageManager.Instance()["lblSettingsPrinter"];
                    this._printerForm.cbFitToSilde.Text = LanguageManager.Instance()["lblScaleToFit"];
                    this._printerForm.rdbOderHorizontal.Text = LanguageManager.Instance()["lblHorizontal"];
                    this._printerForm.rdbOrderVertical.Text = LanguageManager.Instance()["lblVertical"];
                    this._printerForm.cb_boderSlide.Text = LanguageManager.Instance()["SlideBorder"];
                    this._printerForm.txtTo.Text = this.Application.ActivePresentation.Slides.Count.ToString();
                    // These numbers feed the OutputType switch in Printer_btnOK_Click; picking 3,
                    // for example, selects three-slide handouts.
                    this._printerForm.cmbSildePerPage.DataSource = new List<int>() {
                            1,
                            2,
                            3,
                            4
                        };
                    // These exact strings are matched by the color switch in Printer_btnOK_Click;
                    // renaming one here without changing its case there leaves the color type
                    // unchanged.
                    this._printerForm.cmbColor.DataSource = new List<string>() {
                            "Color",
                            "Grayscale",
                            "Pure Black And White"
                        };
                    // ShowDialog blocks until a handler calls Close; Dispose then releases the
                    // form while the field still refers to it.
                    this._printerForm.ShowDialog();
                    this._printerForm.Dispose();
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Copies the dialog choices onto the active presentation's PrintOptions and prints. A
        /// missing printer shows a message and returns without closing, so the user can pick one;
        /// every other path, including a parse or COM error, ends by closing the dialog.
        /// </summary>
        private void Printer_btnOK_Click(object sender, EventArgs e) {
            try {
                var option = this.Application.ActivePresentation.PrintOptions;
                if (this._printerForm.cmbPrinterName.SelectedValue == null || this._printerForm.cmbPrinterName.SelectedValue.ToString() == string.Empty) {
                    MessageBox.Show(LanguageManager.Instance()["PrinterNullMessage"]);
                    return;
                }

                option.ActivePrinter = this._printerForm.cmbPrinterName.SelectedValue.ToString();

                // The selected value is parsed as an int; a value outside 1 to 4 keeps the
                // previous OutputType.
                switch (int.Parse(this._printerForm.cmbSildePerPage.SelectedValue.ToString())) {
                    case 1:
                        option.OutputType = PpPrintOutputType.ppPrintOutputSlides;
                        break;
                    case 2:
                        option.OutputType = PpPrintOutputType.ppPrintOutputTwoSlideHandouts;
                        break;
                    case 3:
                        option.OutputType = PpPrintOutputType.ppPrintOutputThreeSlideHandouts;
                        break;
                    case 4:
                        option.OutputType = PpPrintOutputType.ppPrintOutputFourSlideHandouts;
                        break;
                    default:
                        break;
                }

                if (this._printerForm.cbFitToSilde.Checked) {
                    option.FitToPage = Microsoft.Office.Core.MsoTriState.msoTrue;
                } else {
                    option.FitToPage = Microsoft.Office.Core.MsoTriState.msoFalse;
                }

                if (this._printerForm.cb_boderSlide.Checked) {
                    option.FrameSlides = Microsoft.Office.Core.MsoTriState.msoTrue;
                } else {
                    option.FrameSlides = Microsoft.Office.Core.MsoTriState.msoFalse;
                }

                // Grayscale maps to ppPrintBlackAndWhite and Pure Black And White to
                // ppPrintPureBlackAndWhite; an unmatched string keeps the previous color type.
                switch (this._printerForm.cmbColor.SelectedValue.ToString()) {
                    case "Grayscale":
                        option.PrintColorType = Microsoft.Office.Interop.PowerPoint.PpPrintColorType.ppPrintBlackAndWhite;
                        break;
                    case "Color":
                        option.PrintColorType = Microsoft.Office.Interop.PowerPoint.PpPrintColorType.ppPrintColor;
                        break;
                    case "Pure Black And White":
                        option.PrintColorType = Microsoft.Office.Interop.PowerPoint.PpPrintColorType.ppPrintPureBlackAndWhite;
                        break;
                    default:
                        break;
                }

                // When neither radio button is checked, HandoutOrder keeps its previous value.
                if (this._printerForm.rdbOderHorizontal.Checked) {
                    option.HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutHorizontalFirst;
                }

                if (this._printerForm.rdbOrderVertical.Checked) {
                    option.HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst;
                }

                // Non-numeric text in From or To throws FormatException, which is logged; nothing
                // prints and the dialog still closes.
                var from = int.Parse(this._printerForm.txtFrom.Text);
                var to = int.Parse(this._printerForm.txtTo.Text);
                var numCopy = int.Parse(this._printerForm.nudNumberOfCopies.Value.ToString());

                // Set before PrintOut so that call prints in the background.
                option.PrintInBackground = Microsoft.Office.Core.MsoTriState.msoTrue;

                // Arguments are From, To, PrintToFile left empty, Copies and Collate false.
                this.Application.ActivePresentation.PrintOut(from, to, string.Empty, numCopy, Microsoft.Office.Core.MsoTriState.msoFalse);
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_Printer_btnOK_Click Exception", ex);
            }

            this._printerForm.Close();
        }

        /// <summary>
        /// Closes the dialog without touching PrintOptions.
        /// </summary>
        private void Printer_btnCancel_Click(object sender, EventArgs e) {
            this._printerForm.Close();
        }

        /// <summary>
        /// These label callbacks ignore controlId and each return one fixed LanguageManager key, or
        /// empty on error; UpdateTextControlLanguage installs them on the ribbon.
        /// </summary>
        public string GetLabelTab(string controlId) {
            try {
                return LanguageManager.Instance()["tabHoGoHelp"];
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return string.Empty;
            }
        }

        public string GetLabelHelp(string controlId) {
            try {
                return LanguageManager.Instance()["btnHelp"];
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return string.Empty;
            }
        }

        public string GetLabelNetwork(string controlId) {
            try {
                return LanguageManager.Instance()["btnNetwork"];
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return string.Empty;
            }
        }

        public string GetLabelUnlock(string controlId) {
            try {
                return LanguageManager.Instance()["btUnlock"];
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return string.Empty;
            }
        }

        public string GetLabelPrinter(string controlId) {
            try {
                return LanguageManager.Instance()["btPrint"];
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Office calls this while loading the add-in; every handler that pushes delegates into
        /// _caldeliaControls depends on it having run.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() {
            this._caldeliaControls = new BookendRibbon();
            return this._caldeliaControls;
        }

        #region Initialize - Destroy

        /// <summary>
        /// Linear search of open presentations comparing FullName with exact, case-sensitive
        /// equality, so a path differing in case or slash style is not found. Null comes back for
        /// blank input, no match or an error.
        /// </summary>
        private Presentation GetPresentation(string fullPath) {
            Presentation pre = null;

            try {
                if (!string.IsNullOrWhiteSpace(fullPath)) {
                    foreach (Presentation p in this.Application.Presentations) {
                        if (fullPath.Equals(p.FullName)) {
                            pre = p;
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return pre;
        }

        /// <summary>
        /// Same search over protected view windows; without a blank-path guard, a null path throws
        /// inside the try and yields null.
        /// </summary>
        private ProtectedViewWindow GetPresentationProtectWindow(string fullPath) {
            ProtectedViewWindow protectedWindow = null;
            try {
                foreach (ProtectedViewWindow pro in this.Application.ProtectedViewWindows) {
                    if (fullPath.Equals(pro.Presentation.FullName)) {
                        protectedWindow = pro;
                        break;
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return protectedWindow;
        }

        /// <summary>
        /// Returns the number of open presentations, or 0 on error; callers compare it with 1 to
        /// decide whether closing would leave PowerPoint with none and so kill the process instead.
        /// </summary>
        public int GetListOpenDocument() {
            var count = 0;

            try {
                count += this.Application.Presentations.Count;
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_GetListOpenDocument Exception ", ex);
                return 0;
            }

            return count;
        }

        /// <summary>
        /// True when the BookendDocument property is true, or, when that property is absent, when
        /// the manager knows an original path for fullPath. A property that exists but is false
        /// gives false without the original-path check.
        /// </summary>
        private bool CheckCaldeLiaOffice(string fullPath) {
            try {
                if (this.CheckPropertyExist("BookendDocument", fullPath)) {
                    // The dynamic value is converted to bool at run time; a value that is not a
                    // bool throws and is caught below, giving false.
                    bool isCaldeliaDocument = this.GetValueProperty("BookendDocument", fullPath);
                    if (isCaldeliaDocument) {
                        return true;
                    }
                } else {
                    if (!string.IsNullOrEmpty(this.DocManager.GetOriginalDocumentPath(fullPath))) {
                        return true;
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Only for documents the manager wants confirmed: the user picks a save type, Cancel
        /// cancels PowerPoint's save, and any other answer lets the save run while a background
        /// thread waits for the manager's background work and then calls SaveContent.
        /// isClosedocumentEvent is cleared first so SaveContent sees a plain save.
        /// </summary>
        private void Application_PresentationBeforeSave(Presentation pres, ref bool cancel) {
            try {
                if (this.DocManager.IsDocumentConfirmSave(pres.FullName)) {
                    var fullName = pres.FullName;

                    this.isClosedocumentEvent = false;
                    if (this.DocManager.ConfirmSavingType(pres.FullName, false) == AddInCoreAPI.SaveType.Cancel) {
                        cancel = true;
                    } else {
                        // A separate thread lets this event return so PowerPoint can write the
                        // file while WaitForAfterSave polls.
                        new Thread(() =>
                        {
                            Logging.Instance.Info("Application_PresentationBeforeSave fullName=" + fullName);
                            if (fullName != null) {
                                this.WaitForAfterSave(fullName);
                            }
                        }).Start();
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Does nothing while the manager is saving or uploading in the background. For protected
        /// documents that are not the original, CanCloseDocumentWordExcel decides: 0 releases the
        /// document in the manager and lets it close, 1 may ask about saving and cancels this close
        /// unless the answer is DontSave. Other presentations matter only when they sit in the
        /// add-in's PowerPoint temp folder and are the last open one.
        /// </summary>
        private void Application_PresentationBeforeClose(Presentation pres, ref bool cancel) {
            if (!this.DocManager.IsSavingOrUploadBackground()) {
                try {
                    var fullName = pres.FullName;

                    if (this.CheckCaldeLiaOffice(fullName)) {
                        // Runs before any decision, so the clipboard is cleared even when the
                        // close is later cancelled.
                        ClipBoardManagement.Instance.ClearClipboard();
                        if (!this.DocManager.CheckOriginalDocument(fullName)) {
                            var typeClose = this.DocManager.CanCloseDocumentWordExcel(fullName);

                            // Any typeClose other than 0 and 1 leaves cancel untouched and skips
                            // all manager cleanup.
                            if (typeClose == 0) {
                                // Marking the presentation saved keeps PowerPoint from showing its
                                // own save prompt, so only the manager's decision applies.
                                pres.Saved = MsoTriState.msoTrue;
                                this.DocManager.CloseDocument(fullName);
                                this.DocManager.RemoveOpeningDocument(fullName);
                                this.DocManager.StopBlockCapture();
                            } else if (typeClose == 1) {
                                pres.Saved = MsoTriState.msoTrue;
                                var isSave = this.DocManager.IsDocumentConfirmSave(pres.FullName);

                                // Set before ConfirmSavingType so a background SaveContent started
                                // below learns that this save comes from closing.
                                this.isClosedocumentEvent = true;

                                if (isSave) {
                                    var typeSave = this.DocManager.ConfirmSavingType(pres.FullName, true);

                                    // DontSave is the only answer that returns before cancel is
                                    // set, so it is the only one that lets this close go through.
                                    if (typeSave == AddInCoreAPI.SaveType.DontSave) {
                                        this.DocManager.CloseDocument(fullName);
                                        this.DocManager.RemoveOpeningDocument(fullName);
                                        this.DocManager.StopBlockCapture();
                                        return;
                                    } else if (typeSave == AddInCoreAPI.SaveType.Cancel) {
                                        cancel = true;
                                    } else {
                                        // Set before the save thread starts; AfterSaveDocument
                                        // then calls SaveContent with isClosedocumentEvent true.
                                        this.DocManager.isReadyShowMessageBox = true;
                                        new Thread(() => this.AfterSaveDocument(fullName)).Start();
                                    }
                                }

                                // Reached after Cancel, after a save answer and when no
                                // confirmation is needed, so PowerPoint's close is cancelled in
                                // each of these cases.
                                cancel = true;
                                this.DocManager.StopBlockCapture();
                            }
                        }
                    } else {
                        var tempFolderPath = Util.GetTempFolderPath();
                        // The temp path is built the same way here, in Application_WindowActivate
                        // and in ClearTempFile, so all three must change together.
                        var localTempPPTPath = string.Format(@"{0}\HoGoAddIn.2.02\{1}", tempFolderPath, "PowerPoint");
                        if (fullName.Contains(localTempPPTPath)) {
                            // Only for the last open presentation: capture blocking, monitoring
                            // and the helper service stop, and then this PowerPoint process is
                            // killed.
                            if (this.GetListOpenDocument() == 1) {
                                this.DocManager.StopBlockCapture();
                                MSOPServiceClient.Instance().StopMonitoringDragAndDrop();
                                MSOPServiceClient.Instance().StopUpMSOPService(DocumentType.PowerPoint);
                                this.ClosePowerPointProcess();
                            }
                        }
                    }
                } catch (Exception ex) {
                    Logging.Instance.Error("Application_PresentationBeforeClose Exception", ex);
                }
            } else {
                Logging.Instance.Info("Application_PresentationBeforeClose cannot close for wating complete other process");
            }
        }

        /// <summary>
        /// Runs on every window activation and returns early while the bad add-in dialog is open.
        /// It starts the manager worker, initialises language while it is not ready, then
        /// classifies the active presentation: one with the BookendDocument property is loaded or
        /// activated in the manager, a copy known by its original path is activated with capture
        /// blocking and blacklist checking, and anything outside the temp folder gets default
        /// ribbon callbacks.
        /// </summary>
        private void Application_WindowActivate(Presentation pres, DocumentWindow wn) {
            try {
                if (BlackListAddInChecker.isOpenMessageBox) {
                    return;
                }

                this.DocManager.StartWorker();
                // This add-in supplies the UI language through DetectLanguageOffice and refreshes
                // ribbon labels through UpdateTextControlLanguage.
                if (!LanguageManager.Instance().isReady) {
                    LanguageManager.Instance().DetectLanguage += this.DetectLanguageOffice;
                    LanguageManager.Instance().UpdateTextControl += this.UpdateTextControlLanguage;
                    LanguageManager.Instance().Initializelanguage();
                }

                // Reads ActivePresentation rather than pres, the presentation passed with the
                // event.
                if (this.Application.Presentations.Count > 0) {
                    string fullPath = this.Application.ActivePresentation.FullName;
                    if (this.CheckPropertyExist("BookendDocument", fullPath)) {
                        // A property that exists but is false skips loading yet still installs the
                        // protected-document ribbon callbacks below.
                        if ((bool)this.GetValueProperty("BookendDocument", fullPath)) {
                            // On the Office2007Version match it shows a not-supported message and
                            // returns before capture blocking or any ribbon change.
                            if (this.Application.Version.Contains(this.Office2007Version)) {
                                System.Windows.Forms.MessageBox.Show(LanguageManager.Instance()["PPTX_Notsupport"]);
                                return;
                            }

                            this.DocManager.StartBlockCapture();
                            ClipBoardManagement.Instance.CopyClipboard();

                            // When ValidateData fails nothing is opened or activated, but
                            // drag-and-drop monitoring still starts below.
                            IDocumentMetaData metaDataDocument = new DocumentMetaData(this.GetMetaDataEncrypted(fullPath));

                            if (metaDataDocument.ValidateData()) {
                                metaDataDocument.MetaDataId = this.GetValueProperty("BookendMetadataID", fullPath);
                                // Documents are keyed by ContentId: an unknown id is opened in the
                                // manager, a known id at the same path is activated, and a known
                                // id at a different path, such as a second copy of the same
                                // content, only shows ExistedDocumentMessage.
                                var openingDocument = this.DocManager.GetDocument(metaDataDocument.ContentId);
                                if (openingDocument == null) {
                                    var documentName = this.Application.ActivePresentation.Name;
                                    Logging.Instance.Info("Open new document documentName=" + documentName);
                                    this.DocManager.OpenDocument(metaDataDocument, documentName, fullPath, true, DocumentType.PowerPoint);
                                } else {
                                    if (fullPath.Equals(openingDocument.FullPath)) {
                                        this.DocManager.ActiveDocument(fullPath);
                                    } else {
                                        System.Windows.Forms.MessageBox.Show(LanguageManager.Instance()["ExistedDocumentMessage"]);
                                    }
                                }
                            }

                            MSOPServiceClient.Instance().StartMonitoringDragAndDrop(false);
                        }

                        this._caldeliaControls.SetEnableDelegate(this.GetEnabled);
                        this._caldeliaControls.SetUnlockDelegate(this.OnUnlockDocument);
                        this._caldeliaControls.SetPrinterDelegate(this.OnPrinterDocument);
                        this._caldeliaControls.ribbon.Invalidate();
                    } else {
                        Logging.Instance.Info("Application_WindowActivate");
                        // Without the property, the manager's original-path mapping is what marks
                        // this presentation as a working copy of a protected document.
                        var originalPath = this.DocManager.GetOriginalDocumentPath(fullPath);
                        if (!string.IsNullOrEmpty(originalPath)) {
                            ClipBoardManagement.Instance.CopyClipboard();
                            this.DocManager.ActiveDocument(originalPath);
                            this.DocManager.StartBlockCapture();
                            MSOPServiceClient.Instance().StartMonitoringDragAndDrop(false);
                            // Pings the drag-and-drop form only when the manager lists open
                            // documents and Util.FindWindow gives a positive value for the
                            // DragAndDropDialog title.
                            if (this.DocManager.GetListNameOpen().Count > 0 && Util.FindWindow(null, "DragAndDropDialog") > 0) {
                                MSOPServiceClient.Instance().PingDragAndDropForm();
                            }

                            BlackListAddInChecker.Instance().Start(fullPath);
                            this._caldeliaControls.SetEnableDelegate(this.GetEnabled);
                            this._caldeliaControls.SetUnlockDelegate(this.OnUnlockDocument);
                            this._caldeliaControls.SetPrinterDelegate(this.OnPrinterDocument);
                            this._caldeliaControls.ribbon.Invalidate();
                        }

                        // Runs after the branch above too, so a mapped copy outside the temp
                        // folder has GetEnabled replaced by GetEnabledDefault and the blacklist
                        // checker stopped again.
                        var tempFolderPath = Util.GetTempFolderPath();
                        var localTempPPTPath = string.Format(@"{0}\HoGoAddIn.2.02\{1}", tempFolderPath, "PowerPoint");
                        if (!fullPath.Contains(localTempPPTPath)) {
                            BlackListAddInChecker.Instance().Stop();
                            this._caldeliaControls.SetEnableDelegate(this.GetEnabledDefault);
                            this._caldeliaControls.SetUnlockDelegate(this.OnUnlockDocument);
                            this._caldeliaControls.SetPrinterDelegate(this.OnPrinterDocument);
                            this._caldeliaControls.ribbon.Invalidate();
                        }
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_Application_WindowActivate Exception ", ex);
            }
        }

        private void WindowBeforeDoubleClick(Microsoft.Office.Interop.PowerPoint.Selection Sel, ref bool Cancel) {
        }

        private void Application_PresentationClose(PowerPoint.Presentation Pres) {
        }

        /// <summary>
        /// Drag-and-drop monitoring stops once the manager lists no open documents.
        /// </summary>
        private void Application_PresentationCloseFinal(PowerPoint.Presentation Pres) {
            try {
                if (this.DocManager.GetListNameOpen().Count == 0) {
                    MSOPServiceClient.Instance().StopMonitoringDragAndDrop();
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        private void Application_WindowSelectionChange(PowerPoint.Selection Sel) {
        }

        /// <summary>
        /// Clears the clipboard through the manager only for copies that map to an original
        /// document, while the blacklist checker stops for every window.
        /// </summary>
        private void Application_WindowDeactivate(Presentation pres, DocumentWindow wn) {
            try {
                Logging.Instance.Info("Application_WindowDeactivate");
                var originalPath = this.DocManager.GetOriginalDocumentPath(pres.FullName);
                if (!string.IsNullOrEmpty(originalPath)) {
                    this.DocManager.ClearClipBoard();
                }

                BlackListAddInChecker.Instance().Stop();
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Runs on a background thread: it polls every millisecond, logging on each pass, until the
        /// manager reports no background save or upload, then calls AfterSaveDocument.
        /// </summary>
        private void WaitForAfterSave(string fullName) {
            try {
                while (this.DocManager.IsSavingOrUploadBackground()) {
                    Thread.Sleep(1);
                    Logging.Instance.Info("AfterSaveWorkbook" + this.DocManager.IsSavingOrUploadBackground());
                }

                this.AfterSaveDocument(fullName);
            } catch (ThreadAbortException ex) {
                Logging.Instance.Error("ThisAddIn_WaitForAfterSave Exception", ex);
            }
        }

        /// <summary>
        /// Reads the shared isClosedocumentEvent when this runs, not when the thread started, so a
        /// later save or close event can change which kind of save the manager is told about.
        /// </summary>
        private void AfterSaveDocument(string fullName) {
            try {
                if (fullName != null) {
                    this.DocManager.SaveContent(fullName, this.isClosedocumentEvent);
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Runs once, when VSTO raises Startup after InternalStartup; it subscribes the application
        /// event handlers and the blacklist checker's restart callback, and sets the checker's
        /// document type.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e) {
            this.Application.WindowActivate += new PowerPoint.EApplication_WindowActivateEventHandler(this.Application_WindowActivate);
            this.Application.WindowDeactivate += new PowerPoint.EApplication_WindowDeactivateEventHandler(this.Application_WindowDeactivate);
            this.Application.PresentationBeforeSave += new PowerPoint.EApplication_PresentationBeforeSaveEventHandler(this.Application_PresentationBeforeSave);
            this.Application.PresentationBeforeClose += new PowerPoint.EApplication_PresentationBeforeCloseEventHandler(this.Application_PresentationBeforeClose);
            this.Application.PresentationClose += new PowerPoint.EApplication_PresentationCloseEventHandler(this.Application_PresentationClose);
            this.Application.PresentationCloseFinal += new PowerPoint.EApplication_PresentationCloseFinalEventHandler(this.Application_PresentationCloseFinal);
            this.Application.WindowSelectionChange += new PowerPoint.EApplication_WindowSelectionChangeEventHandler(this.Application_WindowSelectionChange);
            this.Application.WindowBeforeDoubleClick += new PowerPoint.EApplication_WindowBeforeDoubleClickEventHandler(this.WindowBeforeDoubleClick);
            BlackListAddInChecker.Instance().RestartApplication += new BlackListAddInChecker.RestartApplicationDelegate(this.RestartApplication);
            BlackListAddInChecker.Instance().DocType = DocumentType.PowerPoint;
        }

        /// <summary>
        /// IsStartDragAndDrop is captured before monitoring stops, and that captured value decides
        /// at the end whether this PowerPoint process is killed.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e) {
            try {
                this.ClearTempFile();
                var isStarDragAndDrop = MSOPServiceClient.Instance().IsStartDragAndDrop;

                MSOPServiceClient.Instance().StopMonitoringDragAndDrop();
                MSOPServiceClient.Instance().StopUpMSOPService(DocumentType.PowerPoint);

                TCPPortInfo.Instance().RequestShutDownApp = true;
                BlackListAddInChecker.isOpenMessageBox = false;
                this.DocManager.Shutdown(DocumentType.PowerPoint);

                BlackListAddInChecker.Instance().Shutdown();
                this.DocManager.CloseBookendDocument();

                if (isStarDragAndDrop) {
                    this.ClosePowerPointProcess();
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Deletes files directly in the add-in's PowerPoint temp folder that were created more
        /// than three hours ago: one created at 09:00 UTC and checked at 12:30 UTC (3.5 h) goes,
        /// one created at 11:00 is kept. Subfolders are left alone, and a failing delete ends the
        /// loop, leaving the remaining files for the next shutdown.
        /// </summary>
        private void ClearTempFile() {
            try {
                var tempFolderPath = Util.GetTempFolderPath();
                var folderPath = string.Format(@"{0}\HoGoAddIn.2.02\{1}", tempFolderPath, "PowerPoint");
                var directoryInfo = new DirectoryInfo(folderPath);
                if (directoryInfo.Exists) {
                    var files = directoryInfo.GetFiles();
                    foreach (var fileInfo in files) {
                        if (DateTime.UtcNow - fileInfo.CreationTimeUtc > TimeSpan.FromHours(3)) {
                            fileInfo.Delete();
                        }
                    }
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_Shutdown Exception ", ex);
            }
        }

        /// <summary>
        /// Called from FinishInitialization to attach the Startup and Shutdown handlers.
        /// </summary>
        private void InternalStartup() {
            this.Startup += new System.EventHandler(this.ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(this.ThisAddIn_Shutdown);
        }

        /// <summary>
        /// Sets the flag that makes window activation return early. It is not reset here;
        /// RestartApplication resets it on Yes and on No, and shutdown resets it.
        /// </summary>
        public DialogResult ShowDialog() {
            BlackListAddInChecker.isOpenMessageBox = true;
            NativeWindow nativeWindow = null;
            try {
                nativeWindow = new NativeWindow();
                // Wraps PowerPoint's main window handle so the message box has it as owner;
                // ReleaseHandle in finally detaches the wrapper without destroying the window.
                nativeWindow.AssignHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                return MessageBox.Show(nativeWindow, LanguageManager.Instance()["DisableBadAddInMessage"], LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo);
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
                // On failure the box is shown again, owned by the wrapper when it was created and
                // with no owner when it is still null.
                return MessageBox.Show(nativeWindow, LanguageManager.Instance()["DisableBadAddInMessage"], LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo);
            } finally {
                if (nativeWindow != null) {
                    nativeWindow.ReleaseHandle();
                }
            }
        }

        private readonly object _lockSaveContent = new object();
        private readonly object _lockSaveCloseContent = new object();
        /// <summary>
        /// Serialises restart prompts so two blacklist reports arriving together cannot both show
        /// the dialog.
        /// </summary>
        private readonly object _lockRestartApp = new object();

        /// <summary>
        /// Called by the blacklist checker; the work runs on a new thread so the caller is not held
        /// up by the dialog. The flag is read and cleared under the lock, so only the first of
        /// several concurrent calls shows the dialog until the checker sets the flag again.
        /// </summary>
        public void RestartApplication(string fullPathBlackList) {
            try {
                new Thread(() => {
                    lock (this._lockRestartApp) {
                        if (BlackListAddInChecker.isRestartApplication) {
                            BlackListAddInChecker.isRestartApplication = false;
                            var result = this.ShowDialog();
                            // Yes updates the registry entry for the add-in, kills MSOPService and
                            // then this PowerPoint's process. No closes only the blacklisted
                            // document, unless it is the last presentation open.
                            if (result == DialogResult.Yes) {
                                BlackListAddInChecker.isOpenMessageBox = false;
                                BlackListAddInChecker.Instance().UpdateRegistryBadAddIn(DocumentType.PowerPoint);
                                foreach (var process in System.Diagnostics.Process.GetProcessesByName("MSOPService")) {
                                    process.Kill();
                                }

                                this.ClosePowerPointProcess();
                            } else {
                                BlackListAddInChecker.isOpenMessageBox = false;
                                this.DocManager.CloseDocument(fullPathBlackList);
                                // With one presentation left, closing it would leave PowerPoint
                                // empty, so the helper service and this process are killed
                                // instead; otherwise only that presentation is closed.
                                if (this.GetListOpenDocument() == 1) {
                                    foreach (var process in System.Diagnostics.Process.GetProcessesByName("MSOPService")) {
                                        process.Kill();
                                    }

                                    this.ClosePowerPointProcess();
                                } else {
                                    this.CloseDocument(fullPathBlackList);
                                }
                            }
                        }
                    }
                }).Start();
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Maps PowerPoint's UI language to a supported tag: any culture name containing en-, such
        /// as en-GB, gives en-us; ja or any ja- name gives ja-jp; everything else, including a
        /// neutral en or fr-FR, gives empty, as does any error.
        /// </summary>
        public string DetectLanguageOffice() {
            try {
                var culture = new CultureInfo(this.Application.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI));
                var language = culture.Name;
                Logging.Instance.Info("ThisAddIn_DetectLanguageOffice Language=" + language);
                if (language.Contains("en-")) {
                    return "en-us";
                } else if (language.Equals("ja")) {
                    return "ja-jp";
                } else if (language.Contains("ja-")) {
                    return "ja-jp";
                } else {
                    return string.Empty;
                }
            } catch (Exception ex) {
                Logging.Instance.Error("ThisAddIn_DetectLanguageOffice Exception ", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Installs the label callbacks and invalidates the ribbon so they are queried again;
        /// skipped entirely on the Office2007Version match.
        /// </summary>
        public void UpdateTextControlLanguage() {
            try {
                if (!this.Application.Version.Contains(this.Office2007Version)) {
                    this._caldeliaControls.SetGetLabelTabDelegate(this.GetLabelTab);
                    this._caldeliaControls.SetGetLabelHelpDelegate(this.GetLabelHelp);
                    this._caldeliaControls.SetGetLabelNetworkDelegate(this.GetLabelNetwork);
                    this._caldeliaControls.SetGetLabelUnlockDelegate(this.GetLabelUnlock);
                    this._caldeliaControls.SetGetLabelPrinterDelegate(this.GetLabelPrinter);
                    this._caldeliaControls.ribbon.Invalidate();
                }
            } catch (Exception ex) {
                Logging.Instance.Error(ex);
            }
        }

        public DocumentType GetDocumentType() {
            return DocumentType.PowerPoint;
        }

        /// <summary>
        /// Kills the POWERPNT process hosting this add-in; other PowerPoint instances keep running.
        /// The kill runs on an STA thread that the caller joins, and then waits on the event.
        /// </summary>
        private void ClosePowerPointProcess() {
            try {
                // Set at the end of the thread's work; since Join has already waited for the
                // thread, WaitOne then returns without further blocking.
                AutoResetEvent synchronizeEvent = new AutoResetEvent(false);
                var t = new Thread(() =>
                {
                    // The Where keeps only the process whose Id equals this one's, so the array
                    // holds at most one entry, and killing it ends the add-in with it, so code
                    // after this call normally does not run.
                    var listPPTApp = System.Diagnostics.Process.GetProcessesByName("POWERPNT").Where(c => c.Id == System.Diagnostics.Process.GetCurrentProcess().Id).OrderBy(c => c.StartTime.Millisecond).ToArray();
                    foreach (var p in listPPTApp) {
                        p.Kill();
                    }

                    synchronizeEvent.Set();
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join(); // Block until the thread is done
                synchronizeEvent.WaitOne();
            } catch (Exception ex) {
                Logging.Instance.Error("Application.Quit() error", ex);
            }
        }
        #endregion

        #region VSTO generated code

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn") {
            // Globals.Factory must be set before Initialize, since InitializeControls uses it to
            // create the task pane collection.
            Globals.Factory = factory;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize() {
            base.Initialize();
            // Application must be assigned before FinishInitialization attaches Startup, because
            // every event handler here reads it.
            this.Application = this.GetHostItem<PowerPoint.Application>(typeof(PowerPoint.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization() {
            // Startup and Shutdown are attached before OnStartup raises Startup, so
            // ThisAddIn_Startup runs.
            this.InternalStartup();
            this.OnStartup();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings() {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData() {
            // Without a data host there is no cached member to fill.
            if (this.DataHost == null) {
                return;
            }

            if (this.DataHost.IsCacheInitialized) {
                this.DataHost.FillCachedData(this);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName) {
            this.DataHost.StartCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName) {
            this.DataHost.StopCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName) {
            return this.DataHost.IsCached(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization() {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization() {
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls() {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName) {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown() {
            // Task panes are disposed before the base shutdown raises Shutdown, so
            // ThisAddIn_Shutdown runs with them already disposed.
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }
        #endregion
    }
}
