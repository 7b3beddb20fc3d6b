/*
 * Declares the state of one document: its status, name, paths and active and unlock flags. It also
 * holds separate byte buffers for encrypted, plain and unlocked data, its type and save choice,
 * its current and previous metadata, and its license.
 */
using AddInCoreAPI.Model;
using System;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IDocumentModel
    {
        StatusDocument Status { get; set; }
        
        String Name { get; set; }

        String FullPath { get; set; }

        Boolean IsActive { get; set; }

        Boolean IsUnlock { get; set; }

        Byte[] EncryptedData { get; set; }

        Byte[] PlainData { get; set; }

        Byte[] UnlockedData { get; set; }

        String ContentPath { get; set; }

        /// <summary>
        /// Caption is the only property here without a setter.
        /// </summary>
        String Caption { get; }
        
        DocumentType Type { get; set; }
        
        SaveType SaveTypeDocument { get; set; }
        
        IDocumentMetaData MetaData { get; set; }
        
        IDocumentMetaData OldMetaData { get; set; }
        
        DocumentLicense License { get; set; }

        string GeneratePassword();
    }
}
