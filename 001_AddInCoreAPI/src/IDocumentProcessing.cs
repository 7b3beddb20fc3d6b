/*
 * Declares the custom-property type enum and an interface for working on one document at FullPath.
 * Through it, callers read and update custom properties, read or add custom XML parts, get the
 * document's stream, and save, close, copy or dispose of it.
 */
using AddInCoreAPI;
using System;
using System.IO;

namespace AddInCoreAPI
{
    public enum DocumentPropertyType
    {
        BoolType,
        StringType
    }
}

namespace AddInCoreAPI.ICoreAPI
{
    public interface IDocumentProcessing
    {
        string FullPath { get; set; }
        
        Object GetCustomProperty(string propertyName, DocumentPropertyType type);
        
        void UpdateCustomProperty(string propertyName, string value, DocumentPropertyType type);
        
        string GetValueCustomXMLPart(string idOfCustomXML);
        
        string AddOrUpdateCustomXMLPart(string idOfCustomXML, string value);
        
        Stream GetStream();
        
        void SaveDocument();
        
        void CloseDocument();
        
        bool CopyDocument(string newPath);
        
        void Dispose();
    }
}
