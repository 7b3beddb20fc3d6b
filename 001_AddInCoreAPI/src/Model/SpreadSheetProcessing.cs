/*
 * Opens an Excel workbook package with the Open XML SDK for read and write, and exposes its custom
 * document properties, custom XML parts, saving, closing and copying through IDocumentProcessing.
 * Every member works on the one package held in _spreadsheetDocument, so a path must first be
 * given to the constructor or to init. Custom XML parts are found by the ItemId of their data
 * store item, and AddOrUpdateCustomXMLPart hands back a new id that the caller needs for later
 * reads. SaveDocument stamps the modified time and saves the workbook, and CloseDocument then
 * closes the package.
 */
using System;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.VariantTypes;
using System.Collections.Generic;
using AddInCoreAPI.Utility;
using AddInCoreAPI.ICoreAPI;
using System.Xml.Linq;
using System.IO;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using DocumentFormat.OpenXml;
using AddInCoreAPI.Common;

namespace AddInCoreAPI.Model
{
    [Serializable]
    public class SpreadsheetProcessing : MarshalByRefObject, IDocumentProcessing
    {
        /// <summary>
        /// The open package shared by all members; it stays null until a path constructor or init
        /// succeeds, and only Dispose and GetStream check it for null.
        /// </summary>
        SpreadsheetDocument _spreadsheetDocument;

        #region IDocumentProcessing Members

        public void Dispose()
        {
            // Dispose, unlike Close, does nothing once CloseDocument has closed the package.
            if (_spreadsheetDocument != null)
            {
                _spreadsheetDocument.Dispose();
            }
        }
        public SpreadsheetProcessing()
        {
            
        }

        /// <summary>
        /// Opens the file for editing; unlike init, any failure here propagates to the caller.
        /// </summary>
        public SpreadsheetProcessing(string pathOfDocument)
        {
            this.FullPath = pathOfDocument;
            _spreadsheetDocument = SpreadsheetDocument.Open(pathOfDocument, true);
        }

