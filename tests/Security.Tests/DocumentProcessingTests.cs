/*
 * Runs the same checks against the Word, PowerPoint and Excel processors through their shared
 * IDocumentProcessing interface. Custom XML parts and custom properties must round trip, and a
 * missing property must read as null. Saving after close must fail to the caller, and Dispose must
 * release the file. The logo settings writer must keep working after an entry without an owner.
 * NewFile creates a fresh document of the wanted kind, and Open picks the processor by extension
 * and calls init, which each test needs before any other call.
 */
using System;
using System.IO;
using System.Linq;
using AddInCoreAPI;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using Xunit;

namespace Security.Tests
{
    // In the collection that runs alone: the settings case moves the configuration folder.
    [Collection(BehindLicence.Collection)]
    public class DocumentProcessingTests
    {
        private static string NewFile(string extension)
        {
            string path = Path.Combine(TestDocuments.NewFolder(), "document" + extension);
            // Any extension but .docx or .pptx yields a workbook, matching the default branch in
            // Open.
            if (extension == ".docx")
            {
                TestDocuments.CreateDocument(path, "text");
            }
            else if (extension == ".pptx")
            {
                TestDocuments.CreatePresentation(path, 1);
            }
            else
            {
                TestDocuments.CreateWorkbook(path, "text");
            }
            return path;
        }

        private static IDocumentProcessing Open(string path)
        {
            // The extension picks the processor, and init opens the file, which must happen before
            // any other member is used.
            switch (Path.GetExtension(path))
            {
                case ".docx":
                    WordProcessing word = new WordProcessing();
                    word.init(path);
                    return word;
                case ".pptx":
                    PresentationProcessing presentation = new PresentationProcessing();
                    presentation.init(path);
                    return presentation;
                default:
                    SpreadsheetProcessing workbook = new SpreadsheetProcessing();
                    workbook.init(path);
                    return workbook;
            }
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".docx")]
        [InlineData(".pptx")]
        public void ValueWithXmlCharactersReadsBackFromItsCustomXmlPart(string extension)
        {
            IDocumentProcessing document = Open(NewFile(extension));

            // The value holds '&' and '<', which must be escaped on write and restored on read.
            // The returned id is the key GetValueCustomXMLPart looks the part up by.
            string id = document.AddOrUpdateCustomXMLPart("{0F8FAD5B-D9CB-469F-A165-70867728950E}", "a & b <c>");

            Assert.Equal("a & b <c>", document.GetValueCustomXMLPart(id));
            document.CloseDocument();
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".docx")]
        [InlineData(".pptx")]
        public void StringPropertyReadsAsItsTextAsStoredAndAfterAnUpdate(string extension)
        {
            string path = NewFile(extension);
            // Protect stores the metadata id in the BookendMetadataID property, so the first read
            // checks the stored form before any update.
            DocumentMetaData metaData = TestDocuments.Protect(path, new byte[] { 1 }, "127.0.0.1:8443", "owner", BehindLicence.Key, "00CF3BA3E3CC6CC2887CA4115725F521");
            IDocumentProcessing document = Open(path);

            Assert.Equal(metaData.MetaDataId, document.GetCustomProperty("BookendMetadataID", DocumentPropertyType.StringType));
            document.UpdateCustomProperty("BookendMetadataID", "{NEW}", DocumentPropertyType.StringType);
            Assert.Equal("{NEW}", document.GetCustomProperty("BookendMetadataID", DocumentPropertyType.StringType));
            document.CloseDocument();
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".pptx")]
        public void FileWithoutCustomPropertiesHasNoPropertyAndSaveFailureReachesTheCaller(string extension)
        {
            IDocumentProcessing document = Open(NewFile(extension));

            // A fresh workbook or presentation has no such property, and reading it gives null
            // instead of throwing.
            Assert.Null(document.GetCustomProperty("BookendDocument", DocumentPropertyType.BoolType));
            document.UpdateCustomProperty("BookendDocument", "true", DocumentPropertyType.BoolType);
            document.CloseDocument();
            // After CloseDocument the document can no longer be saved, and the exception must
            // reach the caller instead of being swallowed.
            Assert.ThrowsAny<Exception>(() => document.SaveDocument());
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".docx")]
        [InlineData(".pptx")]
        public void DisposeReleasesTheFile(string extension)
        {
            string path = NewFile(extension);

            Open(path).Dispose();

            // FileShare.None fails while any other handle is open, so opening the file here shows
            // Dispose closed the processor's own handle.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }

        [Fact]
        public void LogoSettingsAreStillWrittenAfterAnEntryWithoutOwner()
        {
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME points at an empty folder, so the settings file starts fresh and the
            // user's own is left alone. The finally block restores the variable, and the class's
            // collection keeps other tests from running meanwhile.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDocuments.NewFolder());
            try
            {
                ReadWriteSettingsXML settings = new ReadWriteSettingsXML();

                // An entry with a null owner is written first and one with an owner second. Both
                // writes must succeed, and the list keeps both in that order.
                Assert.True(settings.WriteLogoHelpURLSettingXML("bG9nbw==", "https://help.example/", null));
                Assert.True(settings.WriteLogoHelpURLSettingXML("bG9nbw==", "https://help.example/", "owner"));
                Assert.Equal(new[] { null, "owner" }, settings.ListLogoCaldeLiaInfor.Select(logo => logo._ownerId));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            }
        }
    }
}
