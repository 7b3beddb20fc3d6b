/*
 * Gathers the fixed values the add-in core shares: element and property names plus an XML template
 * for a custom document part, keys looked up in language resources for messages and UI text, AES
 * settings, Office ribbon control ids, folder and file names, and the server's relative endpoints,
 * request parameter names and response codes. No logic runs here; callers read these members and
 * combine them, for example by filling the composite format strings with string.Format. Every
 * member except BlackListAddIns is a compile-time constant, so its value is copied into each
 * assembly that uses it at build time, and changing a value means rebuilding those assemblies.
 */
using System;
using System.Collections.Concurrent;

namespace AddInCoreAPI
{
    public class Constant
    {
        #region Define Constant value for xml purpose 

        /// <summary>
        /// Must equal the element name inside TemplateCumtomXMLPart, since that is the element that
        /// holds the payload.
        /// </summary>
        public const string DataElementProperty = "data";
        /// <summary>
        /// Composite format string with one slot. Whatever fills {0} is inserted as-is, so it must
        /// already be valid XML text; a value containing a bare '&lt;' or '&amp;' would make the
        /// whole part malformed. Any other literal brace added to this template would have to be
        /// doubled, or string.Format throws FormatException.
        /// </summary>
        public const string TemplateCumtomXMLPart = @"<?xml version=""1.0"" encoding=""utf-8"" ?><BookendDocument><data>{0}</data></BookendDocument>";
        /// <summary>
        /// Property keys are matched as exact strings, so the stored names and these values must
        /// agree character for character.
        /// </summary>
        public const string ContentIDPropertykey = "ContentID";
        public const string BookendDocumentPropertykey = "BookendDocument";
        public const string MetaDataPropertykey = "BookendMetadataID";
        public const string AESIVPropertyKey = "IV";
        public const string OwnerIdPropertyKey = "OwnerID";
        public const string HostPropertyKey = "BookendServerHost";
        public const string DataIdPropertyKey = "DataID";

    	#endregion
        #region Define Constant value splitter 
        
        /// <summary>
        /// Charactor use to split query string
        /// </summary>
        public const char SpliterQuery = '&';
        /// <summary>
        /// Used with SpliterQuery, splitting "a=1&amp;b=2" first on '&amp;' and then on '=' gives
        /// the pairs a/1 and b/2. A value that itself contains '&amp;' or '=' would be split
        /// wrongly, so such values need encoding first.
        /// </summary>
        public const char EqualCharacter = '=';
        public const char SlashCharacter = '/';
        /// <summary>
        /// The "en-" and "ja-" prefixes include the hyphen so they match specific culture names
        /// such as "en-US" by prefix. The bare "ja" also matches the neutral culture name. The
        /// language-file keys below are lower case, while culture names like "ja-JP" are mixed
        /// case, so matching them needs a case-insensitive comparison or lowering first.
        /// </summary>
        public const string EnglishLanguageOS = "en-";
        public const string JapaneseLanguageOS = "ja";
        public const string JapaneseOtherLanguageOS = "ja-";
        public const string jaKeyInLanguageFile = "ja-jp";
        public const string enKeyInLanguageFile = "en-us";

        #endregion

        #region Action result message
        /// <summary>
        /// Each value in this group equals its own identifier, so renaming a constant leaves
        /// lookups intact. Changing a value breaks any lookup that uses that text as a resource
        /// key.
        /// </summary>
        public const string KeyArgumentException = "KeyArgumentException";
        public const string InitialVectorArgumentException = "InitialVectorArgumentException";
        public const string MessageThreadWorkerBusyException = "MessageThreadWorkerBusyException";
        public const string EmailArgumentException = "EmailArgumentException";
        public const string ContentIdArgumentException = "ContentIdArgumentException";
        public const string UserIdArgumentException = "UserIdArgumentException";
        public const string PinArgumentException = "PinArgumentException";
        public const string CheckCodeArgumentException = "CheckCodeArgumentException";
        public const string OldContentIdArgumentException = "OldContentIdArgumentException";
        public const string FileNameArgumentException = "FileNameArgumentException";

        public const string CanNotDecryptException = "CanNotDecryptException";
        public const string TitleError = "TitleError";
        public const string TitleWarning = "TitleWarning";

