/*
 * Checks that CaptureBlock.GetPrinterBlackList reads printer names, one per line, from a
 * PrinterBlackList.txt next to its assembly.
 */
using System.Collections.Generic;
using System.IO;
using AddInCoreAPI.Utility;
using Xunit;

namespace Security.Tests
{
    public class NativeStandInTests
    {
        [Fact]
        public void GetPrinterBlackListReadsTheNativeList()
        {
            string listFile = Path.Combine(Path.GetDirectoryName(typeof(CaptureBlock).Assembly.Location), "PrinterBlackList.txt");
            // Mixing CRLF and LF endings and a non-ASCII name checks that both kinds of line end
            // are stripped and that the text is read as UTF-8.
            File.WriteAllText(listFile, "Microsoft Print to PDF\r\nDrucker Ü\n");
            try
            {
                Assert.Equal(new List<string> { "Microsoft Print to PDF", "Drucker Ü" }, CaptureBlock.GetPrinterBlackList());
            }
            finally
            {
                // The list file is removed even if the assertion failed, so later runs start
                // without it.
                File.Delete(listFile);
            }
        }
    }
}
