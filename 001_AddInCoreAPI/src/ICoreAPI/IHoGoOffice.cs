/*
 * Declares operations on an Office document chosen by its full path. These cover properties,
 * custom XML parts, a password, opening, saving, stream checks, visibility, caption, minimizing
 * and closing, plus account and license setting strings.
 */
using System.IO;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IHoGoOffice
    {
        string AccountInfoSetting { get; set; }
        string LicenseInfoSetting { get; set; }

        object GetValueProperty(string propertyName, string fullPath);

        bool CheckPropertyExist(string propertyName, string fullPath);

        string ReadCustomXMLPart(string idCustomXMLPart, string fullPath);

        string WriteCustomXMLPart(string idCustomXMLPart, string content, string fullPath);

        bool UpdatePropertyDocument(string propertyName, object value, string fullPath);

        void AddPropertyDocument(string propertyName, object value, string fullPath);

        void SetPassword(string password, string fullPath);

        /// <summary>
        /// These names differ from OpenDocument and CloseDocument in IBookEndOffice, so a class
        /// that implements both interfaces needs both sets.
        /// </summary>
        void OpenDocumnent(string path, bool visible, string password);

        /// <summary>
        /// Save returns void here, whereas IBookEndOffice.Save returns bool.
        /// </summary>
        void Save(string fullPath, bool isSave);

        bool ValidateStream(Stream streamDocument);

        void VisibleDocumentWindow(string fullPath, bool isVisible);

        void CloseDoucument(string fullPath);

        void SaveSetting();

        void SetCaptionForDocument(string caption, string fullPath);

        void SetMinimizeDocument(string fullPath, bool isActive);
    }
}
