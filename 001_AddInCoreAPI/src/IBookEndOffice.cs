/*
 * Declares the document-type and saving-status enums, and the interface through which callers
 * drive an Office document chosen by its full path. Through it they read and write document
 * properties and custom XML parts, set a password, open, save, show, caption, minimize and close
 * the document, and check a stream.
 */
using AddInCoreAPI.ICoreAPI;
using System.IO;

namespace AddInCoreAPI
{
    /// <summary>
    /// Holds one member for each Office document kind handled here, plus None.
    /// </summary>
    public enum DocumentType
    {
        Word,
        Excel,
        PowerPoint,
        None
    }


    public enum SavingStatus
    {
        NotHoGoDocument,
        IsSavingPassword,
        HoGoDocumentNotSavingPassword,
        HoGoDocumentOriginal
    }
}

namespace AddInCoreAPI.ICoreAPI
{
    public interface IBookEndOffice
    {
        string LicenseInfoSetting { get; set; }
        bool isClosedocumentEvent { get; set; }
        bool isChangeContent { get; set; }

        object GetValueProperty(string propertyName, string fullPath);

        bool CheckPropertyExist(string propertyName, string fullPath);

        string ReadCustomXMLPart(string idCustomXMLPart, string fullPath);

        string WriteCustomXMLPart(string idCustomXMLPart, string content, string fullPath);

        bool UpdatePropertyDocument(string propertyName, object value, string fullPath);

        void AddPropertyDocument(string propertyName, object value, string fullPath);

        void SetPassword(string password, string fullPath);

        /// <summary>
        /// Unlike the other path-taking members, OpenDocument takes the path first rather than
        /// last.
        /// </summary>
        void OpenDocument(string path, bool visible,string password);

        bool Save(string fullPath, bool isSave);

        bool ValidateStream(Stream streamDocument);

        void VisibleDocumentWindow(string fullPath, bool isVisible);

        void CloseDocument(string fullPath);

        void SaveSetting();

        void SetCaptionForDocument(string caption, string fullPath);

        void SetMinimizeDocument(string fullPath, bool isActive);

        /// <summary>
        /// CloseActiveDocument, GetListOpenDocument and GetDocumentType take no path, and
        /// GetListOpenDocument returns an int rather than a list.
        /// </summary>
        void CloseActiveDocument();

        int GetListOpenDocument();

        DocumentType GetDocumentType();
    }
}
