/*
 * Holds one document's state: its paths, encrypted and plain bytes, type, metadata and license,
 * plus a caption and a password derived from its name. The password is an MD5 digest of the name
 * joined with a random per-instance salt, cut to Constant.PasswordLength hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;

namespace AddInCoreAPI.Model
{
    public class DocumentModel : IDocumentModel
    {
        /// <summary>
        /// Document Status after run commands.
        /// </summary>
        public StatusDocument Status { get; set; }

        /// <summary>
        /// Document Name.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Path: C:\Circulation\Content\Folder\Content.docx
        /// </summary>
        public String FullPath { get; set; }

        /// <summary>
        /// True or False.
        /// </summary>
        public Boolean IsActive { get; set; }

        /// <summary>
        /// Encrypted data.
        /// </summary>
        public Byte[] EncryptedData { get; set; }

        /// <summary>
        /// Decrypted data.
        /// </summary>
        public Byte[] PlainData { get; set; }

        /// <summary>
        /// Content.docx or Content.pdf .
        /// </summary>
        public string ContentPath { get; set; }

        /// <summary>
        /// Content Caption.
        /// </summary>
        public String Caption
        {
            get
            {
                // Example: Name "Report" gives "Content_KRMSOP_Report"; a null Name gives just the
                // prefix.
                return "Content_KRMSOP_" + Name;
            }
        }

        /// <summary>
        /// Type: docx or pdf.
        /// </summary>
        public DocumentType Type { get; set; }

        public SaveType SaveTypeDocument { get; set; }

        /// <summary>
        /// MetaData.
        /// </summary>
        public IDocumentMetaData MetaData { get; set; }
        public IDocumentMetaData OldMetaData { get; set; }

        /// <summary>
        /// Document License.
        /// </summary>
        public DocumentLicense License { get; set; }

        /// <summary>
        /// Repeated calls on one instance return the same password, but a new instance with the
        /// same Name gets a new salt and so a different password.
        /// </summary>
        public string GeneratePassword()
        {
            return HashPassword(Name + _passwordSalt);
        }

        // Random for each document, so the password cannot be worked out from the name alone.
        private readonly string _passwordSalt = Guid.NewGuid().ToString("N");

        public bool IsUnlock { get; set; }
        public byte[] UnlockedData { get; set; }

        #region Private Method
        /// <summary>
        /// Returns the first Constant.PasswordLength characters of the 32-character hex digest; a
        /// length above 32 makes Substring throw.
        /// </summary>
        private String HashPassword(String text)
        {
            String hashText = MD5Hash(text);
            String ret = string.Empty;
            if (!string.IsNullOrEmpty(hashText))
            {
                ret = hashText.Substring(0, Constant.PasswordLength);
            }

            return ret;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, so the result
        /// is always 32 characters.
        /// </summary>
        private String MD5Hash(String text)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                stringBuilder.Append(hash[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }
        #endregion
    }
}
