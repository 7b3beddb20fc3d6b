/*
 * Builds Office files for the tests and turns them into protected documents. CreateWorkbook,
 * CreateDocument and CreatePresentation each write a minimal valid package. Protect then reopens
 * that file through Open and uses AddPart to store two custom XML parts: the encrypted metadata
 * and the AES-encrypted content. Each part is tagged with its own DataStoreItem id. Protect also
 * sets two custom properties, one marking the file and one naming the metadata part's id. Every
 * package is saved when its using block disposes it, so the file on disk is complete only after
 * the method returns.
 */
using System;
using System.IO;
using System.Linq;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.Model;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;

namespace Security.Tests
{
    /// <summary>
    /// Makes the documents the tests open: plain Office files, and protected ones laid out as the
    /// core writes them (BookendDocument, BookendMetadataID, the metadata part and the encrypted
    /// data part).
    /// </summary>
    public static class TestDocuments
    {
        /// <summary>
        /// Each call makes a new GUID-named folder under the temp directory, so tests never share
        /// files; nothing here deletes it.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Security.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A workbook with one sheet and the text in A1.
        /// </summary>
        public static void CreateWorkbook(string path, string text)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                WorksheetPart sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // An inline string keeps the text in the cell itself, so the workbook needs no
                // shared string table part.
                Cell cell = new Cell { CellReference = "A1", DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) };
                sheetPart.Worksheet = new Worksheet(new SheetData(new Row(cell) { RowIndex = 1 }));
                // The sheet's Id is the relationship id from the workbook part to the worksheet
                // part, so it can only be read after AddNewPart has created that part.
                workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Name = "Sheet1", SheetId = 1, Id = workbookPart.GetIdOfPart(sheetPart) }));
            }
        }

        /// <summary>
        /// A Word document with one paragraph holding the text.
        /// </summary>
        public static void CreateDocument(string path, string text)
        {
            using (WordprocessingDocument document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                    new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(text)))));
            }
        }

        /// <summary>
        /// A presentation with that many empty slides.
        /// </summary>
        public static void CreatePresentation(string path, int slides)
        {
            using (PresentationDocument document = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
            {
                PresentationPart presentationPart = document.AddPresentationPart();
                DocumentFormat.OpenXml.Presentation.SlideIdList slideIds = new DocumentFormat.OpenXml.Presentation.SlideIdList();
                // With slides at zero the loop adds nothing, and the presentation gets an empty
                // slide id list.
                for (int i = 0; i < slides; i++)
                {
                    SlidePart slidePart = presentationPart.AddNewPart<SlidePart>();
                    slidePart.Slide = new DocumentFormat.OpenXml.Presentation.Slide(new DocumentFormat.OpenXml.Presentation.CommonSlideData(new DocumentFormat.OpenXml.Presentation.ShapeTree(
                        new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeProperties(new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties { Id = 1U, Name = string.Empty },
                            new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeDrawingProperties(), new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties()),
                        new DocumentFormat.OpenXml.Presentation.GroupShapeProperties())));
                    // Slide ids start at 256 because the Open XML presentation schema requires ids
                    // of at least 256; for example, the third slide (i = 2) gets 258.
                    slideIds.Append(new DocumentFormat.OpenXml.Presentation.SlideId { Id = (uint)(256 + i), RelationshipId = presentationPart.GetIdOfPart(slidePart) });
                }
                // The presentation root is set after the loop so that the id list it wraps already
                // holds every slide.
                presentationPart.Presentation = new DocumentFormat.OpenXml.Presentation.Presentation(slideIds,
                    new DocumentFormat.OpenXml.Presentation.SlideSize { Cx = 9144000, Cy = 6858000 }, new DocumentFormat.OpenXml.Presentation.NotesSize { Cx = 6858000, Cy = 9144000 });
            }
        }

        /// <summary>
        /// Turns the Office file at path into a protected document of the owner on the server
        /// (host:port), holding the content encrypted with the key and IV (Base16); returns its
        /// metadata.
        /// </summary>
        public static DocumentMetaData Protect(string path, byte[] content, string serverHost, string ownerId, string keyBase16, string ivBase16)
        {
            // ContentId, DataId and MetaDataId are new for every call, so two protected files
            // never share part ids.
            DocumentMetaData metaData = new DocumentMetaData
            {
                ContentId = Guid.NewGuid().ToString("N"),
                OwnerId = ownerId,
                BookendServerHost = serverHost,
                AESIVForEncrypt = ivBase16,
                AESKeyForEncrypt = keyBase16,
                DataId = NewPartId(),
                MetaDataId = NewPartId()
            };
            // The key and IV bytes are read from the metaData properties, which are derived from
            // the Base16 strings assigned just above, so the object must be initialised first.
            AESEncryptor encryptor = new AESEncryptor { KeyInByte = metaData.AESKeyInBytesForEncrypt, InitialVectorInByte = metaData.AESIVInBytesForEncrypt };
            using (OpenXmlPackage package = Open(path))
            {
                // This part's id is the same MetaDataId that the BookendMetadataID property points
                // to below.
                AddPart(package, metaData.MetaDataId, metaData.EncryptMetaData());
                // The encrypted bytes are Base64-encoded so they can sit as text inside the XML
                // part.
                AddPart(package, metaData.DataId, Convert.ToBase64String(encryptor.Encrypt(content)));
                // An existing custom properties part is reused; otherwise one is added through the
                // package's own type, and any package that is neither a workbook nor a Word
                // document is treated as a presentation.
                CustomFilePropertiesPart properties = package.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault()
                    ?? (package is SpreadsheetDocument ? ((SpreadsheetDocument)package).AddCustomFilePropertiesPart()
                    : package is WordprocessingDocument ? ((WordprocessingDocument)package).AddCustomFilePropertiesPart()
                    : ((PresentationDocument)package).AddCustomFilePropertiesPart());
                // Assigning a new Properties element replaces any custom properties the file
                // already had.
                properties.Properties = new Properties(
                    new CustomDocumentProperty(new VTBool("true")) { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = 2, Name = "BookendDocument" },
                    new CustomDocumentProperty(new VTLPWSTR(metaData.MetaDataId)) { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = 3, Name = "BookendMetadataID" });
            }
            // The metadata is returned only after the package has been disposed, so the caller
            // gets it once the file is written.
            return metaData;
        }

        /// <summary>
        /// The id is a braced, upper-case GUID, for example {0A1B...}.
        /// </summary>
        private static string NewPartId()
        {
            return "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        }

        /// <summary>
        /// The switch compares extensions case-sensitively, so anything other than exactly .docx or
        /// .pptx, including ".DOCX", opens as a spreadsheet; the caller must dispose the returned
        /// package.
        /// </summary>
        public static OpenXmlPackage Open(string path, bool isEditable = true)
        {
            switch (Path.GetExtension(path))
            {
                case ".docx":
                    return WordprocessingDocument.Open(path, isEditable);
                case ".pptx":
                    return PresentationDocument.Open(path, isEditable);
                default:
                    return SpreadsheetDocument.Open(path, isEditable);
            }
        }

        private static void AddPart(OpenXmlPackage package, string id, string data)
        {
            // The custom XML part hangs off the main part of each package type, and again anything
            // else is treated as a presentation.
            CustomXmlPart part = package is SpreadsheetDocument ? ((SpreadsheetDocument)package).WorkbookPart.AddCustomXmlPart(CustomXmlPartType.CustomXml)
                : package is WordprocessingDocument ? ((WordprocessingDocument)package).MainDocumentPart.AddCustomXmlPart(CustomXmlPartType.CustomXml)
                : ((PresentationDocument)package).PresentationPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
            // FileMode.Create replaces any existing stream content of the new part.
            using (StreamWriter writer = new StreamWriter(part.GetStream(FileMode.Create)))
            {
                // The format overload places data inside the data element exactly as given.
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\" ?><BookendDocument><data>{0}</data></BookendDocument>", data);
            }
            // The properties part's ItemId is what lets the part be found by the id stored in the
            // metadata or the custom property.
            part.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DataStoreItem(new SchemaReferences()) { ItemId = id };
        }
    }
}