        public const string WrongEmailFormatMessage = "WrongEmailFormatMessage";
        public const string CanNotConnectServerMessage = "CanNotConnectServerMessage";
        public const string EmailNotRegisterMessage = "EmailNotRegisterMessage";
        public const string LicenseNotRegisterMessage = "LicenseNotRegisterMessage";
        public const string DocumentExpiredMessage = "DocumentExpiredMessage";
        public const string InvalidPinCodeMessage = "InvalidPinCodeMessage";
        public const string ExpiredPinCodeMessage = "ExpiredPinCodeMessage";
        public const string InvalidUserIDMessage = "InvalidUserIDMessage";
        public const string LicenseDeletedMessage = "LicenseDeletedMessage";
        public const string LicenseExpiredMessage = "LicenseExpiredMessage";
        public const string SystemErrorMessage = "SystemErrorMessage";
        public const string NotAllowToSaveMessage = "NotAllowToSaveMessage";
        
        public const string FileCorruptedMessage = "FileCorruptedMessage";
        public const string CanNotSaveDocumentMessage = "CanNotSaveDocumentMessage";

        public const string OldContentIdNotFoundMessage = "OldContentIdNotFoundMessage";
        public const string OldContentIdDeletedMessage = "OldContentIdDeletedMessage";
        public const string NoRevisionContentMessage = "NoRevisionContentMessage";

        public const string NotLastestRevisionContentMessage = "NotLastestRevisionContentMessage";

        public const string CanNotCopyPasteMessage = "CanNotCopyPasteMessage";
        public const string ConifrmChangeEmailMessage = "ConifrmChangeEmailMessage";
        public const string ConifrmSaveFileMessage = "ConifrmSaveFileMessage";
        public const string WaitingSaveUploadMessage = "WaitingSaveUploadMessage";
        public const string ExistedDocumentMessage = "ExistedDocumentMessage";
        public const string DisableBadAddInMessage = "DisableBadAddInMessage";
        public const string PrinterBlackListMessage = "PrinterBlackListMessage";
        public const string OutOfMemoryMessage = "OutOfMemoryMessage";
        #endregion

        #region Exception Message for logger
        /// <summary>
        /// These texts are keys as well. Here they feed log messages rather than dialogs.
        /// </summary>
        public const string SaveFileException = "SaveFileException";
        public const string ReadFileException = "ReadFileException";
        #endregion

        #region Keys of common resx file
        //button text
        public const string btnBrowser = "btnBrowser";
        public const string btnSave = "btnSave";
        public const string btnDontSave = "btnDontSave";
        public const string btnCancel = "btnCancel";
        public const string btnSaveAndShare = "btnSaveAndShare";
        public const string btnRegister = "btnRegister";
        public const string lblRegisterForm = "lblRegisterForm";
        public const string btnBack = "btnBack";
        public const string btnSubmit = "btnSubmit";
        public const string lblPinForm = "lblPinForm";
        public const string tabHoGoHelp = "tabHoGoHelp";

        public const string btnHelp = "btnHelp";
        public const string btnNetwork = "btnNetwork";
        public const string lblPleaseWait= "lblPleaseWait";


        public const string WrongFormatPath = "WrongFormatPath";
        public const string FileNameBlank = "FileNameBlank";
        public const string DontPermissionToCreate = "DontPermissionToCreate";

        public const string MessageExtentionWord = "MessageExtentionWord";
        public const string MessageExtentionExcel = "MessageExtentionExcel";
        public const string MessageExtentionPPTX = "MessageExtentionPPTX";
        public const string btUnlock = "btUnlock";
        public const string btnCopy = "btnCopy";
        /// <summary>
        /// Unlike its neighbours, the value "FileNameOpened" differs from the identifier. Look it
        /// up by this value, not by the constant's name.
        /// </summary>
        public const string UnlockWrongFileNameOpened = "FileNameOpened";
        public const string UnlockSuccessful = "UnlockSuccessful";

        //Printer dialog
        public const string btPrint = "btPrint";
        public const string btnOK = "btnOK";

        public const string lblPrint = "lblPrint";
        public const string lblPrinter = "lblPrinter";
        public const string lblName = "lblName";
        public const string lblSettingsPrinter = "lblSettingsPrinter";
        public const string lblFrom = "lblFrom";
        public const string lblTo = "lblTo";
        public const string lblNumberOfCopies = "lblNumberOfCopies";
        public const string lblScaleToFit = "lblScaleToFit";
        public const string lblColor = "lblColor";
        public const string lblSlidePerPage = "lblSlidePerPage";
        public const string lblOrder = "lblOrder";
        public const string lblHorizontal = "lblHorizontal";
        public const string lblVertical = "lblVertical";
        public const string PrinterNullMessage = "PrinterNullMessage";


