/*
 * Wraps an Open XML word-processing package opened for editing. Callers read and change its custom
 * document properties and its custom XML parts, which are found by data store item ID, then save,
 * copy and close it. The path constructor or init must run first; with the package unset, the
 * other members throw, log or return empty values, each by its own error handling.
 * AddOrUpdateCustomXMLPart writes values inside a BookendDocument/data wrapper and
 * GetValueCustomXMLPart reads them back from that data element. The usual order is open, edit,
 * SaveDocument, then CloseDocument.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using AddInCoreAPI.Utility;
using AddInCoreAPI.ICoreAPI;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;

namespace AddInCoreAPI.Model
{
    [Serializable]
    public class WordProcessing : MarshalByRefObject, IDocumentProcessing
    {
        /// <summary>
        /// The open package; null until the path constructor or init succeeds.
        /// </summary>
        WordprocessingDocument _wordprocessingDocument;

        public void Dispose()
        {
            // Dispose, unlike Close, does nothing once CloseDocument has closed the package.
            if (_wordprocessingDocument != null)
            {
                _wordprocessingDocument.Dispose();
            }
        }

        public WordProcessing(String pathOfDocument)
        {
            FullPath = pathOfDocument;
            // Opens for editing; unlike init, a failure here propagates to the caller.
            _wordprocessingDocument = WordprocessingDocument.Open(pathOfDocument, true);
        }

        public WordProcessing()
        { }

        /// <summary>
        /// Sets FullPath, calls the Util access helpers on the file and its folder, then opens the
        /// package for editing. Any failure is logged and swallowed, leaving the package null while
        /// FullPath is already set. An empty path skips everything.
        /// </summary>
        public void init(string pathOfDocument)
        {
            try
            {
                if (pathOfDocument != string.Empty)
                {
                    FullPath = pathOfDocument;
                    Utility.Util.SetFullAccessControltoFolderContainFile(pathOfDocument);
                    Utility.Util.SetFullAccessControlToPath(pathOfDocument, "");
                    _wordprocessingDocument = WordprocessingDocument.Open(pathOfDocument, true);               
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("WordprocessingDocument_init Exception", ex);
            }
        }

        /// <summary>
        /// MarshalByRefObject sends calls from another application domain through a proxy;
        /// returning null here gives that proxy a lease that never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public String FullPath { get; set; }

        // Document Properties

        public object GetCustomProperty(String propertyName, DocumentPropertyType type)
        {
            // Returns null for a blank name, a missing custom properties part or an unknown name.
            // BoolType yields the property's VTBool child element rather than a bool, and that
            // element is null when the property holds another variant type. Every other type
            // yields the inner text.
            object valueReturned = null;
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                CustomDocumentProperty customProperty = GetCustomDocumentProperty(propertyName);
                if (customProperty != null)
                {
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            valueReturned = customProperty.VTBool;
                            break;
                        case DocumentPropertyType.StringType:
                            valueReturned = customProperty.InnerText;
                            break;
                        default:
                            valueReturned = customProperty.InnerText;
                            break;
                    }
                }
            }

            return valueReturned;
        }

        /// <summary>
        /// Changes only a property that already exists; a blank or unknown name is silently
        /// ignored. The new value lives in the in-memory custom properties part until the package
        /// is written back.
        /// </summary>
        public void UpdateCustomProperty(String propertyName, String value, DocumentPropertyType type)
        {
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                CustomDocumentProperty customProperty = GetCustomDocumentProperty(propertyName);
                if (customProperty != null)
                {
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            customProperty.VTBool = new VTBool(value);
                            break;
                        case DocumentPropertyType.StringType:
                            customProperty.VTLPSTR = new VTLPSTR(value);
                            break;
                        default:
                            customProperty.VTLPSTR = new VTLPSTR(value);
                            break;
                    }
                }
            }
        }

        // Custom XML
        public string GetValueCustomXMLPart(String idOfCustomXML)
        {
            // Returns empty for a blank ID or one that matches no part, and the lookup may delete
            // malformed parts. The part's root must have a data child, as AddOrUpdateCustomXMLPart
            // writes it; otherwise Element returns null and reading Value throws.
            string value = string.Empty;

            if (!String.IsNullOrWhiteSpace(idOfCustomXML))
            {
                CustomXmlPart customXMLPart = GetCustomXmlPart(idOfCustomXML);
                if (customXMLPart != null)
                {

                    using (StreamReader reader = new StreamReader(customXMLPart.GetStream()))
                    {
                        value = XDocument.Parse(reader.ReadToEnd()).Root.Element("data").Value;
                    }
                }
            }
            return value;
        }


        /// <summary>
        /// Both branches end with a brand-new part, so the result is always a fresh ID and never
        /// the one passed in. An existing part is deleted first, so its old ID stops resolving, and
        /// callers must keep the returned ID to read the value again.
        /// </summary>
        public string AddOrUpdateCustomXMLPart(String idOfCustomXML, String value)
        {
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities so any
            // text stays well-formed XML. The parse in GetValueCustomXMLPart decodes them again,
            // so "a<b" is stored as "a&lt;b" and read back as "a<b".
            string data = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><BookendDocument><data>{0}</data></BookendDocument>", System.Security.SecurityElement.Escape(value));
            Logging.Instance.Info(" *** Begin Debug log WordProcessing_AddOrUpdateCustomXMLPart - idOfCustomXML=" + idOfCustomXML);
            CustomXmlPart customXMLPart = GetCustomXmlPart(idOfCustomXML);
            bool isNewPart = false;
            if (customXMLPart == null)
            {
                customXMLPart = _wordprocessingDocument.MainDocumentPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                isNewPart = true;
            }
            else
            {
                _wordprocessingDocument.MainDocumentPart.DeletePart(customXMLPart);
                customXMLPart = _wordprocessingDocument.MainDocumentPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                isNewPart = true;
            }

            try
            {
                // A write failure is only logged; the part still receives an ID below and is
                // returned with empty or partial content.
                using (System.IO.Stream content = customXMLPart.GetStream(System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                {
                    using (StreamWriter writer = new StreamWriter(content))
                    {
                        writer.Write(data);
                        writer.Flush();
                        writer.Close();
                    }
                    Logging.Instance.Info(" *** Debug log WordProcessing_AddOrUpdateCustomXMLPart - Update CustomXmlPart");
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("WordProcessing_AddOrUpdateCustomXMLPart Exception ", ex);
            }

            if (isNewPart)
            {
                // ItemId is an uppercase GUID in braces, 38 characters. GetCustomXmlPart compares
                // it case-sensitively, so later lookups must pass it exactly as returned.
                string newGuidString = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                // Without this properties part and its DataStoreItem, the new custom XML part
                // could never be found by ID.
                customXMLPart.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DocumentFormat.OpenXml.CustomXmlDataProperties.DataStoreItem(new OpenXmlElement[] { new DocumentFormat.OpenXml.CustomXmlDataProperties.SchemaReferences() }) { ItemId = newGuidString };
                idOfCustomXML = newGuidString;
            }

            return idOfCustomXML;
        }



        /// <summary>
        /// Stamps the modified time, then explicitly saves only the main document XML.
        /// </summary>
        public void SaveDocument()
        {
            UpdateCoreProperties();
            _wordprocessingDocument.MainDocumentPart.Document.Save();
        }

        private void UpdateCoreProperties()
        {

            try
            {
                // Uses local time. A missing core properties part throws here and is swallowed, so
                // it never blocks the save.
                _wordprocessingDocument.CoreFilePropertiesPart.OpenXmlPackage.PackageProperties.Modified = DateTime.Now;
            }
            catch { }
        }

        /// <summary>
        /// Close writes and closes the package; errors are logged but not rethrown, so callers
        /// cannot tell that a close failed.
        /// </summary>
        public void CloseDocument()
        {
            try
            {
                _wordprocessingDocument.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("WordProcessing_CloseDocument Exception ", ex);
            }
        }

        public System.IO.Stream GetStream()
        {
            if (_wordprocessingDocument != null)
            {
                return _wordprocessingDocument.MainDocumentPart.GetStream();
            }
            return null;
        }

        /// <summary>
        /// Scans the custom properties in order; the name must match exactly, case included, and
        /// the first match wins. Returns null for a blank name or when the document has no custom
        /// properties part.
        /// </summary>
        private CustomDocumentProperty GetCustomDocumentProperty(String propertyName)
        {
            CustomDocumentProperty customProperty = null;
            if (!String.IsNullOrWhiteSpace(propertyName) && _wordprocessingDocument.CustomFilePropertiesPart != null)
            {
                Properties list = _wordprocessingDocument.CustomFilePropertiesPart.Properties;
                IEnumerable<CustomDocumentProperty> elements = list.Elements<CustomDocumentProperty>();
                foreach (CustomDocumentProperty element in elements)
                {
                    if (propertyName.Equals(element.Name))
                    {
                        customProperty = element;
                        break;
                    }
                }
            }

            return customProperty;
        }


        /// <summary>
        /// Finds the custom XML part whose DataStoreItem ItemId equals id, using an exact
        /// case-sensitive match. If several parts match, the last one wins because the loop never
        /// stops early. As a side effect it deletes parts whose properties part has no
        /// DataStoreItem, while parts with no properties part at all are only logged. Any exception
        /// becomes null, which AddOrUpdateCustomXMLPart treats as not found.
        /// </summary>
        private CustomXmlPart GetCustomXmlPart(String id)
        {

            try
            {
                Logging.Instance.Info("** Debug WordProcessing.GetCustomXmlPart *** ");
                Logging.Instance.Info("FilePath=" + FullPath + " |id=" + id);
                CustomXmlPart customXmlPartReturned = null;
                List<CustomXmlPart> customxmlpartNull = new List<CustomXmlPart>();
                if (!String.IsNullOrWhiteSpace(id))
                {   
                        MainDocumentPart mainPart = _wordprocessingDocument.MainDocumentPart;
                        foreach (CustomXmlPart customXmlPart in mainPart.CustomXmlParts)
                        {
                            if (customXmlPart != null)
                            {
                                if (customXmlPart.CustomXmlPropertiesPart != null)
                                {
                                    if (customXmlPart.CustomXmlPropertiesPart.DataStoreItem != null)
                                    {
                                        if (id.Equals(customXmlPart.CustomXmlPropertiesPart.DataStoreItem.ItemId))
                                        {
                                            customXmlPartReturned = customXmlPart;
                                        }
                                    }
                                    else
                                    {
                                        customxmlpartNull.Add(customXmlPart);
                                        Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                                    }
                                }
                                else
                                {
                                    Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                                }
                            }
                            else
                            {
                                Logging.Instance.Info("CustomXmlPart is Null");
                            }
                        }
                    
                        // Deletion waits until the loop ends, because removing parts while
                        // enumerating CustomXmlParts would change the collection being iterated.
                        if(customxmlpartNull.Count > 0)
                        {
                            foreach(CustomXmlPart customXmlPart in customxmlpartNull)
                            {
                                mainPart.DeletePart(customXmlPart);                            
                            }
                        }
                }
                else
                {
                    Logging.Instance.Info("CustomXmlPart ID is Null");
                }
                return customXmlPartReturned;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("WordProcessing.GetCustomXmlPart Exception", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes a new package at newPath that holds each top-level part of the open document
        /// under its original relationship ID; the source stays open. Returns false for a null path
        /// or for any exception, which is logged.
        /// </summary>
        public bool CopyDocument(String newPath)
        {

            try
            {
                if (newPath != null)
                {
                    // create new package
                    Utility.Util.SetFullAccessControltoFolderContainFile(newPath);
                    Utility.Util.SetFullAccessControlToPath(newPath,"");
                    using (WordprocessingDocument newDoc = WordprocessingDocument.Create(newPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    {
                        foreach (DocumentFormat.OpenXml.Packaging.IdPartPair partPair in _wordprocessingDocument.Parts)
                        {
                            newDoc.AddPart(partPair.OpenXmlPart, partPair.RelationshipId);
                        }

                        newDoc.MainDocumentPart.Document.Save();
                        newDoc.Close();
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("WordProcessing_CopyDocument Exception ", ex);
            }

            return false;
        }
    }
}
