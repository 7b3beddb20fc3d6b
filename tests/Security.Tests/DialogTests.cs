using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddInCoreAPI;
using AddInCoreAPI.BusinessLogic;
using HoGoForm;
using OfficeHost;
using Xunit;

namespace Security.Tests
{
    // With the tests that share LanguageManager's tables, which the waiting dialog's text is read from.
    [Collection(BehindLicence.Collection)]
    public class DialogTests
    {
        /// <summary>
        /// Clicks one button of a shown dialog. The confirming dialogs must answer the DialogResult
        /// DocumentManager maps to a SaveType or UnlockType; Browse, Register and Submit must leave
        /// the form open (None), since DocumentManager's own handlers decide when it hides.
        /// </summary>
        [Theory]
        [InlineData(typeof(SaveConfirmingDialog), "SaveForShareBtn", DialogResult.OK)]
        [InlineData(typeof(SaveConfirmingDialog), "SaveBtn", DialogResult.Yes)]
        [InlineData(typeof(SaveConfirmingDialog), "CancelBtn", DialogResult.Cancel)]
        [InlineData(typeof(SaveConfirmingDialog), "BrowserBtn", DialogResult.None)]
        [InlineData(typeof(DontSaveConfirmingDialog), "SaveForShareBtn", DialogResult.OK)]
        [InlineData(typeof(DontSaveConfirmingDialog), "SaveBtn", DialogResult.Yes)]
        [InlineData(typeof(DontSaveConfirmingDialog), "DontSaveBtn", DialogResult.No)]
        [InlineData(typeof(DontSaveConfirmingDialog), "CancelBtn", DialogResult.Cancel)]
        [InlineData(typeof(DontSaveConfirmingDialog), "BrowserBtn", DialogResult.None)]
        [InlineData(typeof(UnlockConfirmingDialog), "CopyBtn", DialogResult.Yes)]
        [InlineData(typeof(UnlockConfirmingDialog), "CancelBtn", DialogResult.Cancel)]
        [InlineData(typeof(UnlockConfirmingDialog), "BrowserBtn", DialogResult.None)]
        [InlineData(typeof(RegisterForm), "RegisterBtn", DialogResult.None)]
        [InlineData(typeof(SubmitPinForm), "SubmitBtn", DialogResult.None)]
        public void ButtonGivesTheResultDocumentManagerMaps(Type dialogType, string buttonName, DialogResult expected)
        {
            using (var dialog = (Form)Activator.CreateInstance(dialogType))
            {
                var button = (Button)dialogType.GetField(buttonName).GetValue(dialog);
                var clicked = DialogResult.Abort;
                dialog.Shown += (sender, e) =>
                {
                    button.PerformClick();
                    clicked = dialog.DialogResult;
                    if (clicked == DialogResult.None)
                    {
                        dialog.Close();
                    }
                };
                var shown = dialog.ShowDialog();

                Assert.Equal(expected, clicked);
                Assert.Equal(expected == DialogResult.None ? DialogResult.Cancel : expected, shown);
            }
        }

        /// <summary>
        /// The dialog that follows a hide (the e-mail form) walks Application.OpenForms as it is
        /// shown, so the waiting dialog's thread must have taken it out of that list by then.
        /// </summary>
        [Fact]
        public void HidingTheWaitingDialogReturnsOnceItHasLeftTheOpenForms()
        {
            DocumentManager manager = NewManager();
            var dialog = (WaitingDialog)WaitingDialogField.GetValue(manager);
            manager.ShowWaitingDialog(true);
            BehindLicence.WaitUntil(() => Dialogs.IsShown(dialog), "the waiting dialog to show");

            manager.ShowWaitingDialog(false);

            Assert.DoesNotContain(dialog, Dialogs.OpenForms());
        }

        /// <summary>
        /// A hide that comes while the dialog's thread makes its window, before Mono has recorded
        /// that thread, must still reach the dialog's thread, or ShowDialog goes on for good.
        /// </summary>
        [Fact]
        public void HidingTheWaitingDialogWhileItsWindowIsMadeEndsItsShowDialog()
        {
            DocumentManager manager = NewManager();
            SlowWaitingDialog dialog = new SlowWaitingDialog();
            WaitingDialogField.SetValue(manager, dialog);
            manager.ShowWaitingDialog(true);
            BehindLicence.WaitUntil(() => dialog.IsHandleCreated, "the waiting dialog's window");

            Assert.True(Task.Run(() => manager.ShowWaitingDialog(false)).Wait(10000), "the hide never returned");
            Assert.DoesNotContain(dialog, Dialogs.OpenForms());
        }

        private static readonly FieldInfo WaitingDialogField = typeof(DocumentManager).GetField("_waitingDialog", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A DocumentManager made on this thread, with the language tables its waiting dialog reads.
        /// </summary>
        private static DocumentManager NewManager()
        {
            if (!LanguageManager.Instance().isReady)
            {
                LanguageManager.Instance().Initializelanguage();
            }
            return new DocumentManager(null);
        }

        /// <summary>
        /// Takes its time over WM_CREATE, while its window exists but Mono has not yet recorded the
        /// thread that makes it.
        /// </summary>
        private sealed class SlowWaitingDialog : WaitingDialog
        {
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x0001)
                {
                    Thread.Sleep(1000);
                }
                base.WndProc(ref m);
            }
        }
    }
}