        #endregion

        #region Define Constant value for AES

        public const string KeyForAES = "YOUR_AES_KEY";
        public const string InitialVectorAESForApp = "YOUR_APP_AES_IV_";
        public const string KeyAESForApp = "YOUR_APP_AES_KEY";
        /// <summary>
        /// 128 bits means the key must come to 16 bytes after encoding. CBC with the AES block size
        /// of 128 bits needs a 16-byte IV whatever the key size.
        /// </summary>
        public const int KeySizeForAES = 128;
        public const System.Security.Cryptography.CipherMode CipMode = System.Security.Cryptography.CipherMode.CBC;
        /// <summary>
        /// PKCS7 always pads up to the next whole 16-byte block. For example, a 20-byte input
        /// becomes 32 bytes of ciphertext. A 16-byte input also becomes 32, because a full padding
        /// block is added. Decryption with a different padding mode or a wrong key or IV fails the
        /// padding check.
        /// </summary>
        public const System.Security.Cryptography.PaddingMode PadMode = System.Security.Cryptography.PaddingMode.PKCS7;

        #endregion

        #region Define Constant value for Client server

        public const int MaxNumberOfThread = 1;

        #endregion

        #region Define Constant value for Authorization

        /// <summary>
        /// Arrays cannot be const, so this is a mutable static field. Any code in the process can
        /// replace the array or change its entries, and every reader sees the change, because one
        /// instance is shared.
        /// </summary>
        public static string[] BlackListAddIns = {"Acrobat PDFMaker"};
        
        #endregion

        #region Define Constant value for path folder

        /// <summary>
        /// The trailing backslash lets a file name be appended directly, as in CaptureDLL64BitPath
        /// + name.
        /// </summary>
        public const string CaptureDLL64BitPath = @"capture\x64\";
        public const string CaptureDLL32BitPath = @"capture\x86\";
        public const string TempFolderName = "TEMP";
        /// <summary>
        /// Three-slot format. With "C:\Data", "Word" and "TEMP" it yields C:\Data\ followed by the
        /// fixed folder name, then \Word\TEMP. The folder constants below have no slashes, so they
        /// fit slot {1} or {2} without doubling separators.
        /// </summary>
        public const string DestinationPath = @"{0}\HoGoAddIn.2.02\{1}\{2}";
        public const string WordFolder = @"Word";
        public const string ExcelFolder = @"Excel";
        public const string PowerPointFolder = @"PowerPoint";
        /// <summary>
        /// The "x2" specifier writes each byte as two lowercase hex digits: byte 10 becomes "0a". A
        /// 16-byte MD5 hash therefore becomes a 32-character string.
        /// </summary>
        public const string StringFormatTypeForMD5 = @"x2";
        public const int PasswordLength = 15;
        public const int StartIndex = 0;
        public const string PrefixCaptionDecryptFile = "Content_KRMSOP_";

        #endregion
        
        #region Define Constant value for Word, excel and Powerpoint Control menu

        /// <summary>
        /// These are built-in Office ribbon control ids, matched exactly. Some commands have
        /// several ids because different ribbon layouts name the same command differently, so code
        /// that intercepts a command has to cover each variant.
        /// </summary>
        public const string NameControlMenuSaveAs2010 = "FileSaveAs";
        public const string NameControlMenuSave = "FileSave";
        public const string NameControlMenuSaveAs2013 = "TabSave";
        public const string NameControlMenuSaveAs2007 = "FileSaveAsMenu";
        public const string NameControlMenuCtrlPrint = "PrintPreviewAndPrint";
        public const string NameControlMenuPrint = "TabPrint";
        public const string NameControlMenuQuickPrint = "FilePrintQuick";
        public const string NameControlFilePrint2007 = "FilePrint";
        public const string NameControlMenuPrint2007 = "FilePrintMenu";
        public const string NameControlMenuShare = "TabShare";
        public const string NameControlMenuExport = "TabPublish";
        public const string NameControlMenuPublish2007 = "MenuPublish";
        //share
        public const string NameControlMenuFileDocumentEncrypt = "FileDocumentEncrypt";
        public const string NameControlMenuGroupSendAsPdf = "GroupSendAsPdf";
        public const string NameControlMenuGroupSendAsInternetFax = "GroupSendAsInternetFax";
        public const string NameControlMenuGroupSendAsXps = "GroupSendAsXps";
        public const string NameControlFileSendMenu2007 = "FileSendMenu";
        public const string NameControlMenuFileSaveAsPdfOrXps = "FileSaveAsPdfOrXps";
        //Watermark
        public const string NameControlMenuHeader = "HeaderInsertGallery";
        public const string NameControlMenuFooter = "FooterInsertGallery";
        public const string NameControlMenuPageNumber = "HeaderFooterPageNumberInsert";
        public const string NameControlMenuHeaderFooterExcel = "HeaderFooterInsert";
        public const string NameControlMenuTextbox = "TextBoxInsertGallery";
        public const string NameControlMenuTextboxExcel = "TextBoxInsertExcel";
        public const string NameControlMenuTextboxPowerpoint = "TextBoxInsert";
        //SaveAsPicture
        public const string NameControlMenuSaveAsPicture = "ObjectSaveAsPicture";
        public const string NameControlShowClipboard = "ShowClipboard";
        //---InsertScreenshot
        public const string NameControlScreenshotInsertGallery = "ScreenshotInsertGallery";

