/*
 * Wraps one PowerPoint package opened for read-write, so that a host can read and write its custom
 * document properties and custom XML parts, save or close it, or copy it to a new file. init opens
 * the package into the one shared field, and every other member works on that field, so init must
 * run first and CloseDocument or Dispose must run last. Custom XML parts are found by the ItemId
 * in their properties part, and each write replaces the part and gives it a fresh id. Most errors
 * are logged rather than thrown; SaveDocument is the exception and rethrows.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using System.Diagnostics;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Utility;

#endregion

namespace AddInCoreAPI.Model
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another AppDomain use this object through a
    /// proxy, and InitializeLifetimeService below returns null so the remoting lease never expires.
    /// </summary>
    [Serializable]
    public class PresentationProcessing : MarshalByRefObject, IDocumentProcessing, IDisposable
    {
        /// <summary>
        /// Stays null until init opens a package, and also stays null when both open attempts in
        /// init fail.
        /// </summary>
        private PresentationDocument _presentationProcessDocument;
        private bool _disposed;

        /// <summary>
        /// The finalizer passes false, so Dispose(bool) skips Disconnect; the finalizer only marks
        /// the object disposed and never touches the package.
        /// </summary>
        ~PresentationProcessing()
        {
            Dispose(false);
        }

        private void Disconnect()
        {
            // Dispose, unlike Close, does nothing once CloseDocument has closed the package.
            if (_presentationProcessDocument != null)
            {
                _presentationProcessDocument.Dispose();
            }
        }

        public void Dispose() //C# even call Dispose with using
        {
            // Dispose of unmanaged resources.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only dispose of the resources once.
            if (!_disposed)
            {
                // Disconnect releases the package and its file when CloseDocument has not.
                if (disposing)
                {
                    Disconnect();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// A null lease means the remoting proxy stays valid for as long as the host keeps this
        /// object alive.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public PresentationProcessing()
        {
        }

        /// <summary>
        /// Returns nothing and throws nothing, so a failed open can only be seen later, for example
        /// when GetStream returns null.
        /// </summary>
        public void init(string pathOfDocument)
        {
            try
            {
                // An empty path skips opening entirely and leaves the package field null; a null
                // path is not equal to String.Empty, so it goes on to the calls below.
                if (pathOfDocument != String.Empty)
                {
                    // FullPath is set before anything can throw, so the retry in the catch block
                    // reopens the same path.
                    FullPath = pathOfDocument;
                    Util.SetFullAccessControltoFolderContainFile(pathOfDocument);
                    Util.SetFullAccessControlToPath(pathOfDocument, "");
                    _presentationProcessDocument = PresentationDocument.Open(pathOfDocument, true);
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("PresentationProcessing_init Exception", ex);
                // Only a lock held by another process triggers one forced release and a second
                // open; any other failure leaves the document unopened.
                if (Win32Processes.FileIsLockByOtherProcess(pathOfDocument))
                {
                    try
                    {
                        Win32Processes.ForceReleaseLockFile(pathOfDocument);
                        _presentationProcessDocument = PresentationDocument.Open(FullPath, true);
                    }
                    catch (Exception ex2)
                    {
                        Logging.Instance.Error("Try PresentationProcessing_init Exception", ex2);
                    }
                }
            }

        }

        public string FullPath { get; set; }

        /// <summary>
        /// Get value in CustomProperty
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public object GetCustomProperty(string propertyName, DocumentPropertyType type)
        {
            // Stays null when the name is blank or no property has that name.
            object value = null;
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                CustomDocumentProperty customProperty = GetCustomDocumentProperty(propertyName);
                if (customProperty != null)
                {
                    // BoolType returns the VTBool element, null when the property holds none. Other
                    // types, unrecognised ones too, return the property's text.
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            value = customProperty.VTBool;
                            break;
                        case DocumentPropertyType.StringType:
                        default:
                            value = customProperty.InnerText;
                            break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Update value of custom property
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public void UpdateCustomProperty(string propertyName, string value, DocumentPropertyType type)
        {
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                CustomDocumentProperty customProperty = GetCustomDocumentProperty(propertyName);
                // Only an existing property is changed; a name that matches no property is
                // ignored, and no new property is added.
                if (customProperty != null)
                {
                    switch (type)
                    {
                        case DocumentPropertyType.BoolType:
                            // For BoolType the caller passes the text form, for example "true",
                            // and it becomes the text of the VTBool element.
                            customProperty.VTBool = new VTBool(value);
                            break;
                        case DocumentPropertyType.StringType:
                        default:
                            customProperty.VTLPSTR = new VTLPSTR(value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Get the data value of a CustomXML Part
        /// </summary>
        public string GetValueCustomXMLPart(string idOfCustomXML)
        {
            // Returns an empty string when the id is blank or when no part has that ItemId.
            string output = string.Empty;
            if (!string.IsNullOrWhiteSpace(idOfCustomXML))
            {
                CustomXmlPart content = GetCustomXmlPart(idOfCustomXML);
                if (content != null)
                {
                    using (StreamReader sr = new StreamReader(content.GetStream()))
                    {
                        XDocument doc = XDocument.Parse(sr.ReadToEnd());
                        // Reads the text of the data element under the root, which is the layout
                        // written by AddOrUpdateCustomXMLPart.
                        output = doc.Root.Element(XName.Get("data")).Value;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Addd or Update CustomXML Part
        /// </summary>
        /// <param name="idOfCustomXML"></param>
        /// <param name="value"></param>
        /// <returns>key ID</returns>
        public string AddOrUpdateCustomXMLPart(string idOfCustomXML, string value)
        {
            if (_presentationProcessDocument == null)
            {
                Logging.Instance.Error("_presentationProcessDocument is NULL");
                return null;
            }
            // A null id or value returns null without changing the package; an empty id is allowed
            // and, as GetCustomXmlPart finds nothing for it, leads to a new part.
            if (idOfCustomXML != null && value != null)
            {
                // The value is escaped inside <data>. GetValueCustomXMLPart reads the text of this
                // same element back.
                string data = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><BookendDocument><data>{0}</data></BookendDocument>", System.Security.SecurityElement.Escape(value));

                CustomXmlPart customXmlPart = GetCustomXmlPart(idOfCustomXML);
                bool isNewPart = false;
                if (customXmlPart == null)
                {
                    customXmlPart = _presentationProcessDocument.PresentationPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                    isNewPart = true;
                }
                else
                {
                    // An existing part is deleted and a new one takes its place, so both branches
                    // set isNewPart and the id returned is always new.
                    _presentationProcessDocument.PresentationPart.DeletePart(customXmlPart);
                    customXmlPart = _presentationProcessDocument.PresentationPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                    isNewPart = true;
                }
                // A failed write is logged, and the code goes on to give the part its id, so the
                // id is returned even when the data was not written.
                try
                {
                    using (Stream stream = customXmlPart.GetStream(FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        using (StreamWriter sw = new StreamWriter(stream))
                        {
                            sw.Write(data);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("PowerpointProcessing_AddOrUpdateCustomXMLPart Exception ", ex);
                }

                if (isNewPart)
                {
                    // Builds a brace-wrapped upper-case GUID, such as
                    // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}", and stores it as the DataStoreItem
                    // ItemId. Callers must keep this returned id, because the id they passed in no
                    // longer matches any part.
                    string newId = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                    customXmlPart.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DataStoreItem(new SchemaReferences()) { ItemId = newId };
                    idOfCustomXML = newId;
                }
                return idOfCustomXML;
            }
            return null;
        }

        /// <summary>
        /// Save document
        /// </summary>
        public void SaveDocument()
        {
            // The modified time is set before the presentation XML is saved; any failure is logged
            // and then rethrown to the caller.
            try
            {
                UpdateCoreProperties();
                _presentationProcessDocument.PresentationPart.Presentation.Save();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("PresentationProcessing_SaveDocument Exception ", ex);
                throw;
            }
        }

        /// <summary>
        /// Stamps the package's Modified property with local time. Any failure here, such as a
        /// package with no core properties part, is swallowed so that the save can still go on.
        /// </summary>
        private void UpdateCoreProperties()
        {
            try
            {
                _presentationProcessDocument.CoreFilePropertiesPart.OpenXmlPackage.PackageProperties.Modified = DateTime.Now;
            }
            catch
            {
            }
         
            
        }

        /// <summary>
        /// Close Document
        /// </summary>
        public void CloseDocument()
        {
            // Errors, including a document that was never opened, are logged and not thrown.
            try
            {
                _presentationProcessDocument.Close();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("PresentationProcessing_CloseDocument Exception ", ex);
            }
        }

        /// <summary>
        /// Get Stream
        /// </summary>
        /// <returns></returns>
        public Stream GetStream()
        {
            if (_presentationProcessDocument != null)
            {
                // The stream belongs to the main presentation part, not to the whole package file.
                return _presentationProcessDocument.PresentationPart.GetStream();
            }
            return null;
        }

        #region Private function to get custom DocumentProperty,CustomXMLPart

        private CustomDocumentProperty GetCustomDocumentProperty(string propertyName)
        {
            CustomDocumentProperty customDocumentProperty = null;
            // Returns null when the package has no custom properties part.
            if (!string.IsNullOrWhiteSpace(propertyName) && _presentationProcessDocument.CustomFilePropertiesPart != null)
            {
                foreach (CustomDocumentProperty property in _presentationProcessDocument.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>())
                {
                    // The match is case-sensitive and takes the first property with this name.
                    if (propertyName.Equals(property.Name))
                    {
                        customDocumentProperty = property;
                        break;
                    }
                }
            }
            return customDocumentProperty;
        }

        /// <summary>
        /// Finds the custom XML part whose DataStoreItem ItemId equals the id exactly. The loop has
        /// no break, so if several parts share the id, the last one wins. Any exception is logged
        /// and gives null, which AddOrUpdateCustomXMLPart then treats as no existing part.
        /// </summary>
        private CustomXmlPart GetCustomXmlPart(string id)
        {
            try
            {
                Logging.Instance.Info("** Debug PowerpointProcessing_GetCustomXmlPart *** ");
                Logging.Instance.Info("FilePath=" + FullPath + " |id="+id);
                CustomXmlPart customXmlPart = null;
                List<CustomXmlPart> listRemove = new List<CustomXmlPart>();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    PresentationPart mainPart = _presentationProcessDocument.PresentationPart;
                    foreach (CustomXmlPart customXml in mainPart.CustomXmlParts)
                    {
                        if (customXml != null)
                        {
                            if (customXml.CustomXmlPropertiesPart != null)
                            {
                                if (customXml.CustomXmlPropertiesPart.DataStoreItem != null)
                                {
                                    if (id.Equals(customXml.CustomXmlPropertiesPart.DataStoreItem.ItemId))
                                    {
                                        customXmlPart = customXml;
                                    }
                                }
                                else
                                {
                                    // A part whose properties part has no DataStoreItem can never
                                    // be matched by id. It is collected here and deleted after the
                                    // loop, because deleting while enumerating CustomXmlParts
                                    // would change the collection being walked.
                                    listRemove.Add(customXml);
                                    Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                                }
                            }
                            else
                            {
                                // A part with no properties part at all is only logged and kept in
                                // the package.
                                Logging.Instance.Info("CustomXmlPropertiesPart is Null");
                            }
                        }
                        else
                        {
                            Logging.Instance.Info("CustomXmlPart is Null");
                        }

                    }
                    if (listRemove.Count > 0)
                    {
                        foreach (CustomXmlPart part in listRemove)
                        {
                            mainPart.DeletePart(part);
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
                Logging.Instance.Error("PowerpointProcessing_GetCustomXmlPart Exception", ex);
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Create a new presentation document to Save As
        /// </summary>
        /// <param name="newPath"></param>
        /// <returns></returns>
        public bool CopyDocument(string newPath)
        {
            try
            {
                if (newPath != null)
                {
                    Util.SetFullAccessControltoFolderContainFile(newPath);
                    Util.SetFullAccessControlToPath(newPath, "");
                    // The new package's type is fixed to Presentation, whatever type the source
                    // document is.
                    using (PresentationDocument pdNew = PresentationDocument.Create(newPath, PresentationDocumentType.Presentation))
                    {
                        // Each top-level part of the open document is added to the new package
                        // under its original relationship id, so that references made through
                        // those ids stay valid in the copy.
                        foreach (IdPartPair pair in _presentationProcessDocument.Parts)
                        {
                            pdNew.AddPart(pair.OpenXmlPart, pair.RelationshipId);
                        }
                        // Saves the copy's presentation XML and closes it inside the using block,
                        // so the new file is complete before true is returned; the source document
                        // stays open.
                        pdNew.PresentationPart.Presentation.Save();
                        pdNew.Close();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("PresentationProcessing_CopyDocument Exception ", ex);
            }
            return false;
        }
    }
}
