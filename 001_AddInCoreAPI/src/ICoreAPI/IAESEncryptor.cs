/*
 * Declares an AES encryptor that is set up by key size, cipher mode and padding, with byte-array
 * encrypt and decrypt calls.
 */
using AddInCoreAPI.Utility;
using System.Security.Cryptography;


namespace AddInCoreAPI.ICoreAPI
{
    public delegate void DecryptEncryptCompletedHanlder(IDocumentModel document);

    public interface IAESEncryptor
    {
        int KeySize { get; set; }

        CipherMode Mode { get; set; }

        PaddingMode PaddingMode { get; set; }

        /// <summary>
        /// Key and InitialVector are set-only, so nothing can read them back through this
        /// interface.
        /// </summary>
        string Key { set; }

        string InitialVector { set; }

        byte[] Decrypt(byte[] cipherData);

        byte[] Encrypt(byte[] plainData);
    }
}