        //InsertChart
        public const string NameControlChartInsert = "ChartInsert";
        public const string NameControlFilePublishSlides = "FilePublishSlides";

        //Office 2007
        public const string NameControlSheetMoveOrCopy = "SheetMoveOrCopy";

        //UnlockDocument
        public const string NameControlUnlockButton = "btUnlock";
        public const string NameControlPrinterButton = "btPrint";
        #endregion

        #region Define Constant value for settings file

        /// <summary>
        /// The folder name and the two file names are joined into full paths by the code that reads
        /// or writes settings.
        /// </summary>
        public const string NameSettingsFolder = @"SettingHogoAddIn";
        public const string NameMSOPTCPInfoFile = @"msoptcp.xml";
        public const string NameSettingsFile = @"Settings.xml";

        #endregion

        #region Define Constant value for options
        /// <summary>
        /// Two-slot variant of DestinationPath that stops one level higher, at the folder named by
        /// slot {1}.
        /// </summary>
        public const string PathImageLogoFolder = @"{0}\HoGoAddIn.2.02\{1}";
        public const string PDFPrinterString = "PDF";
        public const string XPSPrinterString = "XPS";
        public const string LanguageFile = "Language.xlsx";
        /// <summary>
        /// The extensions include the leading dot, matching Path.GetExtension output such as
        /// ".docx". GetExtension keeps the file's own case, so "REPORT.DOCX" gives ".DOCX" and only
        /// matches with a case-insensitive comparison.
        /// </summary>
        public const string ExtentionWord = ".docx";
        public const string ExtentionExcel = ".xlsx";
        public const string ExtentionXLSM = ".xlsm";
        public const string ExtentionPowerpoint = ".pptx";
        public const string PermissionEveryone = "Everyone";
        public const string PrefixUnlockFile = "unlock_";
        public const string MSOPServiceName = "MSOPService";
        public const string ExtentionWinForm = ".exe";

        #endregion

        #region Define Constant value for Http credential

        /// <summary>
        /// Read as milliseconds, as RestSharp and HttpWebRequest timeouts are, 20000 is 20 seconds
        /// for ordinary calls and 7200000 is two hours for uploads.
        /// </summary>
        public const int TimeOut = 20000;
        public const int TimeOutForUploadFileService = 7200000;
        /// <summary>
        /// Slot {0} takes a host name and produces a base URL of the same shape as Host. The base
        /// ends in a slash so that relative paths such as CheckCodeURL join without an added
        /// separator.
        /// </summary>
        public const string HostFormat = @"https://{0}/BookEnd/";
        public const string Host = @"https://license.server.example/BookEnd/";

        public const string CheckCodeURL = @"BookendMailPPDF";
        public const string GetLicensePPDFURL = @"GetLicensePPDF";
        public const string CreateRevisionContent = @"CreateRevisionContent";
        public const string UploadRevisionContent = @"UploadRevisionContent";
        public const string DistributeRevisionContent = @"DistributeRevisionContent";
        public const string GetBlackListURL = @"office/api/v1.0/GetBlackList";
        
        //Parameter

