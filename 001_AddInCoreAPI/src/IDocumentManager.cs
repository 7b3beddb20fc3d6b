/*
 * Declares the enums for document status, unlock choice, license status, save type and
 * registration status, and the manager interface for open protected documents. The manager looks
 * documents up by path or content id and opens and closes them. It drives saving and its
 * confirmation and dialog prompts, starts and stops capture and clipboard blocking, decides
 * whether controls are enabled, and starts and stops a worker.
 */
using AddInCoreAPI.Model;
using System.Collections.Generic;

namespace AddInCoreAPI
{
    /// <summary>
    /// These values are read and written through IDocumentModel.Status.
    /// </summary>
    public enum StatusDocument
    {
        Decrypting,
        Encrypting,
        Waiting,
        Opening,
        Cancel,
        PasswordSaving,
        DocunmentSaving,
        RecoverMetaData
    }

    public enum UnlockType
    {
        Cancel,
        Copy
    }

    public enum LicenseStatus
    {
        ValidLicense,
        ExpiredOffline,
        ExpiredLicense,
        NotExistLicense,
        CannotInternetExpireOffline
    }
    
    /// <summary>
    /// SaveType is stored on IDocumentModel.SaveTypeDocument and is also returned by
    /// ConfirmSavingType.
    /// </summary>
    public enum SaveType
    {
        SaveContentForPrivate,
        SaveContentForShare,
        Cancel,
        DontSave
    }
    
    public enum RegisterDocumentStatus
    {
        ExpiredLicense,
        NotRegister,
        ValidDocument
    }
}

namespace AddInCoreAPI.ICoreAPI
{
    public interface IDocumentManager
    {
        IBookEndOffice OfficeInstance { get; set; }
        
        bool isReadyShowMessageBox { get; set; }
        
        void RemoveOpeningDocument(string fullPath);
        
        void CloseDocument(string fullPath);
        
        void ActiveDocument(string fullPath);
        
        /// <summary>
        /// GetDocument looks up by content id and GetDocumentByPath by content path, while most
        /// other members take a full path.
        /// </summary>
        IDocumentModel GetDocument(string contentId);
        
        IDocumentModel GetDocumentByPath(string contentPath);
        
        void OpenDocument(IDocumentMetaData documentMetaData, string name, string fullPath, bool isActive, DocumentType type);

        void OpenUnlockDocument(IDocumentModel documentModel, string fullPath, string contentPath);

        List<string> GetListNameOpen();
        
        string GetOriginalDocumentPath(string fullPath);
        
        string DecryptSettingInfo(string encryptString);
        
        string EncryptSettingInfo(string planTextSetting);
        
        bool IsDocumentConfirmSave(string path);
        
        void ShowMessageBox(string message, string caption);
        
        void CloseBookendDocument();
        
        void StartBlockCapture();
        
        void StopBlockCapture(bool isStopClipboard);
        
        void StopBlockCapture();
        
        void ShowWaitingDialog(bool isVisible);
        
        void SaveContent(string fullPath, bool isClosedDocument);
        
        SaveType ConfirmSavingType(string fullPath, bool isClosedDocument);
        
        bool CanCloseDocument(string fullPath);
        
        /// <summary>
        /// This returns an int, unlike the bool returned by CanCloseDocument.
        /// </summary>
        int CanCloseDocumentWordExcel(string fullPath);
        
        bool GetEnabled(string ControlID, DocumentType type);
        
        bool GetEnabled2007(string controlId, DocumentType type);
        
        bool CheckPrintDocument();
        
        bool GetEnabledDefault(string controlId, DocumentType type);
        
        void ClearClipBoard();
        
        bool CheckOriginalDocument(string fullPath);
        
        bool IsSavingOrUploadBackground();
        
        void StartWorker();
        
        void StopWorker();
        
        void Shutdown(DocumentType type);
        
        string GetCurrentSavePathFromDialog(bool isClosedDocument);

        /// <summary>
        /// fullPath is passed by ref, so the implementation can hand back a different path along
        /// with the chosen UnlockType.
        /// </summary>
        UnlockType ShowUnlockComfirmingDialog(ref string fullPath);
    }
}
