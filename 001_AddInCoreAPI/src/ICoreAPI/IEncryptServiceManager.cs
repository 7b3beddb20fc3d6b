/*
 * Declares a manager that takes documents for decryption or encryption and reports finished
 * documents through two completion events.
 */
using AddInCoreAPI.Utility;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IEncryptServiceManager
    {
        event DecryptEncryptCompletedHanlder DecryptCompleted;
        
        event DecryptEncryptCompletedHanlder EncryptCompleted;

        bool AvailableService(bool isDecryptService);
        
        void AddDocumentDecrypt(IDocumentModel document);
        
        void AddDocumentEncrypt(IDocumentModel document);
    }
}
