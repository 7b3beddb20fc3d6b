/*
 * Turns a protected document's metadata text into properties and back. The constructor decrypts
 * the text with the app-wide key and IV from Constant, parses it into a dictionary and copies out
 * the content ID, IV, owner ID, host and data ID. EncryptMetaData builds the same dictionary and
 * reverses each step, so the two round-trip. The document's own AES keys never pass through the
 * text and must be set by the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Utility;

namespace AddInCoreAPI.Model
{
    /// <summary>
    /// Metadata of a protected document. The text stored in the metadata part is the Base64 of
    /// the AES-encrypted query string of the keys in Constant; the AES keys and IVs are Base16.
    /// </summary>
    public class DocumentMetaData : IDocumentMetaData
    {
        public DocumentMetaData()
        {
        }

        /// <summary>
        /// Any failure, such as text that is not Base64 or does not decrypt, is logged and
        /// swallowed, leaving the properties null; callers find out through ValidateData.
        /// </summary>
        public DocumentMetaData(string encryptedMetaData)
        {
            try
            {
                AESEncryptor aesEncryptor = new AESEncryptor();
                aesEncryptor.InitialVector = Constant.InitialVectorAESForApp;
                aesEncryptor.Key = Constant.KeyAESForApp;
                byte[] plainData = aesEncryptor.Decrypt(Convert.FromBase64String(encryptedMetaData));
                Dictionary<string, string> data = Util.ParseDataFromString(Encoding.UTF8.GetString(plainData));
                string value;
                // A missing key yields null rather than an exception.
                ContentId = data.TryGetValue(Constant.ContentIDPropertykey, out value) ? value : null;
                AESIVForDecrypt = data.TryGetValue(Constant.AESIVPropertyKey, out value) ? value : null;
                // The one stored IV serves both directions until a caller sets a new
                // AESIVForEncrypt.
                AESIVForEncrypt = AESIVForDecrypt;
                OwnerId = data.TryGetValue(Constant.OwnerIdPropertyKey, out value) ? value : null;
                BookendServerHost = data.TryGetValue(Constant.HostPropertyKey, out value) ? value : null;
                DataId = data.TryGetValue(Constant.DataIdPropertyKey, out value) ? value : null;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentMetaData invalid metadata", ex);
            }
        }

        public String ContentId { get; set; }

        public String DataId { get; set; }

        public String MetaDataId { get; set; }

        public String BookendServerHost
        {
            get { return _bookendServerHost; }
            set
            {
                _bookendServerHost = value;
                // Setting the host keeps FullBookendServerHost in step: blank gives null, anything
                // else goes through Constant.HostFormat.
                FullBookendServerHost = string.IsNullOrWhiteSpace(value) ? null : string.Format(Constant.HostFormat, value);
            }
        }
        private String _bookendServerHost;

        public String FullBookendServerHost { get; set; }

        public String OwnerId { get; set; }

        public String AESIVForDecrypt { get; set; }

        public String AESKeyForDecrypt { get; set; }

        /// <summary>
        /// The byte forms are decoded afresh on every read and are null when the text is blank.
        /// </summary>
        public Byte[] AESIVInBytesForDecrypt { get { return ToBytes(AESIVForDecrypt); } }

        public Byte[] AESKeyInBytesForDecrypt { get { return ToBytes(AESKeyForDecrypt); } }

        public String AESIVForEncrypt { get; set; }

        public String AESKeyForEncrypt { get; set; }

        public Byte[] AESIVInBytesForEncrypt { get { return ToBytes(AESIVForEncrypt); } }

        public Byte[] AESKeyInBytesForEncrypt { get { return ToBytes(AESKeyForEncrypt); } }

        /// <summary>
        /// Owner ID and IV are not required; a blank content ID, data ID or host fails.
        /// </summary>
        public bool ValidateData()
        {
            return !string.IsNullOrWhiteSpace(ContentId) && !string.IsNullOrWhiteSpace(DataId)
                && !string.IsNullOrWhiteSpace(BookendServerHost);
        }

        public string EncryptMetaData()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add(Constant.ContentIDPropertykey, ContentId);
            // Falls back to the IV read from the text when no new one was set.
            data.Add(Constant.AESIVPropertyKey, AESIVForEncrypt ?? AESIVForDecrypt);
            data.Add(Constant.OwnerIdPropertyKey, OwnerId);
            data.Add(Constant.HostPropertyKey, BookendServerHost);
            data.Add(Constant.DataIdPropertyKey, DataId);

            AESEncryptor aesEncryptor = new AESEncryptor();
            aesEncryptor.InitialVector = Constant.InitialVectorAESForApp;
            aesEncryptor.Key = Constant.KeyAESForApp;
            return Convert.ToBase64String(aesEncryptor.Encrypt(Encoding.UTF8.GetBytes(Util.CreateQueryString(data))));
        }

        /// <summary>
        /// Blank input gives null, not an empty array, so callers can tell an unset value.
        /// </summary>
        private static Byte[] ToBytes(String base16)
        {
            return string.IsNullOrWhiteSpace(base16) ? null : Util.GetStringFromBase16(base16);
        }
    }
}
