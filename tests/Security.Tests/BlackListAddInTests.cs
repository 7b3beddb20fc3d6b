/*
 * Writes add-in keys into the CurrentUser and LocalMachine hives, then runs BlackListAddInChecker
 * directly or opens a protected workbook and answers the add-in's prompt. The assertions read back
 * each key's LoadBehavior value. xUnit builds an instance per test, so Dispose removes the Excel
 * and Word keys from both hives after every test. The third key path is never written, and it is
 * used only to check that nothing creates it.
 */
using System;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.Utility;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Black-listed Office add-ins, on keys the tests write to Mono's registry: what the checker
    /// finds and turns off, and the add-in's restart prompt while a protected copy is open. In the
    /// BehindLicence collection, which runs alone, so no other open copy sees these keys.
    /// </summary>
    [Collection(BehindLicence.Collection)]
    public class BlackListAddInTests : IDisposable
    {
        private const string ExcelAddIn = @"Software\Microsoft\Office\Excel\Addins\ExcelAddin.ExcelAddinRD";
        private const string ExcelPdfMaker = @"Software\Microsoft\Office\Excel\Addins\PDFMaker.OfficeAddin";
        private const string WordAddIn = @"Software\Microsoft\Office\Word\Addins\WordAddin_RD.WordAddinRD";

        [Fact]
        public void CheckAllBadAddInCountsOnlyTheDocumentTypesAddInsAndCopiesAMachineOnlyOneToTheUserAsActive()
        {
            BlackListAddInChecker checker = new BlackListAddInChecker { DocType = DocumentType.Excel };
            Register(Registry.CurrentUser, WordAddIn, 3);
            // A Word add-in alone does not count when the checker's type is Excel.
            Assert.False(checker.CheckAllBadAddIn());

            Register(Registry.LocalMachine, ExcelAddIn, 3);
            // An Excel add-in registered only for the machine is found, and a user key with
            // LoadBehavior 3 is created from it.
            Assert.True(checker.CheckAllBadAddIn());
            Assert.Equal(3, Registry.CurrentUser.OpenSubKey(ExcelAddIn).GetValue("LoadBehavior"));
        }

        [Fact]
        public void UpdateRegistryBadAddInTurnsOffTheTypesRegisteredAddInsInBothHivesAndCreatesNone()
        {
            Register(Registry.CurrentUser, ExcelAddIn, 3);
            Register(Registry.LocalMachine, ExcelAddIn, 3);
            Register(Registry.CurrentUser, WordAddIn, 3);

            // Excel keys in both hives go from 3 to 2. The Word key stays at 3, and the absent key
            // is not created.
            new BlackListAddInChecker().UpdateRegistryBadAddIn(DocumentType.Excel);

            Assert.Equal(2, Registry.CurrentUser.OpenSubKey(ExcelAddIn).GetValue("LoadBehavior"));
            Assert.Equal(2, Registry.LocalMachine.OpenSubKey(ExcelAddIn).GetValue("LoadBehavior"));
            Assert.Equal(3, Registry.CurrentUser.OpenSubKey(WordAddIn).GetValue("LoadBehavior"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ExcelPdfMaker));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ExcelPdfMaker));
        }

        [Fact]
        public void ActiveBlackListedAddInBringsThePromptAndYesTurnsItOffAndQuitsExcel()
        {
            using (BehindLicence excel = new BehindLicence())
            {
                // The workbook names a port on which the fixture server does not run, and no
                // server is used in this test.
                excel.Open(BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1"), BehindLicence.License(BehindLicence.Key));
                // Drag and drop turning off marks the open as done, so the add-in key written next
                // is found while the copy is open.
                BehindLicence.WaitUntil(() => !excel.Excel.CellDragAndDrop, "drag and drop to be turned off");
                Register(Registry.CurrentUser, ExcelAddIn, 3);

                BehindLicence.Click(Prompt(), "Yes");

                BehindLicence.WaitUntil(() => excel.Office.HasQuit, "Excel to quit");
                Assert.Equal(2, Registry.CurrentUser.OpenSubKey(ExcelAddIn).GetValue("LoadBehavior"));
            }
        }

        [Fact]
        public void NoClosesTheProtectedCopyAndLeavesTheAddInActive()
        {
            using (BehindLicence excel = new BehindLicence())
            {
                // Here the key exists before the open, so the prompt comes as the workbook opens.
                Register(Registry.CurrentUser, ExcelAddIn, 3);
                excel.Open(BehindLicence.NewProtectedWorkbook("secret", "127.0.0.1:1"), BehindLicence.License(BehindLicence.Key));

                BehindLicence.Click(Prompt(), "No");

                // Answering No closes the protected workbook but not Excel, and the key keeps 3.
                BehindLicence.WaitUntil(() => excel.Excel.Workbooks.Count == 0, "the protected copy to close");
                Assert.False(excel.Office.HasQuit);
                Assert.Equal(3, Registry.CurrentUser.OpenSubKey(ExcelAddIn).GetValue("LoadBehavior"));
            }
        }

        public void Dispose()
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // With false, a key that is missing is skipped instead of throwing.
                hive.DeleteSubKeyTree(ExcelAddIn, false);
                hive.DeleteSubKeyTree(WordAddIn, false);
            }
        }

        private static void Register(RegistryKey hive, string addIn, int loadBehavior)
        {
            using (RegistryKey key = hive.CreateSubKey(addIn))
            {
                key.SetValue("LoadBehavior", loadBehavior, RegistryValueKind.DWord);
            }
        }

        private static Form Prompt()
        {
            // The prompt is matched on the whole localised message text.
            return BehindLicence.WaitForForm(form => BehindLicence.Text(form) == LanguageManager.Instance()["DisableBadAddInMessage"]);
        }
    }
}