        public const string MailAddressParameter = "beppdf.MailAddress";
        public const string ContentIdParameter = "beppdf.ContentsID";
        public const string OSParameter = "beppdf.OS";
        public const string LanguageParameter = "beppdf.Language";
        public const string OwnerIdParameter = "beppdf.OwnerID";
        public const string ResponseTypeParameter = "beppdf.ResponseType";
        public const string MailTypeParameter = "beppdf.MailType";


        public const string PinParameter = "beppdf.PIN";
        public const string CheckCodeParameter = "beppdf.CheckCode";
        
        public const string UserIdParameter = "beppdf.UserID";
        public const string LibraryIdParameter = "beppdf.LibraryID";

        public const string OldContentsIdParameter = "OldContentsID";
        public const string UserIdParameterForCreateRevision = "UserID";

        public const string ContentIdParameterForUpload = "ContentsID";
        public const string FileParameterForUpload = "File";
        
        public const string DeleteOldRevisionParameter = "DeleteOldRevision";

        public const string ExpiryDateParameter = "ExpiryDate";
        public const string MaxShareDeviceParameter = "MaxSharedDevice";
        public const string OfflineParameter = "Offline";
        public const string EditatbleParameter = "Editable";
        public const string PrintableParameter = "Printable";
        /// <summary>
        /// Custom .NET format with a 24-hour clock: five past two in the afternoon is written
        /// 14:05:00. In custom formats ':' is the culture's time separator, so formatting with
        /// CultureInfo.InvariantCulture keeps the colon on every machine.
        /// </summary>
        public const string FormatDateTime = "yyyy-MM-dd HH:mm:ss";

        //Value
        public const string OSDefaultValue = "win";
        public const string LanguageDefaultValue = "en-us";
        public const string ResponseTypeDefaultValue = "XML";
        public const string LibraryIdDefaultValue = "YOUR_LIBRARY_ID";

        /// <summary>
        /// Integer, unlike the string defaults around it, so it has to be converted to text when it
        /// is sent as a parameter.
        /// </summary>
        public const int MailTypeDefaultValue = 2;
        // Response Code for Post Mail PPDF URL
        public const string SuccessCodeBookendMailPPDF = "41000";
        public const string EmailNotRegisterCode = "41011";
        public const string LicenseNotRegisterCode = "41014";
        public const string DocumentExpireCode = "41019";

        // Response Code for Get License PPDF URL
        public const string SuccessCodeGetLicensePPDF = "42000";
        public const string InvalidPinCode = "42011";
        public const string ExpiredPinCode = "42012";
        public const string InvalidUserID = "42014";
        public const string LicenseNotRegisterGetLicensePPDF = "42016";
        public const string LicenseDeletedCodeGetLicensePPDF = "42017";
        public const string ParameterErrorCodeGetLicensePPDF = "42010";
        public const string ContentIsExpireGetLicensePPDF = "42022";
        
       //Response code for Create Revision Content
        public const string SuccessCodeCreateRevision = "43000";
        public const string ParameterErrorCodeCreateRevision = "43010";
        public const string OldContentIdNotFoundCodeCreateRevision = "43020";
        public const string OldContentIdDeletedCodeCreateRevision = "43030";
        public const string InternalErrorCodeCreateRevision = "43099";

       //Response code for upload revision content
        public const string SuccessCodeUploadRevisionContent = "44000";
        public const string InvalidParameterCodeUploadRevisionContent = "44010";
        public const string ContentNotFoundCodeUploadRevisionContent = "44020";
        public const string NoRevisionContentCodeUploadRevisionContent = "44030";
        public const string ContentDeletedCodeUploadRevisionContent = "44040";

        //Response code for distribute content
        public const string SuccessCodeDistributeRevision = "45000";
        public const string InvalidParameterCodeDistributeRevision = "45010";
        public const string ContentNotFoundCodeDistributeRevision = "45020";
        public const string NotLastestRevisionContentCodeDistributeRevision = "45030";
        public const string ContentDeletedCodeDistributeRevision = "45040";

        //URL for get logo
        public const string URLGetImageBinary = @"GetOwnerResource?OwnerID={0}&Type={1}";
        /// <summary>
        /// These repeat the parameter names and path written inside URLGetImageBinary. They must
        /// stay identical to it when a request is built from the parts instead.
        /// </summary>
        public const string OwnerIDForLogo = "OwnerID";
        public const string ResourceType = "Type";
        public const string GetOwnerResource = "GetOwnerResource";
        public const string DragAndDropDialog = "DragAndDropDialog";

        #endregion
    }
}
