namespace AddInCoreAPI.EncryptService
{
    using AddInCoreAPI.ICoreAPI;
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Class defines all members to encrypt stream and decrypt stream
    /// </summary>
    public class AESEncryptor : IAESEncryptor
    {
        /// <summary>
        /// Used for Encryption and Decryption
        /// </summary>
        private byte[] _keyInByte = null;

        /// <summary>
        /// Used for Encryption and Decryption
        /// </summary>
        private byte[] _initialVectorInByte = null;

        /// <summary>
        /// Secret key used in this algorithm
        /// </summary>
        private string _key;

        /// <summary>
        /// Initial vector used in the algorithm
        /// </summary>
        private string _initialVector;

        /// <summary>
        /// Initializes a new instance of the <see cref="AESEncryptor"/> class.
        /// </summary>
        public AESEncryptor()
        {
            // Defaults are AES-128 in CBC mode with PKCS7 padding; the manager sets the same
            // values again before each run.
            this.KeySize = Constant.KeySizeForAES;
            this.Mode = CipherMode.CBC;
            this.PaddingMode = PaddingMode.PKCS7;
        }

        #region Public properties 

        /// <summary>
        ///  Gets or sets the key size in bits
        /// </summary>
        public int KeySize { set; get; }

        /// <summary>
        ///  Gets or sets the Cipher Mode
        /// </summary>
        public CipherMode Mode { set; get; }

        /// <summary>
        ///  Gets or sets the Padding Mode
        /// </summary>
        public PaddingMode PaddingMode { set; get; }

        #endregion

        #region Public Setter Method

        /// <summary>
        /// Sets key.
        /// </summary>
        public string Key
        {
            set
            {
                // Keeps the string form and replaces any byte key set earlier through KeyInByte;
                // whichever setter runs last wins.
                _key = value;
                // The UTF-8 byte count must be a valid AES key length, so for a 128-bit key the
                // string must encode to exactly 16 bytes.
                this._keyInByte = Encoding.UTF8.GetBytes(_key);
            }
        }

        /// <summary>
        /// Sets initialVector.
        /// </summary>
        public string InitialVector
        {
            set
            {
                _initialVector = value;
                // The IV must encode to the AES block size, 16 bytes, or assigning it to
                // AesManaged throws.
                this._initialVectorInByte = Encoding.UTF8.GetBytes(_initialVector);
            }
        }

        public byte[] KeyInByte
        {
            set
            {
                // Takes the caller's array as given and replaces any key set through the Key
                // string.
                _keyInByte = value;
            }
        }

        public byte[] InitialVectorInByte
        {
            set
            {
                _initialVectorInByte = value;
            }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// To decrypt an encrypted message with AES algorithm
        /// </summary>
        /// <param name="cipherData">Encrypted data</param>
        /// <returns>a decrypted data</returns>
        public byte[] Decrypt(byte[] cipherData)
        {
            byte[] plainTextInByte = null;
            // A null or empty key fails here with ArgumentException before any AesManaged object
            // is created.
            if (_keyInByte == null || _keyInByte.Length == 0)
            {
                throw new ArgumentException("KeyArgumentException");
            }

            if (_initialVectorInByte == null || _initialVectorInByte.Length == 0)
            {
                throw new ArgumentException("Key can not null.");
            }

            using (AesManaged aesManaged = new AesManaged())
            {                
                aesManaged.Mode = this.Mode;
                aesManaged.Padding = PaddingMode;
                // KeySize is set before Key, and setting Key then resizes the key to the array's
                // length, so the array length is what counts. The array must still be 16, 24 or 32
                // bytes long.
                aesManaged.KeySize = this.KeySize;
                aesManaged.Key = _keyInByte;
                aesManaged.IV = _initialVectorInByte;          
                
                // The decryptor is created from the key and IV just copied into AesManaged, so
                // later changes to this instance do not affect a run in progress.
                using (ICryptoTransform decryptor = aesManaged.CreateDecryptor(aesManaged.Key, aesManaged.IV))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream decryptionStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        decryptionStream.Write(cipherData, 0, cipherData.Length);
                        // Closing the CryptoStream strips the padding and writes the final block
                        // before the buffer is read. Wrong key, IV or padding surfaces here as a
                        // CryptographicException.
                        decryptionStream.Close();
                        // The array is copied out after Close; MemoryStream.ToArray still works on
                        // a closed stream.
                        plainTextInByte = memoryStream.ToArray();
                    }
                }
            }

            return plainTextInByte;
        }

        /// <summary>
        /// To encrypt a message with AES algorithm
        /// </summary>
        /// <param name="plainData">message should be encrypted</param>
        /// <returns>an encrypted data</returns>
        public byte[] Encrypt(byte[] plainData)
        {
            byte[] encrytedData = null;
            // Same checks as Decrypt: a missing or empty key or IV throws before any encryption is
            // done.
            if (_keyInByte == null || _keyInByte.Length == 0)
            {
                throw new ArgumentException("KeyArgumentException");
            }

            if (_initialVectorInByte == null || _initialVectorInByte.Length == 0)
            {
                throw new ArgumentException("Key can not null.");
            }

            using (AesManaged aesManaged = new AesManaged())
            {
               
                aesManaged.Mode = this.Mode;
                aesManaged.Padding = PaddingMode;
                aesManaged.KeySize = this.KeySize;
                aesManaged.Key = _keyInByte;
                aesManaged.IV = _initialVectorInByte;

                using (ICryptoTransform encryptor = aesManaged.CreateEncryptor(aesManaged.Key, aesManaged.IV))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream encryptionStream = new CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            encryptionStream.Write(plainData, 0, plainData.Length);
                            // FlushFinalBlock must run before ToArray, or the last padded block is
                            // missing. With PKCS7 and a 16-byte block, 20 input bytes give 32
                            // output bytes, and 32 input bytes give 48.
                            encryptionStream.FlushFinalBlock();
                            encrytedData = memoryStream.ToArray();
                        }
                    }
                }
            }

           
            return encrytedData;
        }
        #endregion

    }
}