        /// <summary>
        /// Only string.Empty is skipped, so a whitespace path still goes on to the access calls and
        /// the open.
        /// </summary>
        public void init(string pathOfDocument)
        {
            try
            {
                if (pathOfDocument != string.Empty)
                {
                    this.FullPath = pathOfDocument;
                    // Access rights are set on the containing folder and on the path, together
                    // with the storage folder constant, before the file is opened for writing.
                    Util.SetFullAccessControltoFolderContainFile(pathOfDocument);
                    Util.SetFullAccessControlToPath(pathOfDocument, Constants.CTX1_STORAGE_FOLDER);
                    _spreadsheetDocument = SpreadsheetDocument.Open(pathOfDocument, true);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller gets no signal and a fresh
                // instance keeps a null package.
                Logging.Instance.Error("SpreadsheetProcessing_init Exception", ex);

            }
        }
        /// <summary>
        /// A null lease keeps this remoted object alive for as long as the process runs, instead of
        /// letting it expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public string FullPath { get; set; }
        #region Custom XML Part
        /// <summary>
        /// Returns null for a blank name or a name not among the custom properties.
        /// </summary>
        public object GetCustomProperty(string propertyName, DocumentPropertyType type)
        {
            object value = null;
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                var customProperty = GetCustomDocumentProperty(propertyName);
                if (customProperty != null)
                {
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            {
                                // This yields the VTBool child element itself, not a bool, and it
                                // is null when the property holds another value type.
                                value = customProperty.VTBool;
                                break;
                            }
                        case DocumentPropertyType.StringType:
                            {
                                // InnerText of the property element is the text of its value
                                // child, so a string property holding "abc" gives "abc".
                                value = customProperty.InnerText;
                                break;
                            }
                        default:
                            {
                                value = customProperty.InnerText;
                                break;
                            }

                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Only changes properties that already exist; an unknown name does nothing and no property
        /// is created.
        /// </summary>
        public void UpdateCustomProperty(string propertyName, string value, DocumentPropertyType type)
        {
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                var customProperty = GetCustomDocumentProperty(propertyName);
                if (customProperty != null)
                {
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            {
                                // The text is stored as given; nothing here checks that it reads
                                // as a boolean such as "true".
                                customProperty.VTBool = new VTBool(value);
                                break;
                            }
                        case DocumentPropertyType.StringType:
                            {
                                customProperty.VTLPSTR = new VTLPSTR(value);
                                break;
                            }
                        default:
                            {
                                customProperty.VTLPSTR = new VTLPSTR(value);
                                break;
                            }
                    }
                }
            }

        }

        /// <summary>
        /// Returns string.Empty for a blank id or an unknown id; it expects the part layout that
        /// AddOrUpdateCustomXMLPart writes, with a data element under the root.
        /// </summary>
        public string GetValueCustomXMLPart(string idOfCustomXML)
        {
            string contentCustomXMLPart = string.Empty;
            if (!string.IsNullOrWhiteSpace(idOfCustomXML))
            {
                CustomXmlPart custompart = GetCustomXmlPart(idOfCustomXML);
                if (custompart != null)
                {
                    using (StreamReader rd = new StreamReader(custompart.GetStream()))
                    {
                        contentCustomXMLPart = XDocument.Parse(rd.ReadToEnd()).Root.Element("data").Value;
                    }

                }
            }
            return contentCustomXMLPart;
        }

        /// <summary>
        /// Writes value into a custom XML part of the workbook and returns the id under which it
        /// can be read back.
        /// </summary>
        public string AddOrUpdateCustomXMLPart(string idOfCustomXML, string value)
        {
            Logging.Instance.Info(" *** Begin Debug log SpreadsheetProcessing_AddOrUpdateCustomXMLPart - idOfCustomXML=" + idOfCustomXML);
            // The value is escaped into the XML text; GetValueCustomXMLPart reads it back from the
            // "data" element under the root.
            string customxml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><BookendDocument><data>{0}</data></BookendDocument>", System.Security.SecurityElement.Escape(value));
            // This lookup also deletes any custom XML part whose properties part has no data store
            // item.
            CustomXmlPart custompart = GetCustomXmlPart(idOfCustomXML);
            bool isAddNew = false;
            if (custompart == null)
            {
                custompart = _spreadsheetDocument.WorkbookPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                isAddNew = true;
            }
            else
            {
                // An existing part is removed and replaced instead of overwritten, so its old
                // content and properties part go with it.
                _spreadsheetDocument.WorkbookPart.DeletePart(custompart);
                custompart = _spreadsheetDocument.WorkbookPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                isAddNew = true;
            }
            try
            {
                Logging.Instance.Info(" *** Debug log SpreadsheetProcessing_AddOrUpdateCustomXMLPart - Update CustomXmlPart");
                // The new part starts empty, so OpenOrCreate writes the XML from the beginning.
                using (Stream stream = custompart.GetStream(FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {

                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(customxml);
                        writer.Flush();
                        writer.Close();
                    }
                    Logging.Instance.Info(" *** Debug Update CustomXmlPart success");
                }
            }
            catch (Exception ex)
            {
                // A write failure is only logged; the method still attaches a new id, leaving a
                // part without the data element.
                Logging.Instance.Error("SpreadsheetProcessing_AddOrUpdateCustomXMLPart Exception ", ex);
            }
            if (isAddNew)
            {
                // Braces around an upper-case GUID, such as {0A1B...} in the usual 8-4-4-4-12
                // layout.
                string id = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                // The properties part with empty schema references carries the ItemId that
                // GetCustomXmlPart matches on.
                custompart.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DataStoreItem(new SchemaReferences()) { ItemId = id };
                idOfCustomXML = id;
            }
            Logging.Instance.Info(" *** End Debug log SpreadsheetProcessing_AddOrUpdateCustomXMLPart");
            // Both branches set isAddNew, so the id returned is always a new one and the id passed
            // in is no longer valid.
            return idOfCustomXML;

        }
        #endregion

        #region Save and Close Document
        /// <summary>
        /// Errors are logged and rethrown here, unlike in CloseDocument and init.
        /// </summary>
        public void SaveDocument()
        {
            try
            {
                UpdateCoreProperties();
                // Only the Workbook root element is written here; the package is finished when
                // CloseDocument closes it.
                _spreadsheetDocument.WorkbookPart.Workbook.Save();
                Logging.Instance.Info(" *** Debug SpreadsheetProcessing_SaveDocument success ");
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("SpreadsheetProcessing_SaveDocument Exception ", ex);
                throw;
            }
        }

        /// <summary>
        /// Any failure, such as a package without a core properties part, is ignored so that saving
        /// goes on.
        /// </summary>
        private void UpdateCoreProperties()
        {
            try
            {
                // Local time is used, not UTC.
                _spreadsheetDocument.CoreFilePropertiesPart.OpenXmlPackage.PackageProperties.Modified = DateTime.Now;
            }
            catch { }
        }

        /// <summary>
        /// A failure to close is logged and swallowed.
        /// </summary>
        public void CloseDocument()
        {
            try
            {
                _spreadsheetDocument.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("SpreadsheetProcessing_CloseDocument Exception ", ex);
                
            }
        }
        #endregion

        #region Document Properties
        /// <summary>
        /// Raw stream of the workbook part, or null when no package is open.
        /// </summary>
        public Stream  GetStream()
        {
            if (_spreadsheetDocument != null)
            {
                return _spreadsheetDocument.WorkbookPart.GetStream();
            }
            return null;

        }

        /// <summary>
        /// Linear scan that returns the first property whose Name equals propertyName under
        /// case-sensitive ordinal comparison, or null when the package has no custom properties
        /// part.
        /// </summary>
        private CustomDocumentProperty GetCustomDocumentProperty(string propertyName)
        {
            CustomDocumentProperty document = null;
            Logging.Instance.Info(" *** Debug SpreadsheetProcessing_GetCustomDocumentProperty propertyName=" + propertyName);
            if (!string.IsNullOrWhiteSpace(propertyName) && _spreadsheetDocument.CustomFilePropertiesPart != null)
            {
                foreach (CustomDocumentProperty item in _spreadsheetDocument.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>())
                {
                    if (propertyName.Equals(item.Name))
                    {
                        document = item;
                        break;
                    }
                }
            }
            Logging.Instance.Info(" *** End Debug SpreadsheetProcessing_GetCustomDocumentProperty");
            return document;
        }

        /// <summary>
        /// Get the custom xml part with the given id and remove parts without a data store item
        /// </summary>
        /// <returns></returns>
        private CustomXmlPart GetCustomXmlPart(string id)
        {
            try
            {
                Logging.Instance.Info("** Debug SpreadsheetProcessing.GetCustomXmlPart *** ");
                Logging.Instance.Info("FilePath=" + this.FullPath +" |id=" + id);
                CustomXmlPart customXmlPart = null;
                var deleteParts = new List<CustomXmlPart>();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    var workbookPart = _spreadsheetDocument.WorkbookPart;
                    // The loop does not stop at a match, so every part is checked for deletion; if
                    // several parts share the id, the last one wins.
                    foreach (CustomXmlPart item in workbookPart.CustomXmlParts)
                    {
                        if (item != null)
                        {
                            if (item.CustomXmlPropertiesPart != null)
                            {
                                if (item.CustomXmlPropertiesPart.DataStoreItem != null)
                                {
                                    if (id.Equals(item.CustomXmlPropertiesPart.DataStoreItem.ItemId))
                                    {
                                        customXmlPart = item;
                                    }
                                }
                                else
                                {
                                    deleteParts.Add(item);
                                    Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                                }

                            }
                            else
                            {
                                // Parts with no properties part are only logged, not deleted.
                                Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                            }
                        }
                        else
                        {
                            Logging.Instance.Info("CustomXmlPart is Null");
                        }
                    }

                    // Deletion waits until the loop ends, because removing parts while enumerating
                    // CustomXmlParts would change the collection being enumerated.
                    if (deleteParts.Count > 0)
                    {
                        foreach (var part in deleteParts)
                        {
                            workbookPart.DeletePart(part);
                        }
                    }
                }
                else
                {
                    Logging.Instance.Info("CustomXmlPart ID is Null");
                }

                return customXmlPart;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("SpreadsheetProcessing.GetCustomXmlPart Exception", ex);
                // Any exception gives null, which AddOrUpdateCustomXMLPart treats as not found and
                // answers by adding a new part.
                return null;
            }

        }
        #endregion

        #region Object Method
        /// <summary>
        /// Builds a new workbook file at newPath from the parts of the open package, and returns
        /// true only when that completes.
        /// </summary>
        public bool CopyDocument(string newPath)
        {
            try
            {
                Logging.Instance.Info(" *** begin debug SpreadsheetProcessing_CopyDocument newPath=" + newPath);
                if (newPath != null)
                {
                    Util.SetFullAccessControltoFolderContainFile(newPath);
                    Util.SetFullAccessControlToPath(newPath, Constants.CTX1_STORAGE_FOLDER);
                    using (SpreadsheetDocument doc = SpreadsheetDocument.Create(newPath, SpreadsheetDocumentType.Workbook))
                   {
                     foreach (IdPartPair part in _spreadsheetDocument.Parts)
                        {
                            // Each top-level part is added under its original relationship id, so
                            // references between parts still resolve in the copy.
                            doc.AddPart(part.OpenXmlPart, part.RelationshipId);
                        }
                       //saving part
                        doc.WorkbookPart.Workbook.Save();
                        doc.Close();
                    }

                    Logging.Instance.Info(" *** end debug SpreadsheetProcessing_CopyDocument");
                    return true;
                }
                
                
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("SpreadsheetProcessing_CopyDocument Exception ", ex);
               
            }
            // Reached for a null path or after any logged exception.
            return false;
        }
        #endregion

        #endregion
    }
}
