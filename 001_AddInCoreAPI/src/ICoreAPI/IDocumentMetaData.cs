/*
 * Declares the metadata carried by a document: content, data, metadata and owner ids, and two
 * server host strings. It also holds separate AES key and IV pairs for decrypting and for
 * encrypting. Each key and IV is a settable string with a matching byte-array form, and the
 * interface adds a validation check and a call that returns the metadata encrypted as a string.
 */
using AddInCoreAPI.Model;
using System;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IDocumentMetaData
    {
        String ContentId { get; set; }
        
        String DataId { get; set; }
        
        String MetaDataId { get; set; }
        
        String BookendServerHost { get; set; }
        
        String FullBookendServerHost { get; set; }
        
        String OwnerId { get; set; }
        
        String AESIVForDecrypt { get; set; }
        
        String AESKeyForDecrypt { get; set; }
        
        /// <summary>
        /// The byte-array forms have no setter in this interface.
        /// </summary>
        Byte[] AESIVInBytesForDecrypt { get; }
        
        Byte[] AESKeyInBytesForDecrypt { get; }
        
        String AESIVForEncrypt { get; set; }
        
        String AESKeyForEncrypt { get; set; }
        
        Byte[] AESIVInBytesForEncrypt { get; }
        
        Byte[] AESKeyInBytesForEncrypt { get; }
        
        bool ValidateData();
        
        string EncryptMetaData();
    }
       
}
