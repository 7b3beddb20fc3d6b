/*
 * Checks that DocumentMetaData survives its own encrypted string form. It also checks that the
 * string constructor marks unreadable input as invalid instead of throwing.
 */
using AddInCoreAPI.Model;
using Xunit;

namespace Security.Tests
{
    public class DocumentMetaDataTests
    {
        [Fact]
        public void EncryptedMetaDataReadsBackThroughTheStringConstructor()
        {
            var metaData = new DocumentMetaData
            {
                ContentId = "C-1",
                AESIVForEncrypt = "000102030405060708090A0B0C0D0E0F",
                OwnerId = "owner&1",
                BookendServerHost = "127.0.0.1:8443",
                DataId = "{D1}"
            };

            // The '&' in OwnerId and the braces in DataId are characters that XML treats
            // specially, yet the stored string must contain no '<' at all.
            string stored = metaData.EncryptMetaData();
            var read = new DocumentMetaData(stored);

            Assert.DoesNotContain("<", stored);
            Assert.True(read.ValidateData());
            Assert.Equal("C-1", read.ContentId);
            Assert.Equal("{D1}", read.DataId);
            // Host and port come back wrapped as an https URL with the /BookEnd/ path, and the IV
            // set for encryption reads back as the decrypt IV's sixteen bytes.
            Assert.Equal("https://127.0.0.1:8443/BookEnd/", read.FullBookendServerHost);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, read.AESIVInBytesForDecrypt);
        }

        [Theory]
        [InlineData("")]
        [InlineData("not metadata")]
        [InlineData("QUJDREVGR0hJSktMTU5PUA==")]
        public void BadMetaDataIsRefused(string stored)
        {
            // Empty text, plain words and a base64 string that is not metadata must all construct
            // without throwing and report invalid.
            Assert.False(new DocumentMetaData(stored).ValidateData());
        }
    }
}
