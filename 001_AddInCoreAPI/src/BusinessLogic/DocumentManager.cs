/*
 * Opens and saves protected documents. OpenDocument licenses a document through server calls and
 * the modal email and pin forms, then queues it. OpeningWorker ticks hand its encrypted custom XML
 * part to the encrypt service, and DocumentDecryptCompleted writes the plain file to a temporary
 * path and reopens it under a new password. SaveContent prepares the key or a new revision and
 * queues the document; SavingWorker ticks hand the plain file to encryption, and
 * DocumentEncryptCompleted writes the result into the original file, sharing it as a revision when
 * asked. Timer jobs and completion handlers share _lock, and most dialogs act on the IsActive
 * document.
 */
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.NetworkService;
using AddInCoreAPI.Utility;
using HoGoForm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing;
using System.Diagnostics;
using System.Security.Permissions;
using System.Collections;
using System.Net.NetworkInformation;
using System.Runtime;
using System.ComponentModel;
using System.Reflection;
using System.Timers;


namespace AddInCoreAPI.BusinessLogic
{
    /// <summary>
    /// Only the constructor that takes the office instance gives a usable manager. The timers are
    /// created later, by the first StartWorker. Processing objects are created later still, one per
    /// opened document, by CreateDocumentProcessing inside the AppDomain for that document's type.
    /// </summary>
    public class DocumentManager : IDocumentManager
    {
        #region SavingWorker
        /// <summary>
        /// Init
        /// </summary>
		private System.Timers.Timer SavingWorker;
		/// <summary>
		/// Raises DoOpenDocumentJob on a thread-pool thread at each interval. Like SavingWorker, it
		/// stays null until the first StartWorker calls WorkerInitialize, and Shutdown stops it,
		/// unhooks its handler and disposes it.
		/// </summary>
		private System.Timers.Timer OpeningWorker;
        /// <summary>
        /// True from StartWorker until StopWorker or Shutdown. It keeps StartWorker from starting
        /// the timers twice and lets StopWorker skip timers that were never started. Shutdown
        /// clears it only inside its OpeningWorker branch, and StopWorker leaves it true if Stop
        /// throws.
        /// </summary>
        private bool isStartWorker = false;
        /// <summary>
        /// Interval in milliseconds for both timers. Only WorkerInitialize reads it, so a new value
        /// takes effect only for timers created after it is set.
        /// </summary>
        double timeElapsed = 100;
        /// <summary>
        /// Both timers fire every 100 ms. A tick that arrives while _lock is held is dropped, so
        /// waiting ticks do not take up the pool threads the job holding the lock may need.
        /// </summary>
        private void WorkerInitialize()
        {
			// System.Timers.Timer defaults to AutoReset, so each timer keeps firing until it is
			// stopped. Nothing fires until StartWorker calls Start.
			SavingWorker = new System.Timers.Timer(timeElapsed);
            SavingWorker.Elapsed += new ElapsedEventHandler(DoSaveDocumentJob);
            OpeningWorker = new System.Timers.Timer(timeElapsed);
            OpeningWorker.Elapsed += new ElapsedEventHandler(DoOpenDocumentJob);
        }

		/// <summary>
		/// Timer handler for saving. It returns at once when _lock is busy, so that tick is skipped
		/// rather than queued, and the next tick one interval later tries again. Exceptions from
		/// the job are logged here and do not reach the timer.
		/// </summary>
		private void DoSaveDocumentJob(object sender, ElapsedEventArgs e)
        {
            // TryEnter with no timeout never waits. It succeeds only if no thread holds _lock, or
            // if this thread already holds it.
            if (!Monitor.TryEnter(_lock))
            {
                return;
            }
        	try
            {
                // SaveDocumentDowork takes lock(_lock) again on this same thread. Monitor is
                // re-entrant, so the nested lock succeeds, and the finally below releases only
                // this outer entry.
                SaveDocumentDowork();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentWorker_DoWork Exception ", ex);
            }
            finally
            {
                // Exit runs only after a successful TryEnter, because the early return above skips
                // the try block, so the lock count stays balanced.
                Monitor.Exit(_lock);
            }
        }

		/// <summary>
		/// Timer handler for opening, built like DoSaveDocumentJob. Both handlers share _lock with
		/// the decrypt and encrypt completion handlers, so an open tick is skipped while a save job
		/// or a completion handler on another thread holds it.
		/// </summary>
		private void DoOpenDocumentJob(object sender, ElapsedEventArgs e)
        {
            if (!Monitor.TryEnter(_lock))
            {
                return;
            }
			try
            {
                OpenDocumentDowork();
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentWorker_DoWork Exception ", ex);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Can be called more than once. The timers are created if either is missing, and they are
        /// started only while isStartWorker is false. Work begins at the first tick, one interval
        /// after Start.
        /// </summary>
        public void StartWorker()
        {
            if (SavingWorker == null || OpeningWorker == null)
            {
                WorkerInitialize();
            }

            if (!isStartWorker)
            {
                SavingWorker.Start();
                OpeningWorker.Start();
                isStartWorker = true;
            }
        }

        /// <summary>
        /// Stops the ticks but keeps both timers and their handlers, so a later StartWorker resumes
        /// with the same objects. A tick that is already running goes on to its end.
        /// </summary>
        public void StopWorker()
        {
            if (isStartWorker)
            {
                try
                {
                    SavingWorker.Stop();
					OpeningWorker.Stop();
                    isStartWorker = false;
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("StopWorker stop exeption", ex);
                }
            }
        }

        /// <summary>
        /// Tears down for one document type. Any timers that exist are stopped, unhooked and
        /// disposed, but only the AppDomain that matches type is unloaded:
        /// Shutdown(DocumentType.Excel) leaves the Word and PowerPoint domains loaded. An exception
        /// outside the inner unload block is logged and skips the remaining steps.
        /// </summary>
        public void Shutdown(DocumentType type)
        {
            try
            {
                if (SavingWorker != null)
                {
                    SavingWorker.Stop();
					// Removing the handler before Dispose leaves the disposed timer with no
					// delegate pointing back at this manager.
					SavingWorker.Elapsed -= DoSaveDocumentJob;
					SavingWorker.Dispose();
                }
				if (OpeningWorker != null)
                {
                    OpeningWorker.Stop();
					OpeningWorker.Elapsed -= DoOpenDocumentJob;
					OpeningWorker.Dispose();
                    isStartWorker = false;
                }

                //Unload AppDomain
                try
                {
                    // AppDomain.Unload throws when it cannot unload a domain. The empty catch
                    // swallows that, so the later steps still run. Processing objects that were
                    // created in an unloaded domain can no longer be called.
                    if (type == DocumentType.Word && appWordDomain != null)
                    {
                        AppDomain.Unload(appWordDomain);
                    }

                    if (type == DocumentType.Excel && appExcelDomain != null)
                    {
                        AppDomain.Unload(appExcelDomain);
                    }

                    if (type == DocumentType.PowerPoint && appPowerPointDomain != null)
                    {
                        AppDomain.Unload(appPowerPointDomain);
                    }
					
                }
                catch { }

                // The steps below run whether or not an unload threw. Block capture stops with
                // false passed on, the processing list is emptied, and the TCP port helper is shut
                // down.
                Logging.Instance.Info(" ****** Unload AppDomain ****** => OK");

                //close Clipboard
                CaptureBlock.StopBlockCapture(false);

                //Close all document open processing
                _originalDocumentProcessings.Clear();

                //close TCPPorts
                AddInCoreAPI.Utility.TCPPortInfo.Instance().Shutdown();

                Logging.Instance.Info(" ****** Shutdown document worker ****** => OK");
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("Shutdown DocumentManager exeption", ex);
            }
        }
        #endregion

        #region Fields

        /// <summary>
        /// Serialises the two timer jobs, OpenDocumentDowork, SaveDocumentDowork and both
        /// completion handlers. The timer jobs only try for it, while the completion handlers wait
        /// for it, so a finished encryption or decryption is handled once the current job is done.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Held for the whole of ConfirmSavingType, including its modal dialog, so a second caller
        /// waits until the first choice has been made.
        /// </summary>
        private readonly object _lockConfirmSavingType = new object();
        /// <summary>
        /// The documents this manager knows. OpenDocument adds them; they leave on failed
        /// licensing, on cancel, in CloseDocument and in RemoveOpeningDocument. OpenDocument and
        /// ActiveDocument clear IsActive on every entry before setting one, and most dialog
        /// handlers, licensing steps and ribbon rules act on whichever entry has IsActive set.
        /// Depending on the method, lookups use FullPath for the original file or ContentPath for
        /// the decrypted working file.
        /// </summary>
        private List<IDocumentModel> _openingDocumentList;
        /// <summary>
        /// Documents waiting for decryption. OpenDocument adds a document only after licensing
        /// succeeds, OpenUnlockDocument adds unlock copies, OpenDocumentDowork takes one per tick,
        /// and CloseBookendDocument empties the queue.
        /// </summary>
        private Queue<IDocumentModel> _openQueue;
        /// <summary>
        /// Documents waiting to be read and encrypted. SaveContent adds them, and
        /// SaveDocumentDowork takes one per tick, but only while no background save or upload is
        /// running.
        /// </summary>
        private Queue<IDocumentModel> _saveQueue;

        /// <summary>
        /// Runs decryption and encryption. Results come back through its DecryptCompleted and
        /// EncryptCompleted events, which the constructor hooks.
        /// </summary>
        private IEncryptServiceManager _encryptServiceManager;
        private IWebServiceManager _webServiceManager;
        /// <summary>
        /// Shared progress dialog. ShowWaitingDialog shows and hides it, and many server and save
        /// steps hide it around their message boxes and show it again afterwards.
        /// </summary>
        private WaitingDialog _waitingDialog;
        private RegisterForm _registerEmailForm;
        private SubmitPinForm _submitPinCodeForm;
        /// <summary>
        /// The latest successful check-code reply, holding the email that was entered.
        /// ShowRegisterEmailForm clears it before each show and GetCheckCode sets it only on
        /// success, so a non-null value after the modal register form returns means the email step
        /// passed. SubmitPinCodeBtn_Click reads its email.
        /// </summary>
        private CheckCodeResponse _currentCheckCodeReponse;
        /// <summary>
        /// Processing objects for open protected documents, each created in the AppDomain for its
        /// type. GetDocumentProcessing finds them by FullPath, which is the original file path, not
        /// the decrypted ContentPath.
        /// </summary>
        private List<IDocumentProcessing> _originalDocumentProcessings;
        /// <summary>
        /// The path boxes of the save dialogs keep their text after each showing. SaveContent and
        /// GetCurrentSavePathFromDialog read whatever text the last dialog left there.
        /// </summary>
        private SaveConfirmingDialog _saveConfirmingDialog;
        private DontSaveConfirmingDialog _dontSaveConfirmingDialog;
        private UnlockConfirmingDialog _unlockConfirmingDialog;

        /// <summary>
        /// Set by SaveForShare while a revision is uploaded and distributed.
        /// IsSavingOrUploadBackground reports it, so SaveDocumentDowork does not start another save
        /// in the meantime.
        /// </summary>
        private bool _isUploadDocumentBackground = false;
        /// <summary>
        /// Set by SaveForPrivate while it writes the original file, and cleared on both success and
        /// failure. It is the second gate that SaveDocumentDowork checks.
        /// </summary>
        private bool _isSavingBackground = false;

        #endregion

        #region Objects for locking

        /// <summary>
        /// Static, so every instance shares it. The waiting dialog's show task holds it for as long
        /// as ShowDialog runs, and the hide path enters and leaves it only to wait for that task to
        /// finish.
        /// </summary>
        private static readonly object _lockWaitingDialog = new object();

        /// <summary>
        /// Taken on the dialog's own thread, inside the hide delegate, around clearing IsVisible
        /// and calling Hide.
        /// </summary>
        private static readonly object _lockHideDialog = new object();
        /// <summary>
        /// Turns the IsVisible check and the Invoke in the hide path into one step per caller, so
        /// two hides cannot both pass the check.
        /// </summary>
        private static readonly object _invokelockHideDialog = new object();

        private static readonly object _lockShowRegisterDialog = new object();

        /// <summary>
        /// Taken inside the register form's hide delegate, around clearing IsVisible and hiding the
        /// form.
        /// </summary>
        private static readonly object _lockHideRegisterDialog = new object();

        /// <summary>
        /// DecryptComplete holds this for its whole body; its only caller already holds _lock.
        /// </summary>
        private static readonly object _lockDecryptComplete = new object();
        /// <summary>
        /// EncryptComplete holds this for its whole body, inside the _lock that
        /// DocumentEncryptCompleted takes.
        /// </summary>
        private static readonly object _lockEncryptComplete = new object();
        #endregion

        #region AppDomain
        /// <summary>
        /// One AppDomain per document type, created by SetUpAppDomain in the constructor.
        /// CreateDocumentProcessing makes that type's processing objects inside it, and Shutdown
        /// unloads only the domain of the type it is given.
        /// </summary>
        private AppDomain appWordDomain;
        private AppDomain appExcelDomain;
        private AppDomain appPowerPointDomain;
        #endregion

        #region initializeComponent

        /// <summary>
        /// Creates an empty shell. Lists, queues, services, dialogs and AppDomains are all left
        /// null, so only the constructor that takes the office instance gives a manager the
        /// document methods can use.
        /// </summary>
        public DocumentManager()
        {
        }
      
        /// <summary>
        /// Sets up state in dependency order: collections and services first, then the completion
        /// events, then the dialogs with their button handlers, then OfficeInstance and the three
        /// AppDomains. No timers are created here; StartWorker must be called before anything
        /// queued is processed.
        /// </summary>
        public DocumentManager(IBookEndOffice officeInstance)
        {
            _openingDocumentList = new List<IDocumentModel>();
            _openQueue = new Queue<IDocumentModel>();
            _saveQueue = new Queue<IDocumentModel>();

            _encryptServiceManager = new EncryptServiceManager();
            _webServiceManager = new WebServiceManager();
            _originalDocumentProcessings = new List<IDocumentProcessing>();

            // These events take each job to its second half. Decryption ends in
            // DocumentDecryptCompleted, which opens the plain file, and encryption ends in
            // DocumentEncryptCompleted, which stores the result or shares it.
            _encryptServiceManager.DecryptCompleted += new DecryptEncryptCompletedHanlder(DocumentDecryptCompleted);
            _encryptServiceManager.EncryptCompleted += new DecryptEncryptCompletedHanlder(DocumentEncryptCompleted);

            _waitingDialog = new WaitingDialog();
            _registerEmailForm = new RegisterForm();
            // The register and pin forms do no work of their own. Their buttons call back into
            // this manager, which runs the server requests and hides the form when a step
            // succeeds, and that hide ends the modal ShowDialog the licensing code is waiting on.
            _registerEmailForm.RegisterBtn.Click += new EventHandler(this.SubmitRegisterEmailBtn_Click);
            _registerEmailForm.CancelBtn.Click += new EventHandler(this.CancelRegisterEmailBtn_Click);
            
            _submitPinCodeForm = new SubmitPinForm();
            _submitPinCodeForm.SubmitBtn.Click += new EventHandler(this.SubmitPinCodeBtn_Click);
            _submitPinCodeForm.CancelBtn.Click += new EventHandler(this.CancelPinCodeBtn_Click);
            _submitPinCodeForm.BackBtn.Click += new EventHandler(this.BackPinCodeBtn_Click);
            
            _saveConfirmingDialog = new SaveConfirmingDialog();
            _saveConfirmingDialog.BrowserBtn.Click += new EventHandler(this.BrowserBtn_Click);
            _dontSaveConfirmingDialog = new DontSaveConfirmingDialog();
            _dontSaveConfirmingDialog.BrowserBtn.Click += new EventHandler(this.BrowserDontBtn_Click);
            OfficeInstance = officeInstance;
            // Creates the Word, Excel and PowerPoint domains at once, so CreateDocumentProcessing
            // can use them for any document until Shutdown unloads one.
            SetUpAppDomain();

            _unlockConfirmingDialog = new UnlockConfirmingDialog();
            _unlockConfirmingDialog.BrowserBtn.Click += new EventHandler(this.BrowserUnlockBtn_Click);

        }
        #endregion
        #region IDocumentManager
        /// <summary>
        /// Gateway to the host application. Opening, closing, saving, passwords, captions, custom
        /// XML reads and the stored license setting all go through it.
        /// </summary>
        public IBookEndOffice OfficeInstance { get; set; }

        /// <summary>
        /// Removes the first entry whose original FullPath equals fullPath. An empty string also
        /// clears the whole list, so RemoveOpeningDocument("") forgets every open document.
        /// </summary>
        public void RemoveOpeningDocument(string fullPath)
        {
            Logging.Instance.Info("****** Begin Debug DocumentManager_RemoveOpeningDocument - fullPath=" + fullPath);
			IDocumentModel document = _openingDocumentList.Find(doc => doc.FullPath.Equals(fullPath));
			if(document != null){
				_openingDocumentList.Remove(document);
			}
			
			if("".Equals(fullPath) && _openingDocumentList.Count > 0){
				_openingDocumentList.Clear();
			}
            Logging.Instance.Info("****** End Debug DocumentManager_RemoveOpeningDocument");
		}

        /// <summary>
        /// Returns the first listed document whose metadata ContentId matches, or null when none
        /// does.
        /// </summary>
        public IDocumentModel GetDocument(string contentId)
        {
            return _openingDocumentList.Find(doc => doc.MetaData.ContentId.Equals(contentId));
        }

        /// <summary>
        /// Only PowerPoint documents are counted. The name reported is the file name of the
        /// decrypted working file, that is, the last part of its temporary ContentPath. The result
        /// is empty when the list is missing or holds no PowerPoint entry.
        /// </summary>
        public List<string> GetListNameOpen()
        {
            List<string> lstResult = new List<string>();
            if (_openingDocumentList != null)
            {
                foreach (IDocumentModel openDoc in _openingDocumentList)
                {
                    if (openDoc.Type == DocumentType.PowerPoint)
                    {
                        lstResult.Add(Path.GetFileName(openDoc.ContentPath));
                    }
                }
            }

            return lstResult;
        }

        /// <summary>
        /// Returns the first listed document whose decrypted working path matches, or null.
        /// </summary>
        public IDocumentModel GetDocumentByPath(string contentPath)
        {
            return _openingDocumentList.Find(doc => doc.ContentPath.Equals(contentPath));
        }

        /// <summary>
        /// True only when the settings hold a logo entry for this owner; a null logo list counts as
        /// not found.
        /// </summary>
        private bool CheckOwnerIdDocument(string ownerId)
        {
            if (ReadWriteSettingsXML.Instance.ListLogoCaldeLiaInfor != null && ReadWriteSettingsXML.Instance.ListLogoCaldeLiaInfor.Exists(t => t._ownerId.Equals(ownerId)))
            { return true; }
            return false;
        }

        /// <summary>
        /// Open a unlocked document
        /// </summary>
        /// <param name="documentModel"></param>
        /// <param name="unlockPath"></param>
        public void OpenUnlockDocument(IDocumentModel documentModel, string fullPath, string unlockPath)
        {
            // Validates unlockPath and queues a copy of the document for decryption to that path
            // instead of opening it. Each failed check shows a message and returns with nothing
            // queued. The copy is not added to _openingDocumentList, but it keeps the original
            // FullPath, so DocumentDecryptCompleted still finds the open original by that path and
            // passes the copy on to DecryptComplete.
            if (documentModel != null)
            {
                // Writing the unlocked copy over the protected original is refused. The comparison
                // uses the path as given, before IsValidFilename normalises it.
                if (fullPath.Equals(unlockPath))
                {
                    MessageBox.Show(LanguageManager.Instance()["FileNameOpened"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                    return;
                }
                // IsValidFilename may rewrite unlockPath into its trimmed form, and every later
                // check and the queued ContentPath use that form. For example, C:\ docs \a.docx
                // becomes C:\docs\a.docx.
                if (!IsValidFilename(ref unlockPath))
                {
                    MessageBox.Show(LanguageManager.Instance()["WrongFormatPath"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                    return;
                }

                // DirectoryInfo is used only to split the path into name and extension. A last
                // part with no dot gives an empty Extension, and the path is rejected.
                DirectoryInfo directoryInfo = new DirectoryInfo(unlockPath);
                if (directoryInfo.Extension == string.Empty)
                {
                    MessageBox.Show(LanguageManager.Instance()["FileNameBlank"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                    return;
                }
                // An existing target only needs the user's consent to be overwritten. The
                // blank-name, folder, permission and extension checks below run only for a new
                // file.
                if (File.Exists(unlockPath))
                {
                    if (MessageBox.Show(LanguageManager.Instance()["ConifrmSaveFileMessage"],
                            LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        return;
                    }
                }
                else
                {
                    // Rejects a name that is nothing but the extension. For .docx, Name and
                    // Extension are both .docx, the replace leaves an empty string, and the
                    // blank-name message is shown.
                    if (directoryInfo.Name.Replace(directoryInfo.Extension, "").Trim() == string.Empty)
                    {
                        MessageBox.Show(LanguageManager.Instance()["FileNameBlank"],
                                LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    }

                    //Check PermissionToCreate
                    try
                    {
                        // The folder is the full path with the file name removed, so
                        // C:\docs\a.docx gives C:\docs\. A missing folder is created, with any
                        // missing parents, before the write probe runs.
                        string unlockFolder = directoryInfo.FullName.Replace(directoryInfo.Name, "");
                        DirectoryInfo dirInfo = new DirectoryInfo(unlockFolder);
                        if (!dirInfo.Exists)
                        {
                            dirInfo.Create();
                        }

                        // HasWritePermissionOnDir writes a probe file in the folder and deletes
                        // it. A refusal there, or any exception while creating the folder, shows
                        // the same no-permission message.
                        if (!HasWritePermissionOnDir(unlockFolder))
                        {
                            MessageBox.Show(LanguageManager.Instance()["DontPermissionToCreate"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Instance.Error("****** DocumentManager_OpenUnlockDocument unlockPath=" + unlockPath, ex);
                        MessageBox.Show(LanguageManager.Instance()["DontPermissionToCreate"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    }


                    // Extensions are compared case-sensitively and must match the type exactly:
                    // .docx for Word, .xlsx for Excel and .pptx for PowerPoint. A target named
                    // A.DOCX is therefore rejected.
                    if (documentModel.Type == DocumentType.Word && directoryInfo.Extension != ".docx")
                    {
                        MessageBox.Show(LanguageManager.Instance()["MessageExtentionWord"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    }

                    if (documentModel.Type == DocumentType.Excel && directoryInfo.Extension != ".xlsx")
                    {
                        MessageBox.Show(LanguageManager.Instance()["MessageExtentionExcel"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    }

                    if (documentModel.Type == DocumentType.PowerPoint && directoryInfo.Extension != ".pptx")
                    {
                        MessageBox.Show(LanguageManager.Instance()["MessageExtentionPPTX"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    }
                }
                // The copy carries the source's MetaData and its UnlockedData, which holds the
                // encrypted bytes kept from the first decryption. It is marked IsUnlock, so
                // OpenDocumentDowork and DecryptComplete take the unlock branch. IsActive stays
                // false, so dialogs and ribbon rules keep acting on the open document.
                IDocumentModel document = new DocumentModel()
                {
                    Name = documentModel.Name,
                    FullPath = fullPath,
                    IsActive = false,
                    Status = StatusDocument.Waiting,
                    Type = documentModel.Type,
                    MetaData = documentModel.MetaData,
                    ContentPath = unlockPath,
                    IsUnlock = true,
                    UnlockedData = documentModel.UnlockedData
                };
				Logging.Instance.Debug("PPTX AddQueueOpenDocument unlock : " + unlockPath);
                // No license check runs here; the copy relies on the license already granted to
                // the open document.
                _openQueue.Enqueue(document);
				Logging.Instance.Debug("_openQueue.Count : " + _openQueue.Count + "|isUnlock=" + document.IsUnlock);
               
            }
        }

        /// <summary>
        /// Open a protected document
        /// </summary>
        public void OpenDocument(IDocumentMetaData documentMetaData, string name, string fullPath, bool isActive, DocumentType type)
        {
            // Registers a newly opened protected document, refreshes the owner's logo, obtains a
            // license, and queues the document for decryption only if licensing succeeds. The
            // document is added to the list, and every other entry loses IsActive, before
            // licensing starts. This order matters because RegisterUserAndLicense and the dialog
            // button handlers find the document through IsActive.
            IDocumentModel document = new DocumentModel()
            {
                Name = name,
                FullPath = fullPath,
                IsActive = isActive,
                Status = StatusDocument.Waiting,
                Type = type,
                MetaData = documentMetaData
            };
            Logging.Instance.Info("****** Begin Debug DocumentManager_OpenDocument");

            // Loads the owner's stored logo settings first. With no stored entry for the owner,
            // the logo is fetched from the server and applied only if that succeeds. With an entry
            // but no stored license setting, ChangeLogoImageOfForms applies it; otherwise
            // ChangeLogoImageLogoOfWaitingForm does.
            ReadWriteSettingsXML.Instance.ReadCurrentLogoSettingsXML(document.MetaData.OwnerId);
            bool isOwnerExisted = CheckOwnerIdDocument(document.MetaData.OwnerId);
            if (ReadWriteSettingsXML.Instance.ListLogoCaldeLiaInfor == null || !isOwnerExisted)
            {
                if (WriteLogoBase64InXML(document))
                {
                    ChangeLogoImageOfForms();
                }
            }
            else if (ReadWriteSettingsXML.Instance._licenseInfoSetting == null)
            {
                ChangeLogoImageOfForms();
            }
            else
            {
                ChangeLogoImageLogoOfWaitingForm();
            }

            // Clearing every IsActive before the add means the new document is the only one that
            // can be active, and it is active only if isActive was true.
            _openingDocumentList.ForEach(doc => doc.IsActive = false);
            _openingDocumentList.Add(document);

            // RegisterUserAndLicense may show modal dialogs, and it returns only when the user has
            // finished or cancelled.
            if (RegisterUserAndLicense(document.MetaData.ContentId))
            {
                Logging.Instance.Info("Enqueue document");
                _openQueue.Enqueue(document);
            }
            else
            {
                Logging.Instance.Info("Authentication Remove Queue " + fullPath);
                // A document that failed licensing never reaches the queue, so no decryption
                // starts for it.
                _openingDocumentList.Remove(document);
            }
            Logging.Instance.Info("****** End Debug DocumentManager_OpenDocument ***** ");
        }

        /// <summary>
        /// Close document
        /// </summary>
        public void CloseDocument(string fullPath)
        {
            // Closes a document by its decrypted working path. The model is found by ContentPath,
            // but its processing object is found by the original FullPath; that object is closed,
            // removed and disposed before the model leaves the list. A null, empty or unknown path
            // does nothing.
            if (!string.IsNullOrEmpty(fullPath))
            {
                Logging.Instance.Info("****** Begin Debug DocumentManager_CloseDocument ***** ");
                IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
                if (document != null)
                {
                    IDocumentProcessing orgDocumentProcessing = GetDocumentProcessing(document.FullPath);
                    if (orgDocumentProcessing != null)
                    {
                        orgDocumentProcessing.CloseDocument();
                        _originalDocumentProcessings.Remove(orgDocumentProcessing);
                        orgDocumentProcessing.Dispose();
                    }
                    _openingDocumentList.Remove(document);
                }
                Logging.Instance.Info("****** End Debug DocumentManager_CloseDocument ***** ");
            }
        }

        /// <summary>
        /// Activate document
        /// </summary>
        public void ActiveDocument(string fullPath)
        {
            // Makes the document with this original path the only active one and matches the
            // waiting dialog to its state. The dialog is shown while the document is still queued
            // or decrypting and hidden otherwise, for example once the document reaches Opening.
            if (!string.IsNullOrEmpty(fullPath))
            {
                Logging.Instance.Info("****** Begin Debug DocumentManager_AvtiveDocument ***** ");
                IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.FullPath));
                if (document != null)
                {
                    _openingDocumentList.ForEach(doc => doc.IsActive = false);
                    document.IsActive = true;
                    if (document.Status == StatusDocument.Decrypting || document.Status == StatusDocument.Waiting)
                    {
                        ShowWaitingDialog(true);
                    }
                    else
                    {
                        ShowWaitingDialog(false);
                    }
                }
                Logging.Instance.Info("****** End Debug DocumentManager_AvtiveDocument ***** ");
            }
        }

        /// <summary>
        /// Get original document path from content path
        /// </summary>
        public string GetOriginalDocumentPath(string fullPath)
        {
            // Maps a decrypted working path back to the original file path. An empty or unknown
            // path gives an empty string.
            string originalPath = string.Empty;
            if (!string.IsNullOrEmpty(fullPath))
            {
                Logging.Instance.Info("****** Begin Debug DocumentManager_GetOriginalDocumentPath ***** \n Path=" + fullPath);
                IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
                if (document != null)
                {
                    originalPath = document.FullPath;
                }
                Logging.Instance.Info("****** End Debug DocumentManager_GetOriginalDocumentPath ***** ");
            }
            return originalPath;
        }

        /// <summary>
        /// Runs the modal registration dialogs until the user gets a license, cancels, or stops
        /// going back. The register form comes first; when it closes with a check code, the pin
        /// form follows. Back on the pin form reopens the register form, and the loop repeats.
        /// </summary>
        private void ShowRegisterUserAndLiceseDialog(string contentId, ref IDocumentModel document)
        {
            if (contentId != null && document != null)
            {
                Logging.Instance.Info("*** Start DEBUG ShowRegisterUserAndLiceseDialog **** \n Document=" + document.FullPath);
                // Blocks until the register form is hidden. GetCheckCode hides it only after a
                // successful check-code reply, and the cancel handler hides it too, so a null
                // reply afterwards means the email step did not succeed.
                ShowRegisterEmailForm(true, contentId);

                if (_currentCheckCodeReponse != null)
                {
                    string checkCode = _currentCheckCodeReponse.CheckCodeModel.CheckCode;

                    //Show submit pincode form
                    ShowSubmitPinCodeForm(true, checkCode, contentId);

                    //Check pincode form step back
                    bool isBackSubmitPinCode = _submitPinCodeForm.IsBack;
                    // IsBack is true only if the pin form was closed with Back; Submit and Cancel
                    // set it false. While the register form keeps returning without a check code
                    // and the active document is not cancelled, the loop opens the register form
                    // again.
                    while (isBackSubmitPinCode)
                    {
                        ShowRegisterEmailForm(true, contentId);
                        if (_currentCheckCodeReponse != null)
                        {
                            checkCode = _currentCheckCodeReponse.CheckCodeModel.CheckCode;
                            //Show submit pincode form
                            ShowSubmitPinCodeForm(true, checkCode, contentId);
                            isBackSubmitPinCode = _submitPinCodeForm.IsBack;
                        }
                        else
                        {
                            // The ref parameter is reassigned to the active document. The caller's
                            // variable then refers to that document, not necessarily the one it
                            // passed in; with none active (Cancel removes it) it keeps the one passed in.
                            document = _openingDocumentList.Find(doc => doc.IsActive) ?? document;
                            if (document != null && document.Status == StatusDocument.Cancel)
                            {
                                isBackSubmitPinCode = false;
                            }
                        }
                    }
                }

                Logging.Instance.Info("*** End DEBUG ShowRegisterUserAndLiceseDialog **** \n Document=" + document.FullPath);
            }
        }

        /// <summary>
        /// Update license of existing document
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="contentId"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private int UpdateLicenseOfDocumentExisted(string host, string userID, string contentId, string ownerId)
        {
            // Turns CheckLicense's result for a known user into a code: 0 valid, 1 expired, 3 when
            // the offline period has run out and the server gave no reply, and 2 for any other
            // status after a new license has been requested by user id. For example, a license
            // missing locally gives NotExistLicense, a request, and 2. Code 2 does not say whether
            // the request stored anything, so callers read the stored list again.
            LicenseStatus status = CheckLicense(host, userID, contentId, ownerId);
            if (status != LicenseStatus.ValidLicense)
            {
                if (status == LicenseStatus.ExpiredLicense)
                {
                    return 1;
                }
                else if (status == LicenseStatus.CannotInternetExpireOffline)
                {
                    return 3;
                }
                // Update New License
                ShowWaitingDialog(true);
                Logging.Instance.Warn("GetLicenseByUserId " + userID);

                GetLicenseByUserId(host, userID, contentId, ownerId);

                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Register Email or Check License
        /// </summary>
        /// <param name="contentId"></param>
        /// <returns></returns>
        private bool RegisterUserAndLicense(string contentId)
        {
            // Decides whether the document with this content id may open. With no stored license
            // directory, the register dialogs run at once. Otherwise a stored license for the
            // content is refreshed from the server; if there is none, or it has expired, each
            // distinct stored user id is tried against the server for this content. Every path
            // that does not return early ends in a final local check of the stored license. The
            // early returns are connection errors, refusals and expiry messages.
            bool result = false;
            IDocumentModel document;

            List<string> userIdList = new List<string>();

            // A null directory means no license has been stored yet, which is the path taken on
            // first use.
            DocumentLicenseDirectory lstLicenses = GetLicenseList();
            if (lstLicenses == null)
            {
                #region Logic check license999

                Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => Check lstLicenses is null");

                document = _openingDocumentList.Find(doc => doc.IsActive);

                ShowWaitingDialog(false);
                Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => ShowRegister dialog for registering email");
                // document is passed by ref and may come back as a different object. It is looked
                // up again afterwards because the dialogs may have removed the active entry.
                ShowRegisterUserAndLiceseDialog(contentId, ref document);

                document = _openingDocumentList.Find(doc => doc.IsActive);
                #endregion

            }
            else
            {
                #region Logic check license
                document = _openingDocumentList.Find(doc => doc.IsActive);

                // The server host and owner id used by every request below come from the active
                // document's metadata, not from contentId.
                if (document != null)
                {
                    string host = document.MetaData.FullBookendServerHost;
                    string ownerId = document.MetaData.OwnerId;
                    DocumentLicense documentLicenseExisted = lstLicenses.DocumentLicenseList.Find(t => t.ContentId.Equals(contentId));
                    int resultOfUpdateLicense = 0;
                    if (documentLicenseExisted != null)
                    {
                        // Update customer license by documentLicense.UserID
                        ShowWaitingDialog(true);
                        Logging.Instance.Warn("UpdateLicenseOfDocumentExisted documentLicenseExisted.UserID=" + documentLicenseExisted.UserID);
                        // Refreshes the stored license through the server. Code 3 means the
                        // license expired offline and the server could not be reached, which ends
                        // licensing with a connection error. The list is then read again, so later
                        // steps see what the refresh saved or removed.
                        resultOfUpdateLicense = UpdateLicenseOfDocumentExisted(host, documentLicenseExisted.UserID, contentId, ownerId);
                        if (resultOfUpdateLicense == 3)
                        {
                            ShowWaitingDialog(false);
                            MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                            return false;
                        }
                        lstLicenses = GetLicenseList();
                        ShowWaitingDialog(false);
                    }
                    else
                    {
                        Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => check documentLicenseExisted=NULL");
                    }


                    // Entered when no license is stored for this content, or when the stored one
                    // has expired (code 1).
                    if (documentLicenseExisted == null || resultOfUpdateLicense == 1)
                    {
                        Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => not register or expire license");
                        RegisterDocumentStatus registerStatus = RegisterDocumentStatus.ValidDocument;
                        RegisterDocumentStatus licenseStatus = RegisterDocumentStatus.ValidDocument;
                        // Every user id that holds any stored license is tried once, duplicates
                        // removed, in list order.
                        userIdList = lstLicenses.DocumentLicenseList.Select(p => p.UserID).ToList();
                        userIdList = userIdList.Distinct().ToList();
                        foreach (string userId in userIdList)
                        {
                            // Check Email in DB Server
                            string checkEmailStatus = CheckEmailOfDocumentExisted(host, userId, contentId, ownerId);
                            // The first user the server accepts with 42000 ends the loop after
                            // that user's license has been fetched and stored. 42016 records that
                            // a user is not registered and 42022 that a license expired, and the
                            // loop moves on to the next user. An empty result means no usable
                            // reply and ends with a connection error; any other status ends with
                            // the expired-document message.
                            if (checkEmailStatus == "42000")
                            {
                                UpdateLicenseOfDocumentExisted(host, userId, contentId, ownerId);
                                registerStatus = RegisterDocumentStatus.ValidDocument;
                                licenseStatus = RegisterDocumentStatus.ValidDocument;
                                break;
                            }
                            if (checkEmailStatus == "42016")
                            {
                                registerStatus = RegisterDocumentStatus.NotRegister;
                                continue;
                            }
                            if (checkEmailStatus == "42022")
                            {
                                licenseStatus = RegisterDocumentStatus.ExpiredLicense;
                                continue;
                            }
                            if (checkEmailStatus == String.Empty)
                            {
                                ShowWaitingDialog(false);
                                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                                LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                                return false;
                            }
                            ShowWaitingDialog(false);
                            MessageBox.Show(LanguageManager.Instance()["DocumentExpiredMessage"],
                                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                            return false;
                        }

                        // Reached unless some user came back with the expired status. An expired
                        // refresh (code 1) ends here with the expired message. Otherwise, when no
                        // license is stored for the content, the register dialogs run unless the
                        // document was cancelled; when one is stored, that license is removed and
                        // the expired message ends licensing.
                        if (licenseStatus == RegisterDocumentStatus.ValidDocument)
                        {
                            DocumentLicenseDirectory lstLicensesDocument2 = GetLicenseList();
                            DocumentLicense documentLicense2 = new DocumentLicense();
                            if (lstLicensesDocument2 != null)
                            {
                                documentLicense2 = lstLicensesDocument2.DocumentLicenseList.Find(license => contentId.Equals(license.ContentId));
                            }

                            if (resultOfUpdateLicense == 1)
                            {
                                ShowWaitingDialog(false);
                                MessageBox.Show(LanguageManager.Instance()["LicenseExpiredMessage"],
                                           LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                                return false;
                            }

                            if (documentLicense2 == null || documentLicense2.ContentId == null)
                            {
                                Logging.Instance.Info("*** Debug RegisterUserAndLicense => documentLicense == null || documentLicense.ContentId == null");
                                if (document.Status != StatusDocument.Cancel)
                                {
                                    Logging.Instance.Info("*** Debug RegisterUserAndLicense **** \n Checking document Expire License document=" + document.FullPath);
                                    ShowRegisterUserAndLiceseDialog(contentId, ref document);
                                }
                            }
                            else
                            {
                                ShowWaitingDialog(false);
                                RemoveLicenseExpire(documentLicense2);
                                MessageBox.Show(LanguageManager.Instance()["LicenseExpiredMessage"],
                                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                                return false;
                            }
                        }
                        else if (registerStatus == RegisterDocumentStatus.NotRegister)
                        {
                            // A user was reported as not registered. The user may register another
                            // email, which clears the email box and opens the register dialogs
                            // again; declining ends licensing.
                            ShowWaitingDialog(false);
                            if (MessageBox.Show(LanguageManager.Instance()["ConifrmChangeEmailMessage"],
                                LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                _registerEmailForm.EmailAddressTxt.Text = string.Empty;
                                _registerEmailForm.EmailAddressTxt.Focus();
                                ChangeLogoImageOfForms();

                                ShowRegisterUserAndLiceseDialog(contentId, ref document);
                            }
                            else
                            {
                                Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => Cancel ConifrmChangeEmailMessage");
                                return false;
                            }
                        }

                    }
                    else
                    {
                        Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => check documentLicenseExisted=" + documentLicenseExisted);
                    }
                }
                else
                {
                    Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => Open Document is NULL");
                }
            }
                #endregion

                // The final decision reads only stored data, because a null host keeps
                // CheckLicense off the server. Valid and offline-expired licenses both allow
                // opening: a license whose offline date passed yesterday but whose expiry is next
                // year gives ExpiredOffline and still opens.
                LicenseStatus licenseStatusAgain = CheckLicense(null, null, contentId, null);
                Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => Check licenseStatusAgain=" + licenseStatusAgain);
                if (licenseStatusAgain == LicenseStatus.ValidLicense || licenseStatusAgain == LicenseStatus.ExpiredOffline)
                {
                    result = true;
                    if (document != null)
                    {
                        DocumentLicenseDirectory checkLicense = GetLicenseList();
                        if (checkLicense != null && checkLicense.DocumentLicenseList != null)
                        {
                            DocumentLicense checkDocumentLicense = checkLicense.DocumentLicenseList.Find(license => contentId.Equals(license.ContentId));
                            DocumentLicense documentLicense = checkLicense.DocumentLicenseList.Find(license => contentId.Equals(license.ContentId));

                            // The document takes the stored license, and that license's key
                            // becomes the document's decryption key.
                            document.License = documentLicense;
                            document.MetaData.AESKeyForDecrypt = documentLicense.Key;

							
                        }
                    }
                }
				else
                {
                    Logging.Instance.Info(" DocumentManager_RegisterUserAndLicense => return");
					Logging.Instance.Info("DocumentManager_RegisterUserAndLicense => licenseStatusAgain=" + licenseStatusAgain);

                    ShowWaitingDialog(false);
                    // result stays false here. The register dialogs are offered once more when the
                    // license expired, or when no user ids were collected, which includes every
                    // path that skipped the user loop.
                    if (licenseStatusAgain == LicenseStatus.ExpiredLicense || userIdList == null || userIdList.Count == 0)
                    {
                        ShowRegisterUserAndLiceseDialog(contentId, ref document);
                    }
                }
            return result;
            }

        /// <summary>
        /// Check expiration date of license
        /// </summary>
        /// <param name="contentId"></param>
        /// <returns></returns>
        private LicenseStatus CheckLicense(string host, string userId, string contentId, string ownerId)
        {
            // Returns the status of the stored license for contentId and removes it from storage
            // once it has expired. With a host, the server's license is fetched first: its expiry
            // and rights are copied onto the stored entry and saved, and a server status of 42017
            // removes the license at once. Without a host, or after that sync, local dates decide:
            // ExpiryDate against UTC now, then DateExpiredOffline against local now unless Offline
            // is -1. A blank contentId or no stored entry gives NotExistLicense.
            LicenseStatus status = LicenseStatus.NotExistLicense;
            if (!string.IsNullOrWhiteSpace(contentId))
            {
			
                DocumentLicenseDirectory lstLicenses = GetLicenseList();
                if (lstLicenses != null && lstLicenses.DocumentLicenseList != null)
                {
                    DocumentLicense documentLicense = lstLicenses.DocumentLicenseList.Find(
                        delegate(DocumentLicense license)
                        {
                            return contentId.Equals(license.ContentId);
                        }
                        );
                    if (documentLicense != null)
                    {
                        if (host != null)
                        {
                            Logging.Instance.Warn("_webServiceManager.GetLicenseByUserId - in function CheckLicense - userid=" + userId + "contentId=" + contentId);
                            GetLicenseResponse licenseResponse = _webServiceManager.GetLicenseByUserId(host, userId, contentId, ownerId);
                            // A missing reply or model means the server gave no answer. The else
                            // branch then decides from local dates alone, and an offline period
                            // that has run out becomes CannotInternetExpireOffline rather than
                            // ExpiredOffline.
                            if (licenseResponse != null && licenseResponse.LicenseModel != null)
                            {
                                DateTime expiryDateCloud = licenseResponse.LicenseModel.ExpiryDate;
                                // Each Find on contentId returns the same first matching entry,
                                // documentLicense itself, so all these writes land on one object.
                                // Editable is also copied here whenever the expiry changed.
                                if (documentLicense.ExpiryDate.CompareTo(expiryDateCloud) != 0)
                                {
                                    documentLicense.ExpiryDate = expiryDateCloud;
                                    DocumentLicense dl = lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        );
                                    dl.ExpiryDate = expiryDateCloud;
                                    lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).Editable = licenseResponse.LicenseModel.Editable;
                                }
                                // A 42017 status removes the stored license and returns
                                // ExpiredLicense before any rights are synced or saved.
                                if (licenseResponse.LicenseModel.Status == "42017")
                                {
                                    status = LicenseStatus.ExpiredLicense;
                                    RemoveLicense(documentLicense);
                                    return status;
                                }
                                // check license
                                if (licenseResponse.LicenseModel.Editable != lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).Editable)
                                {
                                    lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).Editable = licenseResponse.LicenseModel.Editable;
                                }
                                if (licenseResponse.LicenseModel.Printable != lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).Printable)
                                {
                                    lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).Printable = licenseResponse.LicenseModel.Printable;
                                }
                                if (licenseResponse.LicenseModel.DecryptFileAllow != lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).DecryptFileAllow)
                                {
                                    lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).DecryptFileAllow = licenseResponse.LicenseModel.DecryptFileAllow;
                                }
                                else if (licenseResponse.LicenseModel.UnlockStatus != bool.Parse(lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).DecryptFileAllow))
                                {
                                    lstLicenses.DocumentLicenseList.Find(
                                        delegate(DocumentLicense license)
                                        {
                                            return contentId.Equals(license.ContentId);
                                        }
                                        ).DecryptFileAllow = licenseResponse.LicenseModel.DecryptFileAllow;
                                }

                                // Saves the whole directory after every server reply, whether or
                                // not a value changed. The local date checks below then run
                                // against the refreshed expiry.
                                SaveLicenses(lstLicenses);

                            }
                            else {

                                // Example: an ExpiryDate that fell yesterday in UTC gives
                                // ExpiredLicense, and RemoveLicense deletes the entry from storage
                                // before the status is returned.
                                if (documentLicense.ExpiryDate < System.DateTime.Now.ToUniversalTime())
                                {
                                    status = LicenseStatus.ExpiredLicense;
                                    RemoveLicense(documentLicense);
                                }
                                else if (documentLicense.Offline != -1 && documentLicense.DateExpiredOffline < System.DateTime.Now)
                                {
                                    status = LicenseStatus.CannotInternetExpireOffline;
                                }
                                else
                                {
                                    status = LicenseStatus.ValidLicense;
                                }
                                 
                                return status; 
                            }

                        }

                        // With no host, this is the only check. An expired license is removed from
                        // storage, while an offline date that has passed only reports
                        // ExpiredOffline and keeps the license.
                        if (documentLicense.ExpiryDate < System.DateTime.Now.ToUniversalTime())
                        {
                            status = LicenseStatus.ExpiredLicense;
                            RemoveLicense(documentLicense);
                        }
                        else if (documentLicense.Offline != -1 && documentLicense.DateExpiredOffline < System.DateTime.Now)
                        {
                            status = LicenseStatus.ExpiredOffline;
                        }
                        else
                        {
                            status = LicenseStatus.ValidLicense;
                        }
                    }
                    else
                    {
                        status = LicenseStatus.NotExistLicense;
                    }
                }
                else
                {
                    status = LicenseStatus.NotExistLicense;
                }
            }
            return status;
        }

        #endregion

        #region Web service functions

        /// <summary>
        /// Request check code for email address
        /// </summary>
        private void GetCheckCode(string host, string emailAddress, string contentId, string ownerId)
        {
            // Asks the server for a check code for the typed email. Only status 41000 counts as
            // success: the reply and the email are kept in _currentCheckCodeReponse and the
            // register form is hidden, which lets the waiting ShowRegisterEmailForm call return.
            // Every other status, and any reply that is not HTTP OK, shows a message and leaves
            // the form open for another try.
            string languageId = LanguageManager.Instance().currentLanguageID;
            CheckCodeResponse checkCodeResponse = _webServiceManager.GetCheckCode(host, emailAddress, contentId, ownerId, languageId);
            // Cancel is enabled again and the cursor reset before the reply is examined, so the
            // form can be used again whichever message follows.
            _registerEmailForm.CancelBtn.Enabled = true;
            Cursor.Current = Cursors.Default;
            // Only an HTTP OK reply reaches the status switch; anything else falls through to the
            // connection error below.
            if (checkCodeResponse.StatusCode == HttpStatusCode.OK)
            {
                switch (checkCodeResponse.CheckCodeModel.Status)
                {
                    case "41000":
                        _currentCheckCodeReponse = checkCodeResponse;
                        _currentCheckCodeReponse.CheckCodeModel.Email = emailAddress;
                        ShowRegisterEmailForm(false, string.Empty);
                        return;
                    case "41011":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["EmailNotRegisterMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    case "41014":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["LicenseNotRegisterMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    case "41019":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["DocumentExpiredMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                    default:
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["WrongEmailFormatMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        return;
                }
            }
            ShowWaitingDialog(false);
            MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
        }

        /// <summary>
        /// Get license by check code and pin code
        /// </summary>
        private bool GetLicenseByPinCode(string host, string checkCode, string pinCode, string contentId, string email, string ownerId)
        {
            // Returns true only when GetLicense stored a license from the pin-code reply.
            Logging.Instance.Warn("GetLicenseByPinCode - WebServiceManager_GetLicenseByCheckCodeAndPin");
            GetLicenseResponse licenseResponse = _webServiceManager.GetLicenseByCheckCodeAndPin(host, checkCode, pinCode, contentId, ownerId);
            return GetLicense(licenseResponse, contentId);
        }

        /// <summary>
        /// Get license by user id
        /// </summary>
        private void GetLicenseByUserId(string host, string userId, string contentId, string ownerId)
        {
            // Requests a license for a known user id. The id is written onto the reply's model
            // before GetLicense builds the stored license from it. The outcome of the store is not
            // returned, so callers read the stored list again.
            Logging.Instance.Warn("_webServiceManager.GetLicenseByUserId - in function GetLicenseByUserId - userid=" + userId + "contentId=" + contentId);
            GetLicenseResponse licenseResponse = _webServiceManager.GetLicenseByUserId(host, userId, contentId, ownerId);
            if (licenseResponse != null && licenseResponse.LicenseModel != null)
            {
                licenseResponse.LicenseModel.UserID = userId;
            }
            GetLicense(licenseResponse, contentId);
        }

        /// <summary>
        /// Store license from response
        /// </summary>
        private bool GetLicense(GetLicenseResponse licenseResponse, string contentId)
        {
            // Stores a license only for status 42000: it is tied to the requested content id,
            // marked with LastUploadSuccess, and AddLicense replaces any stored license for the
            // same content. Other statuses hide the waiting dialog and show a message. For 42017
            // the dialog is shown again afterwards, and for unknown statuses it gets back the
            // visibility it had on entry.
            bool result = false;
            // Records whether the waiting dialog was showing on entry, so the default branch can
            // put it back after its message.
            bool isWaiting = _waitingDialog.IsVisible;
            if (licenseResponse.StatusCode == HttpStatusCode.OK)
            {
                string status = licenseResponse.LicenseModel.Status;
                switch (status)
                {
                    case "42000":
                        DocumentLicense documentLicense = new DocumentLicense(licenseResponse.LicenseModel);
                        documentLicense.ContentId = contentId;
                        documentLicense.LastUploadSuccess = true;
                        AddLicense(documentLicense);
                        result = true;
                        break;
                    case "42011":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["InvalidPinCodeMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        break;
                    case "42014":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["InvalidUserIDMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        break;
                    case "42010":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["InvalidPinCodeMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        break;
                    case "42012":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["ExpiredPinCodeMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        break;
                    case "42017":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["LicenseDeletedMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    default:
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(isWaiting);
                        break;
                }
            }
            else
            {
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            return result;
        }

        /// <summary>
        /// Check email of existing document on server
        /// </summary>
        public string CheckEmailOfDocumentExisted(string host, string userId, string contentId, string ownerId)
        {
            // Asks the server about a stored user id for this content and returns the reply's
            // status code as text, leaving all messages to the caller. An empty string means there
            // was no usable reply, and an unknown status gives the text SystemErrorMessage. The
            // waiting dialog stays shown for 42000 and 42016, where the caller carries on, and
            // when there is no usable reply; the other statuses hide it.
            ShowWaitingDialog(true);
            string result = string.Empty;
            Logging.Instance.Warn("_webServiceManager.GetLicenseByUserId - in function CheckEmailOfDocumentExisted - userid=" + userId + "contentId=" + contentId);
            GetLicenseResponse licenseResponse = _webServiceManager.GetLicenseByUserId(host, userId, contentId, ownerId);
            if (licenseResponse != null && licenseResponse.LicenseModel != null && licenseResponse.StatusCode == HttpStatusCode.OK)
            {
                switch (licenseResponse.LicenseModel.Status)
                {
                    case "42000":
                        result = "42000";
                        break;
                    case "42011":
                        ShowWaitingDialog(false);
                        result = "42011";
                        break;
                    case "42014":
                        ShowWaitingDialog(false);
                        result = "42014";
                        break;
                    case "42016":
                        result = "42016";
                        break;
                    case "42010":
                        ShowWaitingDialog(false);
                        result = "42010";
                        break;
                    case "42012":
                        ShowWaitingDialog(false);
                        result = "42012";
                        break;
                    case "42017":
                        ShowWaitingDialog(false);
                        result = "42017";
                        break;
                    case "42022":
                        ShowWaitingDialog(false);
                        result = "42022";
                        break;
                    default:
                        result = "SystemErrorMessage";
                        ShowWaitingDialog(false);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Create revision for new content
        /// </summary>
        private IDocumentMetaData CreateRevisionForNewContent(string host, string contentId, string userId)
        {
            // Asks the server for a new revision of this content. On 43000 it returns fresh
            // metadata with the new content id, the new key set for both encryption and
            // decryption, and the owner; SaveContent fills in the other fields from the old
            // metadata. Every failure returns null. Other statuses show a message and then show
            // the waiting dialog again, while a missing or failed reply leaves the dialog hidden.
            Logging.Instance.Info(" *** begin debug DocumentManager_CreateRevisionForNewContent host=" + host + "|contentId=" + contentId + "|userId=" + userId);
            IDocumentMetaData revisionContentInfo = null;
            CreateRevisionResponse revisionResponse = _webServiceManager.CreateRevisionForNewContent(host, contentId, userId);
            if (revisionResponse != null && revisionResponse.RevisionContent != null && revisionResponse.StatusCode == HttpStatusCode.OK)
            {
                switch (revisionResponse.RevisionContent.Status)
                {
                    case "43000":
                        revisionContentInfo = new DocumentMetaData();
                        revisionContentInfo.ContentId = revisionResponse.RevisionContent.KeyID;
                        revisionContentInfo.AESKeyForEncrypt = revisionResponse.RevisionContent.Key;
                        revisionContentInfo.AESKeyForDecrypt = revisionResponse.RevisionContent.Key;
                        revisionContentInfo.OwnerId = revisionResponse.RevisionContent.OwnerID;
                        Logging.Instance.Info(" *** debug DocumentManager_CreateRevisionForNewContent success");
                        break;
                    case "43020":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdNotFoundMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    case "43030":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdDeletedMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    default:
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        Logging.Instance.Info("DocumentManager CreateRevisionForNewContent error");
                        ShowWaitingDialog(true);
                        break;
                }
            }
            else
            {
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            return revisionContentInfo;
        }

        /// <summary>
        /// Upload revision content
        /// </summary>
        private bool UploadRevisionContent(string host, string contentId, string fileName, string userId, byte[] data, DocumentType type)
        {
            // Uploads the file bytes as the revision of contentId and returns true only for 44000.
            // fileName is the original file path that SaveForShare passes, and userId appears only
            // in the log line. Error handling follows the pattern of CreateRevisionForNewContent.
            Logging.Instance.Info(" *** begin debug DocumentManager_UploadRevisionContent host=" + host + "|contentId=" + contentId + "|userId=" + userId);
            bool result = false;
            UploadRevisionContentResponse uploadResponse = _webServiceManager.UploadRevisionContent(host, contentId, fileName, data, type);
            if (uploadResponse != null && uploadResponse.StatusCode == HttpStatusCode.OK)
            {
                switch (uploadResponse.UploadRevisionModel.Status)
                {
                    case "44000":
                        result = true;
                        break;
                    case "44040":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdDeletedMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    case "44020":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdNotFoundMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    case "44030":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["NoRevisionContentMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    default:
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        Logging.Instance.Info("DocumentManager UploadRevisionContent error");
                        ShowWaitingDialog(true);
                        break;
                }
            }
            else
            {
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            return result;
        }

        /// <summary>
        /// Distribute revision content
        /// </summary>
        private bool DistributeRevision(string host, string contentId, DocumentLicense documentLicense, bool isDeleteOldRevision)
        {
            // Asks the server to distribute the uploaded revision, passing the license and the
            // delete flag through; true only for 45000. SaveForShare passes false for
            // isDeleteOldRevision.
            Logging.Instance.Info(" *** begin debug DocumentManager_DistributeRevision host=" + host + "|contentId=" + contentId);
            bool result = false;
            DistributeRevisionContentResponse distributeResponse = _webServiceManager.DistributeRevisionContent(host, contentId, documentLicense, isDeleteOldRevision);
            if (distributeResponse != null && distributeResponse.StatusCode == HttpStatusCode.OK)
            {
                switch (distributeResponse.DistributeRevisionContentModel.Status)
                {
                    case "45000":
                        result = true;
                        Logging.Instance.Info(" *** debug DocumentManager_DistributeRevision success");
                        break;
                    case "45040":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdDeletedMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    case "45020":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["OldContentIdNotFoundMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    case "45030":
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["NotLastestRevisionContentMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        ShowWaitingDialog(true);
                        break;
                    default:
                        ShowWaitingDialog(false);
                        MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                            LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                        Logging.Instance.Info("DocumentManager DistributeRevision error");
                        ShowWaitingDialog(true);
                        break;
                }
            }
            else
            {
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            return result;
        }

        #endregion

        #region Biz events functions

        /// <summary>
        /// Save for special document
        /// </summary>
        private void SaveForPrivate(IDocumentModel document)
        {
            // Writes the document's encrypted data and encrypted metadata into custom XML parts of
            // the original file through its processing object, records the metadata part id in a
            // custom property, saves the original, and then saves the host's working file.
            // AddOrUpdateCustomXMLPart returns the id of the part it wrote, which is stored back
            // into the metadata for the next save. An exception shows a message and restores the
            // previous metadata through RecoverDocumentMetaData.
            bool result = true;
            try
            {
				Logging.Instance.Info("SaveForPrivate start");
                Logging.Instance.Info("***** DEBUG Start Save local document***********");
                // Set for the whole write, so SaveDocumentDowork does not start another save in
                // the meantime.
                _isSavingBackground = true;
                IDocumentProcessing orgDocumentProcessing = GetDocumentProcessing(document.FullPath);
                if (orgDocumentProcessing != null)
                {
					Logging.Instance.Info("SaveForPrivate document.Status=" + document.Status);
                    // During recovery only the metadata is rewritten; the data part keeps whatever
                    // was last written to it.
                    if (document.Status != StatusDocument.RecoverMetaData)
                    {
                        string dataValue = Convert.ToBase64String(document.EncryptedData);
                        string dataId = orgDocumentProcessing.AddOrUpdateCustomXMLPart(document.MetaData.DataId, dataValue);
                        document.MetaData.DataId = dataId;
                    }

                    //Create MetaData
                    string metaDataValue = document.MetaData.EncryptMetaData();
					
					Logging.Instance.Info("SaveForPrivate Before AddOrUpdateCustomXMLPart");
                    string metaId = orgDocumentProcessing.AddOrUpdateCustomXMLPart(document.MetaData.MetaDataId, metaDataValue);
					Logging.Instance.Info("SaveForPrivate After AddOrUpdateCustomXMLPart");
                    orgDocumentProcessing.UpdateCustomProperty("BookendMetadataID", metaId, DocumentPropertyType.StringType);
                    document.MetaData.MetaDataId = metaId;
                    //Save document
                    orgDocumentProcessing.SaveDocument();
                       
                    OfficeInstance.Save(document.ContentPath,true) ;
                    Logging.Instance.Info("SaveForPrivate Success document.ContentPath=" + document.ContentPath);
                }
                else
                {
					// With no processing object nothing is written, but result stays true, so no
					// recovery follows.
					Logging.Instance.Info("SaveForPrivate documentProcessing is NULL");
                }
                Logging.Instance.Info("***** Save local document Success ***********");

                _isSavingBackground = false;
            }
            catch (Exception ex)
            {
                // Reset on failure too, else SaveDocumentDowork skips every later queued save.
                _isSavingBackground = false;
                result = false;
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["SaveFileException"] + "\n" + ex.Message,
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                Logging.Instance.Error("DocumentManager_SaveForPrivate Exception ", ex);
                Logging.Instance.Info("Memory usage byte:" + Process.GetCurrentProcess().WorkingSet64);
            }

            //if result is false recover MetaData, unless this save is that recovery itself
            if (result == false && document.Status != StatusDocument.RecoverMetaData)
            {
                RecoverDocumentMetaData(document);
            }
            Logging.Instance.Info("***** DEBUG End Save local document***********");
        }

        /// <summary>
        /// Saves locally, then shares the saved original as a new revision. After the private save
        /// the original is read back as bytes, uploaded and distributed. The processing object is
        /// made again before the upload and stays in place whatever the server answers. A failed
        /// read, upload or distribution restores the previous metadata, and
        /// _isUploadDocumentBackground is raised during the server calls to hold back
        /// SaveDocumentDowork.
        /// </summary>
        private void SaveForShare(IDocumentModel document)
        {
            Logging.Instance.Info("DocumentManager_SaveForShare start");
            SaveForPrivate(document);

            //Close current document
            bool readResult = false;
            bool result = false;
            // The processing object is closed and disposed so the original file is released before
            // it is read. A new processing object is created after the read, whether it succeeded or not.
            IDocumentProcessing orgDocumentProcessing = GetDocumentProcessing(document.FullPath);
            if (orgDocumentProcessing != null)
            {
                orgDocumentProcessing.CloseDocument();
                _originalDocumentProcessings.Remove(orgDocumentProcessing);
                orgDocumentProcessing.Dispose();
            }

            byte[] data = null;
            //Read binary data from file
            try
            {
                // FileShare.ReadWrite lets the read succeed while other handles still have the
                // file open. A file longer than int.MaxValue bytes makes the cast negative,
                // ReadBytes throws, and the catch treats that as a failed read.
                using (FileStream fileStream = new FileStream(document.FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    BinaryReader reader = new BinaryReader(fileStream);
                    long numBytes = new FileInfo(document.FullPath).Length;
                    data = reader.ReadBytes((int)numBytes);
                }
                readResult = true;
            }
            catch (Exception ex)
            {
                ShowWaitingDialog(false);
                Logging.Instance.Error("DocumentManager_SaveForShare Exception", ex);
                readResult = false;
                MessageBox.Show(LanguageManager.Instance()["ReadFileException"] + "\n" + ex.Message,
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            Logging.Instance.Info("DocumentManager_SaveForShare uploadStart");
            //Upload Binary on cloud
            if (readResult == true)
            {
                //Open new document to continue edit document
                orgDocumentProcessing = CreateDocumentProcessing(document.FullPath
                    , document.Type);
                _originalDocumentProcessings.Add(orgDocumentProcessing);

                ShowWaitingDialog(true);

                Logging.Instance.Error("***** DEBUG Start process upload revision ***********");
                _isUploadDocumentBackground = true;

                // The whole file is uploaded, including the custom XML parts that SaveForPrivate
                // has just written.
                bool uploadResult = UploadRevisionContent(document.MetaData.FullBookendServerHost
                  , document.MetaData.ContentId
                  , document.FullPath
                  , document.License.UserID
                  , data, document.Type);


                //Distribute revision
                if (uploadResult == true)
                {
                    result = DistributeRevision(document.MetaData.FullBookendServerHost
                        , document.MetaData.ContentId, document.License, false);
                }

                //if upload or distribute content is false then recover MetaData
                if (uploadResult == false || result == false)
                {
                    // Recovery puts back the old content id, so the local file again names the
                    // content it held before this share.
                    RecoverDocumentMetaData(document);
                }
                Logging.Instance.Info("DocumentManager_SaveForShare uploadEnd");
                _isUploadDocumentBackground = false;

                ShowWaitingDialog(false);
            }
            else
            {
                _originalDocumentProcessings.Add(CreateDocumentProcessing(document.FullPath, document.Type));
                RecoverDocumentMetaData(document);
            }
            Logging.Instance.Info("DocumentManager_SaveForShare End");
        }

        /// <summary>
        /// Reverses the metadata change of a failed save. The old content id is put back and only
        /// the metadata is rewritten, with Status set to RecoverMetaData so that SaveForPrivate
        /// skips the data part and does not start another recovery if it fails. The license is then
        /// marked as not uploaded, given the current decryption key and stored again. OldMetaData
        /// and License must both be set; SaveContent sets OldMetaData before any save is queued.
        /// </summary>
        private void RecoverDocumentMetaData(IDocumentModel document)
        {
            //recover MetaData
            StatusDocument statusTemp = document.Status;
            document.Status = StatusDocument.RecoverMetaData;

            //Recover ContentId
            document.MetaData.ContentId = document.OldMetaData.ContentId;

            SaveForPrivate(document);

            document.Status = statusTemp;

            document.License.LastUploadSuccess = false;
            //Recover AESKey
            document.License.Key = document.MetaData.AESKeyForDecrypt;
            AddLicense(document.License);
        }

        /// <summary>
        /// Create encrypt document object
        /// </summary>
        /// <param name="pathOfDocument"></param>
        /// <returns></returns>
        private IDocumentProcessing CreateDocumentProcessing(string pathOfDocument, DocumentType type)
        {
            // Creates the processing object for one document inside the AppDomain for its type and
            // calls init with the file path. Any other type gives null. The domain must still be
            // loaded: after Shutdown has unloaded it, CreateInstanceAndUnwrap throws
            // AppDomainUnloadedException.
            IDocumentProcessing documentProcessing = null;

            switch (type)
            {
                case DocumentType.Word:
                    // CreateInstanceAndUnwrap builds the object inside appWordDomain by assembly
                    // and type name and returns it unwrapped, so it can be called from this
                    // domain.
                    WordProcessing wordInstance = (WordProcessing)appWordDomain.CreateInstanceAndUnwrap(typeof(WordProcessing).Assembly.FullName, typeof(WordProcessing).FullName);
                    wordInstance.init(pathOfDocument);
                    wordInstance.InitializeLifetimeService();
                    
                    documentProcessing = wordInstance;
                    break;
                case DocumentType.Excel:
                    SpreadsheetProcessing excelInstance = (SpreadsheetProcessing)appExcelDomain.CreateInstanceAndUnwrap(typeof(SpreadsheetProcessing).Assembly.FullName, typeof(SpreadsheetProcessing).FullName);
                    excelInstance.init(pathOfDocument);
                    excelInstance.InitializeLifetimeService();
                    
                    documentProcessing = excelInstance;
                    break;
                case DocumentType.PowerPoint:
                    PresentationProcessing powerPointInstance = (PresentationProcessing)appPowerPointDomain.CreateInstanceAndUnwrap(typeof(PresentationProcessing).Assembly.FullName, typeof(PresentationProcessing).FullName);
                    powerPointInstance.init(pathOfDocument);
                    
                    powerPointInstance.InitializeLifetimeService();
                    documentProcessing = powerPointInstance;
                    break;
            }

            return documentProcessing;
        }

        /// <summary>
        /// Get document processing
        /// </summary>
        /// <param name="pathOfDocument"></param>
        /// <returns></returns>
        private IDocumentProcessing GetDocumentProcessing(string pathOfDocument)
        {
            // Returns the first processing object whose FullPath equals the given original path,
            // or null. An exception during the scan is logged and also gives null.
            Logging.Instance.Info("Start debug DocumentManaGer_GetDocumentProcessing - pathOfDocument=" + pathOfDocument);
            IDocumentProcessing documentProcessing = null;

            if (_originalDocumentProcessings != null && pathOfDocument != null)
            {
                try
                {
                    foreach (IDocumentProcessing orgDocumentProcessing in _originalDocumentProcessings)
                    {
                        if (orgDocumentProcessing != null && orgDocumentProcessing.FullPath != null)
                        {
                            if (orgDocumentProcessing.FullPath.Equals(pathOfDocument))
                            {
                                Logging.Instance.Info("GetDocumentProcessing path=" + orgDocumentProcessing.FullPath);
                                documentProcessing = orgDocumentProcessing;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("Documentmanager_GetDocumentProcessing Exception", ex);
                }
            }
            Logging.Instance.Info("End debug DocumentManaGer_GetDocumentProcessing");
            return documentProcessing;
        }


        /// <summary>
        /// True while SaveForPrivate is writing or SaveForShare is uploading; SaveDocumentDowork
        /// starts no new save while it is true.
        /// </summary>
        public bool IsSavingOrUploadBackground()
        {
            if (_isUploadDocumentBackground || _isSavingBackground)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Configure sandbox
        /// </summary>
        private void SetUpAppDomain()
        {
            // Builds three AppDomains with the same settings: this domain's base directory,
            // configuration file and probing path, MultiDomainHost loading, and evidence taken
            // from the current domain with the MyComputer zone added. Each one is named after the
            // processing class created in it. Keeping the types in separate domains lets Shutdown
            // unload one without touching the others.
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // MultiDomainHost lets the domains share strong-named assemblies from the global
            // assembly cache instead of loading a copy into each domain.
            setup.LoaderOptimization = LoaderOptimization.MultiDomainHost;
            setup.PrivateBinPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

            Evidence appAdminEvidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            appAdminEvidence.AddAssembly(new ApplicationDirectory(Assembly.GetExecutingAssembly().FullName));
            appAdminEvidence.AddHost(new Zone(System.Security.SecurityZone.MyComputer));

            appWordDomain = AppDomain.CreateDomain("AddInCoreAPI.Model.WordProcessing", appAdminEvidence, setup);
            appExcelDomain = AppDomain.CreateDomain("AddInCoreAPI.Model.SpreadsheetProcessing", appAdminEvidence, setup);
            appPowerPointDomain = AppDomain.CreateDomain("AddInCoreAPI.Model.PresentationProcessing", appAdminEvidence, setup);
        }
       
        /// <summary>
        /// Returns the path text of the save dialog, or of the don't-save dialog when the document
        /// is being closed. An exception gives an empty string.
        /// </summary>
        public string GetCurrentSavePathFromDialog(bool isClosedDocument)
        {
            string savePath = string.Empty;
            try
            {
                if (!isClosedDocument)
                {
                    savePath = _saveConfirmingDialog.txtBrowserFile.Text;
                }
                else
                {
                    savePath = _dontSaveConfirmingDialog.txtBrowserFile.Text;
                }
            }
            catch (Exception ex)
            {
            }
            return savePath;
        }
        #endregion

        #region processing in worker thread functions
        /// <summary>
        /// Open document
        /// </summary>
        private void OpenDocumentDowork()
        {
            // Starts decrypting at most one queued document per call, and only while
            // AvailableService(true) returns true. A normal document's encrypted bytes are read
            // from the custom XML part of the original file named by its DataId and
            // base64-decoded. An unlock copy reuses the encrypted bytes kept from its first
            // decryption. The document shows Decrypting until the completion event arrives.
            lock (_lock)
            {
                try
                {
                    if (_encryptServiceManager.AvailableService(true))
                    {
                        if (_openQueue.Count > 0)
                        {
                            IDocumentModel document = _openQueue.Dequeue();
                            // An unlock copy needs no read from the host, because DecryptComplete
                            // kept the encrypted bytes in UnlockedData when the original was
                            // opened.
                            if (document.IsUnlock)
                            {
								document.EncryptedData = document.UnlockedData;
                                _encryptServiceManager.AddDocumentDecrypt(document);
                                document.Status = StatusDocument.Decrypting;
                            }
                            else if (document != null)
                            {
                                ShowWaitingDialog(true);
                                string dataId = document.MetaData.DataId;

								string base64Value = OfficeInstance.ReadCustomXMLPart(dataId, document.FullPath);
                                

                                // An empty or blank part means no decryption: only a log entry is
                                // written, the dialog is hidden, and the document stays listed
                                // with status Waiting.
                                if (!string.IsNullOrWhiteSpace(base64Value))
                                {
                                    // A part that is not valid base64 makes FromBase64String
                                    // throw, and the catch below shows the read error.
                                    document.EncryptedData = Convert.FromBase64String(base64Value);
                                    _encryptServiceManager.AddDocumentDecrypt(document);
                                    Logging.Instance.Info("_encryptServiceManager.AddDocumentDecrypt success");
                                    document.Status = StatusDocument.Decrypting;
                                }
                                else
                                {
                                    ShowWaitingDialog(false);
                                    Logging.Instance.Error("EncryptDocumentManager_OpenNextDocument Error FileCorruptedMessage");
                                }
                            }
                            Logging.Instance.Info(" *** End debug EncryptDocumentManager_OpenDocumentDowork");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["ReadFileException"] + " \n" + ex.Message,
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                    Logging.Instance.Error("EncryptDocumentManager_OpenNextDocument Exception ", ex);
                }
            }
        }

        /// <summary>
        /// Hands at most one queued save per call to the encrypt service, only while
        /// AvailableService(false) is true and no background save or upload is running. The host's
        /// password is removed and the working file saved, so its bytes on disk can be read as
        /// plain content. A newly generated password is then set and saved before encryption
        /// starts. Status reads PasswordSaving during these host saves and is restored afterwards.
        /// </summary>
        private void SaveDocumentDowork()
        {
            lock (_lock)
            {
                if (_saveQueue.Count > 0)
                {
                    // Logs the queue size and both gates whenever anything is queued, whether or
                    // not this tick goes on to save.
                    Logging.Instance.Info(" *** Runing EncryptDocumentManager_SaveDocumentDowork _saveQueue.Count=" + _saveQueue.Count +
                    " IsSavingOrUploadBackground()=" + IsSavingOrUploadBackground() +
                    "_encryptServiceManager.AvailableService(false)=" +
                    _encryptServiceManager.AvailableService(false));
                }
                if (_encryptServiceManager.AvailableService(false))
                {
                    if (_saveQueue.Count > 0 && IsSavingOrUploadBackground() == false)
                    {
                        Logging.Instance.Info(" *** Begin debug EncryptDocumentManager_SaveDocumentDowork");

                        ShowWaitingDialog(true);

                        IDocumentModel document = _saveQueue.Dequeue();
                        
                        if (document != null)
                        {
                            StatusDocument oldStatus = document.Status;
                            //Remove Password
                            OfficeInstance.SetPassword(string.Empty, document.ContentPath);
                            document.Status = StatusDocument.PasswordSaving;
                            OfficeInstance.Save(document.ContentPath,true);

                            //Read content
                            byte[] plainData = null;
                            #region Read Plain Data

                            try
                            {
                                Logging.Instance.Info(" *** Read binary content from descrypt file");
                                using (IFileHandler fileHandler = new FileHandler(document.ContentPath, FileMode.Open, FileAccess.Read))
                                {
                                    // The buffer is sized from the stream length. An empty file
                                    // gives a zero-length buffer, and the length test below then
                                    // skips encryption.
                                    plainData = new byte[fileHandler.Stream.Length];
                                    fileHandler.Read(plainData, 0, (int)(fileHandler.Stream.Length));
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.Instance.Error("EncryptDocumentManager_SavingNextDocument Exception ", ex);
                                plainData = null;
                                ShowWaitingDialog(false);
                            }
                            #endregion

                            //Generate password after editing document
                            string passwordAfterEdit = document.GeneratePassword();
                            // The new password is set even when the read failed, so the working
                            // file is not left without one.
                            OfficeInstance.SetPassword(passwordAfterEdit, document.ContentPath);
                            document.Status = StatusDocument.PasswordSaving;
                            OfficeInstance.Save(document.ContentPath,true);
                            document.Status = oldStatus;

                            Logging.Instance.Info(" *** Save content tepmlate file complete ContentPath=" + document.ContentPath + " | plainData=" + plainData);
                            // Encryption starts only with readable, non-empty content. Otherwise
                            // the document keeps the status it had before this job.
                            if (plainData != null && plainData.Length != 0)
                            {
                                //Start encrypt
                                document.PlainData = plainData;
                                _encryptServiceManager.AddDocumentEncrypt(document);
                                Logging.Instance.Info(" ***  _encryptServiceManager.AddDocumentEncrypt success");
                                document.Status = StatusDocument.Encrypting;
                            }
                        }
                        Logging.Instance.Info(" *** End debug EncryptDocumentManager_SaveDocumentDowork");
                    }
                }
            }
        }

        /// <summary>
        /// Completion handler for decryption. It waits for _lock, so it runs after any timer job in
        /// progress, and it acts only if a listed document still has the same original path. A
        /// document that was closed or removed in the meantime is dropped without a message. The
        /// event's own document object is passed on, which for an unlock copy is the copy and not
        /// the listed original.
        /// </summary>
        private void DocumentDecryptCompleted(IDocumentModel document)
        {

            Logging.Instance.Info("DocumentDecryptCompleted");
            lock (_lock)
            {
                try
                {
                    if (document != null)
                    {
                        IDocumentModel docDecrypting = _openingDocumentList.Find(dc => dc.FullPath.Equals(document.FullPath));
                        if (docDecrypting != null)
                        {
                            DecryptComplete(document);
                        }
                    }
                    else
                    {
                        ShowWaitingDialog(false);
                        Logging.Instance.Error("EncryptDocumentManager_DocumentDecryptCompleted document is null ");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("EncryptDocumentManager_DocumentDecryptCompleted Exception ", ex);
                    ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Completion handler for encryption, guarded like DocumentDecryptCompleted: it runs under
        /// _lock and only for a document whose original path is still listed.
        /// </summary>
        private void DocumentEncryptCompleted(IDocumentModel document)
        {
            lock (_lock)
            {
                try
                {
                    if (document != null)
                    {
                        IDocumentModel docEncrypting = _openingDocumentList.Find(dc => dc.FullPath.Equals(document.FullPath));
                        if (docEncrypting != null)
                        {
                            EncryptComplete(document);
                        }
                    }
                    else
                    {
                        ShowWaitingDialog(false);
                        Logging.Instance.Error("EncryptDocumentManager_DocumentEncryptCompleted error document is NULL");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("EncryptDocumentManager_DocumentEncryptCompleted Exception ", ex);
                    ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["SystemErrorMessage"],
                        LanguageManager.Instance()["TitleError"] + "\n" + ex.Message, MessageBoxButtons.OK);
                }
            }
        }
      

        /// <summary>
        /// Second half of opening. For a normal document the plain bytes are written to a new
        /// temporary file, the host reopens that file in place of the protected original, and the
        /// document moves to Opening. For an unlock copy the plain bytes are written to the chosen
        /// target path and the user is told where. Missing or empty plain data shows the
        /// corrupted-file message in both cases.
        /// </summary>
        private void DecryptComplete(IDocumentModel document)
        {
            if (!document.IsUnlock)
            {
                lock (_lockDecryptComplete)
                {
                    Logging.Instance.Info("Begin debug EncryptDocumentManager_DecryptComplete document.IsUnlock=" + document.IsUnlock.ToString() + "|document.Status= " + document.Status);
                    if (document.PlainData != null && document.PlainData.Length != 0)
                    {
                        //Create temporary file path
                        String tempPath = Util.GetTempFolderPath();
                        string fileName = string.Empty;
                        string filePath = string.Empty;
                        //Save plain data to temporary file path
                        fileName = document.MetaData.ContentId + "_" + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Second.ToString() + System.DateTime.Now.Millisecond.ToString() + "_" + document.Name;

                        // The temporary name joins the content id, the hour, minute, second and
                        // millisecond without padding, and the document name. For example, content
                        // id abc opened at 9:05:07.042 with name r.docx gives abc_95742_r.docx.
                        // The file goes into a fixed subfolder of the temp folder, then into a
                        // Word, Excel or PowerPoint folder, with Word used for any other type.
                        switch (document.Type)
                        {
                            case DocumentType.Word:
                                filePath = string.Format("{0}\\HoGoAddIn.2.02\\{1}\\{2}", tempPath, "Word", fileName);
                                break;
                            case DocumentType.Excel:
                                filePath = string.Format("{0}\\HoGoAddIn.2.02\\{1}\\{2}", tempPath, "Excel", fileName);
                                break;
                            case DocumentType.PowerPoint:
                                filePath = string.Format("{0}\\HoGoAddIn.2.02\\{1}\\{2}", tempPath, "PowerPoint", fileName);
                                break;
                            default:
                                filePath = string.Format("{0}\\HoGoAddIn.2.02\\{1}\\{2}", tempPath, "Word", fileName);
                                break;
                        }

                        // FileMode.Create replaces any existing file of the same name.
                        using (IFileHandler fileHandle = new FileHandler(filePath, FileMode.Create, FileAccess.ReadWrite))
                        {
                            fileHandle.Write(document.PlainData, 0, document.PlainData.Length);
                        }

                        document.ContentPath = filePath;
                        // The encrypted bytes are kept in UnlockedData, where a later unlock copy
                        // reads them, and both working buffers are cleared.
                        document.UnlockedData = document.EncryptedData;
                        document.EncryptedData = null;
                        document.PlainData = null;

                        OpenNewDocumentDecrypted(document);

                        //Update status of document
                        document.Status = StatusDocument.Opening;
                        // For PowerPoint the waiting dialog is hidden inside
                        // OpenNewDocumentDecrypted instead, once its window is open.
                        if (document.Type != DocumentType.PowerPoint)
                        {
                            ShowWaitingDialog(false);
                        }

                        Logging.Instance.Info("End debug EncryptDocumentManager_DecryptComplete success document.Status=" + document.Status);

                        return;
                    }

                    Logging.Instance.Error("EncryptDocumentManager_DecryptComplete Error FileCorruptedMessage");
                    ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["FileCorruptedMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                }
            }
            else
            {
                lock (_lockDecryptComplete)
                {
                    Logging.Instance.Info("Begin debug EncryptDocumentManager_DecryptComplete document.IsUnlock=" + document.IsUnlock.ToString());

                    if (document.PlainData != null && document.PlainData.Length != 0)
                    {
                        // The target path was validated by OpenUnlockDocument. Plain content is
                        // written there, replacing any existing file, and no host window is opened
                        // for it.
                        string filePath = document.ContentPath;

                        //Save plain data to unlock file path
                        using (IFileHandler fileHandle = new FileHandler(filePath, FileMode.Create, FileAccess.ReadWrite))
                        {
                            fileHandle.Write(document.PlainData, 0, document.PlainData.Length);
                        }

                        document.ContentPath = filePath;
                        document.EncryptedData = null;
                        document.PlainData = null;

                        //Update status of document
                        ShowWaitingDialog(false);
                        Logging.Instance.Info("EncryptDocumentManager_DecryptComplete - UnlockSuccessful success");

                        Util.ShowDialog(LanguageManager.Instance()["UnlockSuccessful"] + document.ContentPath);
                        return;
                    }

                    Logging.Instance.Error("EncryptDocumentManager_DecryptComplete Error FileCorruptedMessage");
                    ShowWaitingDialog(false);
                    MessageBox.Show(LanguageManager.Instance()["FileCorruptedMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);

                }
            }
        }

        /// <summary>
        /// Swaps the host from the protected original to the decrypted working file. The original
        /// is closed in the host before the processing object is created on its FullPath, and the
        /// working file is opened, given a newly generated password and saved. Status reads
        /// PasswordSaving during these host calls. PowerPoint uses a different order: its working
        /// file is opened, protected and saved only after the processing object and the caption are
        /// set.
        /// </summary>
        private void OpenNewDocumentDecrypted(IDocumentModel document)
        {
            Logging.Instance.Info("OpenNewDocumentDecrypted document.FullPath=" + document.FullPath);
            OfficeInstance.CloseDocument(document.FullPath);

            //Generate new password
            string newPasswordDecrypted = document.GeneratePassword();

            StatusDocument oldStatus = document.Status;
            document.Status = StatusDocument.PasswordSaving;
            // For the other types the working file is opened and protected before the processing
            // object exists, and its window is made visible at the end.
            if (document.Type != DocumentType.PowerPoint)
            {
                //Open new document
                OfficeInstance.OpenDocument(document.ContentPath, false, string.Empty);
                //Set password for document
                OfficeInstance.SetPassword(newPasswordDecrypted, document.ContentPath);
                //Save document with new password
                OfficeInstance.Save(document.ContentPath,true);
            }

            //Create document processing
            Logging.Instance.Info("CreateDocumentProcessing document.FullPath=" + document.FullPath);
            Logging.Instance.Info("CreateDocumentProcessing GetListOpenDocument=" + OfficeInstance.GetListOpenDocument());

			IDocumentProcessing orgDocumentProcessing = CreateDocumentProcessing(document.FullPath, document.Type);
			_originalDocumentProcessings.Add(orgDocumentProcessing);

            //Reset status
            document.Status = oldStatus;

            //Set caption
            OfficeInstance.SetCaptionForDocument(document.Caption, document.ContentPath);
			
			if (document.Type != DocumentType.PowerPoint)
            {
                OfficeInstance.VisibleDocumentWindow(document.ContentPath, true);
                return;
            }
            else
            {
                //For Ppt
                //Open new document
                OfficeInstance.OpenDocument(document.ContentPath, true, string.Empty);
                //Set password for document
                OfficeInstance.SetPassword(newPasswordDecrypted, document.ContentPath);
                //Save document with new password
                OfficeInstance.Save(document.ContentPath, true);
                // The waiting dialog is hidden from a new STA thread, and the caller blocks on
                // Join until that thread is done. The event is set before the thread ends, and an
                // AutoResetEvent stays signalled until a wait consumes it, so the WaitOne after
                // Join returns at once.
                var synchronizeEvent = new AutoResetEvent(false);
                Thread t = new Thread(
                    () =>
                    {
                        ShowWaitingDialog(false);
                        synchronizeEvent.Set();
                    });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                synchronizeEvent.WaitOne();
            }
            Logging.Instance.Info("Open file path=" + document.ContentPath);

        }

        /// <summary>
        /// Second half of saving. Non-empty encrypted data is stored in the original file,
        /// privately or shared according to the choice ConfirmSavingType recorded, and the document
        /// returns to Opening. Other save types store nothing but still return to Opening. If the
        /// host reports that a close is in progress, the document is then closed, dropped from the
        /// list and closed in the host.
        /// </summary>
        private void EncryptComplete(IDocumentModel document)
        {
            lock (_lockEncryptComplete)
            {
                if (document.EncryptedData != null && document.EncryptedData.Length != 0)
                {
                    Logging.Instance.Info("Begin debug EncryptDocumentManager_EncryptComplete");

                    //Save encrypted data
                    if (document.SaveTypeDocument == SaveType.SaveContentForPrivate)
                    {
                        SaveForPrivate(document);
                    }
                    else if (document.SaveTypeDocument == SaveType.SaveContentForShare)
                    {
                        SaveForShare(document);
                    }

                    // Opening lets IsDocumentConfirmSave report true and CanCloseDocument allow
                    // closing again.
                    document.Status = StatusDocument.Opening;
                    ShowWaitingDialog(false);
					if(OfficeInstance.isClosedocumentEvent){
						CloseDocument(document.ContentPath);
						RemoveOpeningDocument(document.ContentPath);
						OfficeInstance.CloseDocument(document.ContentPath);
					}
                    Logging.Instance.Info("End debug EncryptDocumentManager_EncryptComplete success");
                    return;
                }

                Logging.Instance.Error("EncryptDocumentManager_EncryptComplete Error FileCorruptedMessage");
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["FileCorruptedMessage"],
                LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
        }
        #endregion

        #region Handle UI fucntion

        /// <summary>
        /// Convert base64string to Image Object
        /// </summary>
        /// <param name="logoBase64"></param>
        /// <returns></returns>
        public Bitmap ConvertBase64ToImage(string logoBase64)
        {
            //Convert Base64String to memoryStream

            Bitmap img = null;

            // Decodes the base64 image data. The Image read from the stream is copied into a new
            // Bitmap, because an Image from Image.FromStream needs its stream for its whole life;
            // the copy outlives the stream closed below. Invalid base64 throws FormatException,
            // and data that is not an image throws ArgumentException.
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(logoBase64))
            {
                Position = 0
            };

            //Convert memoryStream to Image and set image to picturebox
            using (Image image = Image.FromStream(ms))
            {
                img = new Bitmap(image);
            }

            ms.Close();
            return img;
        }

        /// <summary>
        /// Puts the current owner logo, stretched, on the waiting dialog. Returns true only when a
        /// logo is set and decodes, and false when there is none or decoding throws.
        /// </summary>
        public bool ChangeLogoImageOfForms()
        {
            try
            {
                var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
				if (logoBase64 != null)
                 {
                     //picture box show logo
                     Bitmap image = ConvertBase64ToImage(logoBase64);
                     _waitingDialog.ptbLogo.Image = image;
                     _waitingDialog.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;

                     return true;
                 }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_ChangeLogoImageOfForms exception", ex);
            }
            return false;
        }

        /// <summary>
        /// Sets the stretched current logo on the waiting dialog. Returns true when a logo was
        /// applied, and false when none is set or it fails to decode.
        /// </summary>
        public bool ChangeLogoImageLogoOfWaitingForm()
        {
            try
            {
                var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
                if (logoBase64 != null)
                {
                    //picture box show logo
                    Bitmap image = ConvertBase64ToImage(logoBase64);
                    _waitingDialog.ptbLogo.Image = image;

                    _waitingDialog.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_ChangeLogoImageLogoOfWaitingForm exception", ex);
            }
            return false;
        }

        /// <summary>
        /// Fetches the owner's logo and help link from the server and writes them to the settings
        /// XML under the owner id. Returns true once they are written. A null reply returns false
        /// with the waiting dialog still shown, and an exception hides the dialog and shows the
        /// connection error.
        /// </summary>
        public bool WriteLogoBase64InXML(IDocumentModel document)
        {
            ShowWaitingDialog(true);
            try
            {
                Logging.Instance.Info("****** Begin Debug DocumentManager_WriteLogoBase64InXML ***** ");
                GetOwnerResourceResponse responseGetOwnerResource = _webServiceManager.GetOwnerResource(document.MetaData.FullBookendServerHost, document.MetaData.OwnerId);
                if (responseGetOwnerResource != null)
                {
                    var logoBase64 = Convert.ToBase64String(responseGetOwnerResource.ArrayLogoBinary);
                    var helpUrl = responseGetOwnerResource.GetOwnerResourceModel.HelpURL;

                    new LogoHoGoInfor(logoBase64, document.MetaData.OwnerId, helpUrl);
                    ReadWriteSettingsXML.Instance.WriteLogoHelpURLSettingXML(logoBase64,helpUrl,document.MetaData.OwnerId);

                    Logging.Instance.Info("****** End Debug DocumentManager_WriteLogoBase64InXML ***** ");
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_WriteLogoBase64InXML Exception", ex);
                ShowWaitingDialog(false);
                MessageBox.Show(LanguageManager.Instance()["CanNotConnectServerMessage"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
            }
            return false;
        }

        #endregion

        #region Processes with Form_WaitingDialog

        /// <summary>
        /// Showing starts ShowDialog on a thread pool task, so this call does not block. Hiding
        /// marshals to the dialog's thread with Invoke once that thread has made the handle, then
        /// waits until the show task has left ShowDialog; before that it clears IsVisible so the
        /// task does not show it. IsVisible guards against showing the dialog twice.
        /// </summary>
        public void ShowWaitingDialog(bool isVisible)
        {
            try
            {
                if (isVisible)
                {
					if (!_waitingDialog.IsVisible)
                {
                        // IsVisible is set before the task starts, so a second show call made in
                        // the meantime finds it set and does nothing.
                        _waitingDialog.IsVisible = isVisible;
                        _waitingDialog.lblPleaseWait.Text = LanguageManager.Instance()["lblPleaseWait"];

						Task.Factory.StartNew(() =>
					    {
							// ShowDialog blocks inside this lock until the dialog is hidden. The
							// next show task waits here until then. A hide that came first is kept.
							lock (_lockWaitingDialog)
							{
							    Logging.Instance.Info("****** Debug DocumentManager_ShowWaitingDialog ShowDialog();***** ");
								if (_waitingDialog.IsVisible)
								{
									_waitingDialog.ShowDialog();
								}
						    }
						});
                    }
					 
				}
                else
                {
                    if (_waitingDialog.IsHandleCreated)
                    {
                        lock (_invokelockHideDialog)
						{	
							// A hide right after another finds the dialog hidden already; its
							// thread is leaving ShowDialog and would never run this Invoke.
							if (_waitingDialog.IsVisible)
							{
								// Mono makes the window before it records the thread that made it;
								// until then Invoke would run Hide here, and ShowDialog would go on.
								SpinWait.SpinUntil(() => _waitingDialog.InvokeRequired);
								_waitingDialog.Invoke((MethodInvoker)delegate
								{
									 lock (_lockHideDialog)
									{
									_waitingDialog.IsVisible = isVisible;
									Logging.Instance.Info("****** Debug DocumentManager_ShowWaitingDialog Hide(); ***** ");
									_waitingDialog.Hide();
								}
								});
							}
                    }
						// After the Hide, the dialog's thread leaves ShowDialog and destroys the
						// handle, which takes the dialog out of Application.OpenForms. Mono's
						// ShowDialog walks that list without its lock, so the caller's next dialog
						// waits here until the show task has left ShowDialog.
						lock (_lockWaitingDialog)
						{
						}
					}
                    else
                    {
                        // Hidden before the show task made its handle: that task does not show it.
                        _waitingDialog.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_ShowWaitingDialog Exception ", ex);
            }
        }
        #endregion

        #region Handle RegisterEmailForm
        /// <summary>
        /// Shows the register form modally or hides it. Showing first clears the last check-code
        /// reply, fills in texts and logo, and blocks in ShowDialog until the form is hidden; if
        /// the form is already visible it returns at once. Hiding goes through Invoke on the form's
        /// thread, and when called from the form's own button handler, Invoke runs the delegate
        /// directly.
        /// </summary>
        private void ShowRegisterEmailForm(bool isVisible, string contentId)
        {
            try
            {
                if (isVisible)
                {
                    // Cleared before showing, so a reply left from an earlier round cannot be
                    // taken for this round's reply.
                    _currentCheckCodeReponse = null;


                    if (!_registerEmailForm.IsVisible)
                    {
                        _registerEmailForm.CancelBtn.Text = LanguageManager.Instance()["btnCancel"];
                        _registerEmailForm.RegisterBtn.Text = LanguageManager.Instance()["btnRegister"];
                        _registerEmailForm.lblRegisterForm.Text = LanguageManager.Instance()["lblRegisterForm"];

                        var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
                        if (logoBase64 != null)
                        {
                            //picture box show logo
                            Bitmap image = ConvertBase64ToImage(logoBase64);
                            _registerEmailForm.ptbLogo.Image = image;

                            _registerEmailForm.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;

                        }

                        //false: hidden and true: show
                        _registerEmailForm.ContentId = contentId;
                        _registerEmailForm.IsVisible = true;
                        _registerEmailForm.StartPosition = FormStartPosition.CenterScreen;
                        _registerEmailForm.TopMost = true;

                        Logging.Instance.Info(" *** Showing RegisterEmailForm contentId=" + contentId);
                        _registerEmailForm.ShowDialog();
                    }
                }
                else
                {
                    _registerEmailForm.Invoke(new MethodInvoker(delegate
                    {
                        lock (_lockHideRegisterDialog)
                        {
                            _registerEmailForm.IsVisible = false;
                            Logging.Instance.Info(" *** Hiding RegisterEmailForm contentId=" + contentId);
                            _registerEmailForm.Hide();
                        }

                    }));
                }

                Logging.Instance.Info(" *** End debug DocumentManager_ShowRegisterEmailForm isVisible=" + isVisible);
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_ShowRegisterEmailForm", ex);
            }
        }

        /// <summary>
        /// Register button: checks the email format, then asks the server for a check code for the
        /// active document's content. The pin box is cleared, so the pin form that follows starts
        /// empty. With no active document, nothing is sent.
        /// </summary>
        private void SubmitRegisterEmailBtn_Click(object sender, EventArgs e)
        {
            string emailAddress = _registerEmailForm.EmailAddressTxt.Text;
            if (!Util.ValidateEmailFormat(emailAddress))
            {
                MessageBox.Show(LanguageManager.Instance()["WrongEmailFormatMessage"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                _registerEmailForm.EmailAddressTxt.Focus();
                return;
            }

            IDocumentModel document = _openingDocumentList.Find(doc => doc.IsActive);

            if (document != null)
            {
                string email_ = emailAddress;
                string contentId_ = document.MetaData.ContentId;
                string host_ = document.MetaData.FullBookendServerHost;
                string ownerId_ = document.MetaData.OwnerId;

                GetCheckCode(host_, email_, contentId_, ownerId_);
				
				Cursor.Current = Cursors.WaitCursor;
                _registerEmailForm.CancelBtn.Enabled = true;

                _submitPinCodeForm.PinCodeTxt.Text = string.Empty;
            }
        }

        /// <summary>
        /// Cancel on the register form. The active document is marked Cancel and removed from the
        /// list before the form is hidden, so ShowRegisterUserAndLiceseDialog's loop sees the
        /// cancelled status and finds no active entry. The host then closes its active document.
        /// </summary>
        private void CancelRegisterEmailBtn_Click(object sender, EventArgs e)
        {
            IDocumentModel document = null;
            foreach (IDocumentModel doc in _openingDocumentList)
            {
                if (doc != null && doc.IsActive)
                {
                    document = doc;
                    break;
                }
            }
			
            if (document != null)
            {
				document.Status = StatusDocument.Cancel;
				RemoveOpeningDocument(document.FullPath);

                ShowRegisterEmailForm(false, string.Empty);

                OfficeInstance.CloseActiveDocument();
								
            }
			else
			{
				 ShowRegisterEmailForm(false, string.Empty);
			}
        }


        #endregion

        #region Handle SubmitPinCodeForm
        /// <summary>
        /// Shows the pin form modally with the check code and content id, or hides it through
        /// Invoke. IsBack is not reset here; the button handlers set it, and
        /// ShowRegisterUserAndLiceseDialog reads it after ShowDialog returns.
        /// </summary>
        private void ShowSubmitPinCodeForm(bool isVisible, string checkCode, string contentId)
        {
            if (isVisible)
            {
                if (!_submitPinCodeForm.IsVisible)
                {
                    _submitPinCodeForm.CheckCode = checkCode;

                    _submitPinCodeForm.ContentId = contentId;

                    //false: hidden and true: show
                    _submitPinCodeForm.IsVisible = true;

                    _submitPinCodeForm.CancelBtn.Text = LanguageManager.Instance()["btnCancel"];
                    _submitPinCodeForm.SubmitBtn.Text = LanguageManager.Instance()["btnSubmit"];
                    _submitPinCodeForm.BackBtn.Text = LanguageManager.Instance()["btnBack"];
                    _submitPinCodeForm.lblPinForm.Text = LanguageManager.Instance()["lblPinForm"];

                    var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current; 
                    if (logoBase64 != null)
                    {
                        //picture box show logo
                        Bitmap image = ConvertBase64ToImage(logoBase64);
                        _submitPinCodeForm.ptbLogo.Image = image;

                        _submitPinCodeForm.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;

                    }

                    _submitPinCodeForm.StartPosition = FormStartPosition.CenterScreen;
                    // ShowDialog blocks until a button handler hides the form.
                    _submitPinCodeForm.ShowDialog();

                }
            }
            else
            {
                _submitPinCodeForm.Invoke(new MethodInvoker(delegate
                {
                    _submitPinCodeForm.IsVisible = false;
                    _submitPinCodeForm.Hide();
                }));
            }
        }

        /// <summary>
        /// Submit on the pin form: Back and Cancel are disabled while the license request runs.
        /// Success hides the form, which ends the registration loop with IsBack false. Failure
        /// leaves the form open for another pin.
        /// </summary>
        private void SubmitPinCodeBtn_Click(object sender, EventArgs e)
        {
            IDocumentModel document = _openingDocumentList.Find(doc => doc.IsActive);
            if (document != null)
            {
                string checkCode = _submitPinCodeForm.CheckCode;
                string pinCode = _submitPinCodeForm.PinCodeTxt.Text;
                string email_ = _currentCheckCodeReponse.CheckCodeModel.Email;
                string contentId_ = document.MetaData.ContentId;
                string host_ = document.MetaData.FullBookendServerHost;

                string ownerId_ = document.MetaData.OwnerId;
                Cursor.Current = Cursors.WaitCursor;
                _submitPinCodeForm.BackBtn.Enabled = false;
                _submitPinCodeForm.CancelBtn.Enabled = false;
                bool success = GetLicenseByPinCode(host_, checkCode, pinCode, contentId_, email_, ownerId_);
                Cursor.Current = Cursors.Default;
                _submitPinCodeForm.BackBtn.Enabled = true;
                _submitPinCodeForm.CancelBtn.Enabled = true;
                _submitPinCodeForm.IsBack = false;
                if (success)
                {
                    ShowSubmitPinCodeForm(false, string.Empty, string.Empty);
                }
            }
        }

        /// <summary>
        /// Back: IsBack makes ShowRegisterUserAndLiceseDialog reopen the register form once this
        /// form has closed.
        /// </summary>
        private void BackPinCodeBtn_Click(object sender, EventArgs e)
        {
            _submitPinCodeForm.PinCodeTxt.Text = string.Empty;
            _submitPinCodeForm.IsBack = true;
            ShowSubmitPinCodeForm(false, string.Empty, string.Empty);
        }

        /// <summary>
        /// Cancel on the pin form: both inputs are cleared, the form is hidden, and the active
        /// document is cancelled, removed from the list and closed, as with the register form's
        /// Cancel.
        /// </summary>
        private void CancelPinCodeBtn_Click(object sender, EventArgs e)
        {
            _registerEmailForm.EmailAddressTxt.Text = string.Empty;
            _submitPinCodeForm.PinCodeTxt.Text = string.Empty;
            _submitPinCodeForm.IsBack = false;

            ShowSubmitPinCodeForm(false, string.Empty, string.Empty);
            IDocumentModel document = _openingDocumentList.Find(doc => doc.IsActive);
            document.Status = StatusDocument.Cancel;
            RemoveOpeningDocument(document.FullPath);
            OfficeInstance.CloseActiveDocument();
        }
        #endregion

        #region Handle Form_SaveConfirming
        /// <summary>
        /// Show save
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public SaveType ShowSaveConfirmingDialog(string fullPath)
        {
            // Shows the save choice for a document that stays open. OK means save and share, Yes
            // means save privately, and Cancel or any other result means cancel. The path box
            // starts with the original file path, and SaveContent later reads whatever the user
            // left there.
            Logging.Instance.Info(" *** Begin debug DocumentManager_ShowSaveConfirmingDialog - fullPath=" + fullPath);
            
            //picture box show logo
            var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
            if (logoBase64 != null)
            {
                Bitmap image = ConvertBase64ToImage(logoBase64);
                _saveConfirmingDialog.ptbLogo.Image = image;
                _saveConfirmingDialog.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            }

            _saveConfirmingDialog.CancelBtn.Text = LanguageManager.Instance()["btnCancel"];
            _saveConfirmingDialog.SaveBtn.Text = LanguageManager.Instance()["btnSave"];
            _saveConfirmingDialog.BrowserBtn.Text = LanguageManager.Instance()["btnBrowser"];
            _saveConfirmingDialog.SaveForShareBtn.Text = LanguageManager.Instance()["btnSaveAndShare"];
            _saveConfirmingDialog.txtBrowserFile.Text = fullPath;

            SaveType actionResult = SaveType.Cancel;
            _saveConfirmingDialog.StartPosition = FormStartPosition.CenterScreen;
            DialogResult showResult = _saveConfirmingDialog.ShowDialog();
            switch (showResult)
            {
                case DialogResult.OK:
                    actionResult = SaveType.SaveContentForShare;
                    break;
                case DialogResult.Yes:
                    actionResult = SaveType.SaveContentForPrivate;
                    break;
                case DialogResult.Cancel:
                    actionResult = SaveType.Cancel;
                    break;
            }

            Logging.Instance.Info(" *** End debug DocumentManager_ShowSaveConfirmingDialog - actionResult=" + actionResult);
            return actionResult;
        }

        /// <summary>
        /// Show Don't save
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public SaveType ShowDontSaveConfirmingDialog(string fullPath)
        {
            // Shows the save choice for a document that is being closed. It works like
            // ShowSaveConfirmingDialog, with No added for don't save.
            Logging.Instance.Info(" *** Begin debug DocumentManager_ShowDontSaveConfirmingDialog - fullPath=" + fullPath);

            //picture box show logo
            var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
            if (logoBase64 != null)
            {
                Bitmap image = ConvertBase64ToImage(logoBase64);
                _dontSaveConfirmingDialog.ptbLogo.Image = image;
                _dontSaveConfirmingDialog.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            }

            _dontSaveConfirmingDialog.CancelBtn.Text = LanguageManager.Instance()["btnCancel"];
            _dontSaveConfirmingDialog.SaveBtn.Text = LanguageManager.Instance()["btnSave"];
            _dontSaveConfirmingDialog.BrowserBtn.Text = LanguageManager.Instance()["btnBrowser"];
            _dontSaveConfirmingDialog.SaveForShareBtn.Text = LanguageManager.Instance()["btnSaveAndShare"];
            _dontSaveConfirmingDialog.DontSaveBtn.Text = LanguageManager.Instance()["btnDontSave"];
            _dontSaveConfirmingDialog.txtBrowserFile.Text = fullPath;
            SaveType actionResult = SaveType.Cancel;
            _dontSaveConfirmingDialog.StartPosition = FormStartPosition.CenterScreen;
            DialogResult showResult = _dontSaveConfirmingDialog.ShowDialog();
            switch (showResult)
            {
                case DialogResult.OK:
                    actionResult = SaveType.SaveContentForShare;
                    break;
                case DialogResult.Yes:
                    actionResult = SaveType.SaveContentForPrivate;
                    break;
                case DialogResult.Cancel:
                    actionResult = SaveType.Cancel;
                    break;
                case DialogResult.No:
                    actionResult = SaveType.DontSave;
                    break;

            }
            Logging.Instance.Info(" *** End debug DocumentManager_ShowDontSaveConfirmingDialog - actionResult=" + actionResult);
            return actionResult;
        }

        /// <summary>
        /// Browser file path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BrowserBtn_Click(object sender, EventArgs e)
        {
            // Keeps the file name from the path box and replaces its folder with the one the user
            // picks: D:\work\a.docx with E:\out chosen becomes E:\out\a.docx. A drive root such as
            // E:\ already ends in a separator; splitting it gives two parts with an empty second
            // part, so the name is appended without another separator, giving E:\a.docx.
            List<string> pathParts = _saveConfirmingDialog.txtBrowserFile.Text.Split(Path.DirectorySeparatorChar).ToList();
            if (pathParts.Count > 0)
            {
                var fileName = Path.DirectorySeparatorChar + pathParts[pathParts.Count - 1];
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Logging.Instance.Info(" *** Debug DocumentManager_BrowserBtn_Clickg - filepath=" + dlg.SelectedPath + fileName);
                    if (dlg.SelectedPath.Split(Path.DirectorySeparatorChar).Count() == 2
                        && dlg.SelectedPath.Split(Path.DirectorySeparatorChar)[1] == string.Empty)
                    {
                        _saveConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName.Replace(Path.DirectorySeparatorChar.ToString(), "");
                    }
                    else
                    {
                        _saveConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName;
                    }

                }
            }

        }

        private void BrowserDontBtn_Click(object sender, EventArgs e)
        {
            // Same folder swap as BrowserBtn_Click, for the path box of the don't-save dialog.
            List<string> pathParts = _dontSaveConfirmingDialog.txtBrowserFile.Text.Split(Path.DirectorySeparatorChar).ToList();
            if (pathParts.Count > 0)
            {
                var fileName = Path.DirectorySeparatorChar + pathParts[pathParts.Count - 1];
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Logging.Instance.Info(" *** Debug DocumentManager_BrowserBtn_Clickg - filepath=" + dlg.SelectedPath + fileName);
                    if (dlg.SelectedPath.Split(Path.DirectorySeparatorChar).Count() == 2
                        && dlg.SelectedPath.Split(Path.DirectorySeparatorChar)[1] == string.Empty)
                    {
                        _dontSaveConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName.Replace(Path.DirectorySeparatorChar.ToString(), "");
                    }
                    else
                    {
                        _dontSaveConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName;
                    }

                }
            }

        }
        #endregion

        #region Handle Form_UnlockConfirming
        private void BrowserUnlockBtn_Click(object sender, EventArgs e)
        {
            // Same folder swap as BrowserBtn_Click, for the path box of the unlock dialog.
            List<string> pathParts = _unlockConfirmingDialog.txtBrowserFile.Text.Split(Path.DirectorySeparatorChar).ToList();
            if (pathParts.Count > 0)
            {
                var fileName = Path.DirectorySeparatorChar + pathParts[pathParts.Count - 1];
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Logging.Instance.Info(" *** Debug DocumentManager_BrowserBtn_Clickg - filepath=" + dlg.SelectedPath + fileName);
                    if (dlg.SelectedPath.Split(Path.DirectorySeparatorChar).Count() == 2
                        && dlg.SelectedPath.Split(Path.DirectorySeparatorChar)[1] == string.Empty)
                    {
                        _unlockConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName.Replace(Path.DirectorySeparatorChar.ToString(), "");
                    }
                    else
                    {
                        _unlockConfirmingDialog.txtBrowserFile.Text = dlg.SelectedPath + fileName;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the unlock dialog with fullPath as the starting target. Yes means copy and any
        /// other result means cancel. fullPath is replaced by the box's text whatever the result,
        /// so callers check the returned UnlockType first.
        /// </summary>
        public UnlockType ShowUnlockComfirmingDialog(ref string fullPath)
        {
            var logoBase64 = ReadWriteSettingsXML.Instance._logoBase64Current;
            if (logoBase64 != null)
            {
                //picture box show logo
                Bitmap image = ConvertBase64ToImage(logoBase64);
                _unlockConfirmingDialog.ptbLogo.Image = image;
                _unlockConfirmingDialog.ptbLogo.SizeMode = PictureBoxSizeMode.StretchImage;

            }

            _unlockConfirmingDialog.CancelBtn.Text = LanguageManager.Instance()["btnCancel"];
            _unlockConfirmingDialog.CopyBtn.Text = LanguageManager.Instance()["btnCopy"];
            _unlockConfirmingDialog.BrowserBtn.Text = LanguageManager.Instance()["btnBrowser"];
            _unlockConfirmingDialog.txtBrowserFile.Text = fullPath;
            _unlockConfirmingDialog.StartPosition = FormStartPosition.CenterScreen;

            UnlockType actionResult = UnlockType.Cancel;
            DialogResult showResult = _unlockConfirmingDialog.ShowDialog();
            switch (showResult)
            {
                case DialogResult.Cancel:
                    actionResult = UnlockType.Cancel;
                    break;
                case DialogResult.Yes:
                    actionResult = UnlockType.Copy;
                    break;
            }

            fullPath = _unlockConfirmingDialog.txtBrowserFile.Text;
            return actionResult;
        }

        #endregion

        #region public function

        /// <summary>
        /// Remove license
        /// </summary>
        /// <param name="license"></param>
        private void RemoveLicense(DocumentLicense license)
        {
            // Reads the stored directory again, removes the first entry with the same ContentId
            // and saves. The directory object the caller holds is a separate object and does not
            // change. Nothing happens when no matching entry is stored.
            if (license != null)
            {
                DocumentLicenseDirectory lstLicensesDocument = GetLicenseList();
                if (lstLicensesDocument != null)
                {
                    if (lstLicensesDocument.DocumentLicenseList != null && lstLicensesDocument.DocumentLicenseList.Count > 0)
                    {
                        DocumentLicense removeDocumentLicense = lstLicensesDocument.DocumentLicenseList.Find(vLicense => vLicense.ContentId.Equals(license.ContentId));
                        if (removeDocumentLicense != null)
                        {
                            lstLicensesDocument.DocumentLicenseList.Remove(removeDocumentLicense);
                            SaveLicenses(lstLicensesDocument);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Remove license
        /// </summary>
        /// <param name="license"></param>
        private void RemoveLicenseExpire(DocumentLicense license)
        {
            // Removes the stored license for this ContentId the same way: read again, remove the
            // first match, save.
            if (license != null)
            {
                DocumentLicenseDirectory lstLicensesDocument = GetLicenseList();
                if (lstLicensesDocument != null)
                {
                    if (lstLicensesDocument.DocumentLicenseList != null && lstLicensesDocument.DocumentLicenseList.Count > 0)
                    {
                        DocumentLicense removeDocumentLicense = lstLicensesDocument.DocumentLicenseList.Find(vLicense => vLicense.ContentId.Equals(license.ContentId));
                        if (removeDocumentLicense != null)
                        {
                            lstLicensesDocument.DocumentLicenseList.Remove(removeDocumentLicense);
                            SaveLicenses(lstLicensesDocument);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Save licenses
        /// </summary>
        /// <param name="documentDirectory"></param>
        private void SaveLicenses(DocumentLicenseDirectory documentDirectory)
        {
            //convert list to string
            string serializeString = Util.Serialize(documentDirectory);

            //Encript string
            string ecryptString = EncryptSettingInfo(serializeString);
            // GetLicenseList reverses these steps. The directory is serialised, encrypted by
            // EncryptSettingInfo into base64 text, stored in LicenseInfoSetting and saved with the
            // host's settings, so both sides must keep the same key and IV.
            OfficeInstance.LicenseInfoSetting = ecryptString;
            OfficeInstance.SaveSetting();
        }

        /// <summary>
        /// Get license list
        /// </summary>
        /// <returns></returns>
        private DocumentLicenseDirectory GetLicenseList()
        {
            // Returns null when nothing is stored; otherwise the stored text is base64-decoded,
            // AES-decrypted and deserialised. Each call builds new objects, so changes to the
            // result persist only through SaveLicenses. Text that is not valid base64 throws
            // FormatException to the caller.
            string licenseString = OfficeInstance.LicenseInfoSetting;

            if (string.IsNullOrWhiteSpace(licenseString))
            {
                return null;
            }

            //Decrypt string
            EncryptService.AESEncryptor aesEncryptor = new EncryptService.AESEncryptor();
            aesEncryptor.InitialVector = "YOUR_AES_IV_HERE";
            aesEncryptor.Key = "YOUR_AESKEY_HERE";

            byte[] encyptedDatas = Convert.FromBase64String(licenseString);
            byte[] desruptedData = aesEncryptor.Decrypt(encyptedDatas);

            //Convert string to dictionary list
            return Util.Deserialize<DocumentLicenseDirectory>(Encoding.UTF8.GetString(desruptedData));
        }

        /// <summary>
        /// Add license
        /// </summary>
        /// <param name="license"></param>
        private void AddLicense(DocumentLicense license)
        {
            // Stores a license and replaces the first stored entry that has the same ContentId;
            // when nothing is stored, a new directory is started. For example, adding content X
            // while X and Y are stored leaves Y and the new X.
            DocumentLicenseDirectory lstLicenses = new DocumentLicenseDirectory();
            lstLicenses = GetLicenseList();
            if (lstLicenses == null || lstLicenses.DocumentLicenseList == null)
            {
                lstLicenses = new DocumentLicenseDirectory();
                lstLicenses.DocumentLicenseList = new List<DocumentLicense>();
            }
            else
            {
                DocumentLicense existLicense = lstLicenses.DocumentLicenseList.Find(lic => lic.ContentId.Equals(license.ContentId));
                if (existLicense != null)
                {
                    lstLicenses.DocumentLicenseList.Remove(existLicense);
                }
            }
            lstLicenses.DocumentLicenseList.Add(license);
            SaveLicenses(lstLicenses);
        }

        /// <summary>
        /// Encrypt setting info
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="userId"></param>
        private void AddUserInfo(string emailAddress, string userId)
        {
            UserInfo userInfo = new UserInfo();
            userInfo.EmailAddress = emailAddress;
            userInfo.UserId = userId;
            //convert list to string
            EncryptService.AESEncryptor aesEncryptor = new EncryptService.AESEncryptor();
            aesEncryptor.InitialVector = "YOUR_AES_IV_HERE";
            aesEncryptor.Key = "YOUR_AESKEY_HERE";
            string serializeString = Util.Serialize(userInfo);
            //Encript string
            string ecryptString = EncryptSettingInfo(serializeString);
            OfficeInstance.LicenseInfoSetting = string.Empty;
            OfficeInstance.SaveSetting();
        }

        #endregion

        #region Implement ICoreAPI.IDocumentManager interface

        /// <summary>
        /// Encript using AES
        /// </summary>
        /// <param name="planTextSetting"></param>
        /// <returns></returns>
        public string EncryptSettingInfo(string planTextSetting)
        {
            // Encodes the text as UTF-8, AES-encrypts it with the fixed key and IV, and returns
            // base64. DecryptSettingInfo and GetLicenseList reverse it.
            AddInCoreAPI.EncryptService.AESEncryptor aesEncryptor = new AddInCoreAPI.EncryptService.AESEncryptor();
            aesEncryptor.InitialVector = "YOUR_AES_IV_HERE";
            aesEncryptor.Key = "YOUR_AESKEY_HERE";

            byte[] plainDatas = System.Text.Encoding.UTF8.GetBytes(planTextSetting);
            return Convert.ToBase64String(aesEncryptor.Encrypt(plainDatas));
        }

        /// <summary>
        /// Decrypt using AES
        /// </summary>
        /// <param name="encryptString"></param>
        /// <returns></returns>
        public string DecryptSettingInfo(string encryptString)
        {
            // Reverse of EncryptSettingInfo: base64-decode, AES-decrypt, then UTF-8 decode.
            AddInCoreAPI.EncryptService.AESEncryptor aesEncryptor = new AddInCoreAPI.EncryptService.AESEncryptor();
            aesEncryptor.InitialVector = "YOUR_AES_IV_HERE";
            aesEncryptor.Key = "YOUR_AESKEY_HERE";

            byte[] encyptedDatas = Convert.FromBase64String(encryptString);
            byte[] desruptedData = aesEncryptor.Decrypt(encyptedDatas);
            return Encoding.UTF8.GetString(desruptedData);
        }


        /// <summary>
        /// Determine document is open to show save confirming dialog or not.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsDocumentConfirmSave(string path)
        {
            // True only for a listed working path whose document is Opening or Cancel. While a
            // document is waiting, decrypting, saving or encrypting, or when the path is unknown,
            // no save prompt is due.
            bool isConfirmSave = false;
            if (!string.IsNullOrWhiteSpace(path))
            {
                IDocumentModel openDocument = _openingDocumentList.Find(doc => path.Equals(doc.ContentPath));
                if (openDocument != null)
                {
                    if (openDocument.Status == StatusDocument.Opening)
                    {
                        isConfirmSave = true;
                    }
                    else if (openDocument.Status == StatusDocument.Cancel)
                    {
                        isConfirmSave = true;
                    }
                }
            }
            return isConfirmSave;
        }

        /// <summary>
        /// Show a message box
        /// </summary>
        /// <param name="message"></param>
        public void ShowMessageBox(string message, string caption)
        {
            MessageBox.Show(message, caption
               , MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Close bookend document
        /// </summary>
        public void CloseBookendDocument()
        {
            // Clears the open queue so pending decryptions never start. Then, for each listed
            // document, it closes and disposes the processing object and closes the original file
            // in the host. The list entries themselves are kept.
            Logging.Instance.Info("****** Begin Debug DocumentManager_CloseBookendDocument ***** ");

            //clear decrypt queue
            _openQueue.Clear();

                _openingDocumentList.ForEach(doc =>
                    {
                        //get document processing
                        IDocumentProcessing orgDocumentProcessing = GetDocumentProcessing(doc.FullPath);
                        if (orgDocumentProcessing != null)
                        {
                            orgDocumentProcessing.CloseDocument();
                            _originalDocumentProcessings.Remove(orgDocumentProcessing);
                            orgDocumentProcessing.Dispose();
                        }
                        //close document
                        OfficeInstance.CloseDocument(doc.FullPath);
                        

                    });
           

            Logging.Instance.Info("****** End Debug DocumentManager_CloseBookendDocument ***** ");

        }

        /// <summary>
        /// Start Capture
        /// </summary>
        public void StartBlockCapture()
        {
            //Set document type
            CaptureBlock.DocType = OfficeInstance.GetDocumentType();
            //start capture
            CaptureBlock.StartBlockCapture();
        }

        /// <summary>
        /// Stop block capture
        /// </summary>
        public void StopBlockCapture(bool isStopClipboard)
        {
            // Stops capture blocking only when no protected document is listed, so blocking stays
            // on while any remains. The document type is updated either way.
            int openCount = _openingDocumentList.Count;
            
            //Set document type
            CaptureBlock.DocType = OfficeInstance.GetDocumentType();

            if (openCount == 0)
            {
                CaptureBlock.StopBlockCapture(isStopClipboard);
            }
        }

        public void StopBlockCapture()
        {
            // Same rule as the overload above, passing true to CaptureBlock.
            int openCount = _openingDocumentList.Count;

            //Set document type
            CaptureBlock.DocType = OfficeInstance.GetDocumentType();

            if (openCount == 0)
            {
                CaptureBlock.StopBlockCapture(true);
            }
        }

        /// <summary>
        /// Ask user how to save document
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="isClosedDocument"></param>
        /// <returns></returns>
        public SaveType ConfirmSavingType(string fullPath, bool isClosedDocument)
        {
            // Asks how to save a document found by its working path. Only a listed document with
            // an editable license gets a dialog, the normal one or the close-time one, and the
            // choice is recorded in SaveTypeDocument, where EncryptComplete reads it later. Any
            // other document gets Cancel with nothing changed. The lock keeps two prompts from
            // overlapping.
            SaveType saveType = SaveType.Cancel;
            if (!string.IsNullOrEmpty(fullPath))
            {
                Logging.Instance.Info("****** Debug DocumentManager_ConfirmSavingType***** ");
                IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
                lock (_lockConfirmSavingType)
                {
                    if (document != null && document.License.Editable)
                    {
                        if (!isClosedDocument)
                        {
                            saveType = ShowSaveConfirmingDialog(document.FullPath);
                        }
                        else
                        {
                            saveType = ShowDontSaveConfirmingDialog(document.FullPath);
                        }

                        switch (saveType)
                        {
                            case SaveType.Cancel:
                                document.SaveTypeDocument = SaveType.Cancel;
                                break;
                            case SaveType.SaveContentForPrivate:
                                document.SaveTypeDocument = SaveType.SaveContentForPrivate;
                                break;
                            case SaveType.SaveContentForShare:
                                document.SaveTypeDocument = SaveType.SaveContentForShare;
                                break;
                            case SaveType.DontSave:
                                document.SaveTypeDocument = SaveType.DontSave;
                                break;
                        }
                        Logging.Instance.Info("****** DocumentManager_ConfirmSavingType result=" + saveType);
                    }
                }
            }
            return saveType;
        }

        /// <summary>
        /// Check write permission on directory
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static bool HasWritePermissionOnDir(string directory)
        {
            // Probes a folder by creating, writing and deleting tempFile.tmp in it, replacing any
            // file of that name. It returns true for a missing folder, and false only when the
            // write fails with UnauthorizedAccessException or with a message containing is denied;
            // other failures keep true. A probe file found afterwards is deleted, and a successful
            // delete sets the result back to true.
            string tempFileName = "\\tempFile.tmp";
            bool hasPermission = true;
            string tempFilePath = directory + tempFileName;
            if (Directory.Exists(directory))
            {
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
                    fileStream.WriteByte(255);
                }
                catch (Exception ex)
                {
                    if (ex is UnauthorizedAccessException || ex.Message.Contains("is denied"))
                    {
                        hasPermission = false;
                    }
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }

                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                        hasPermission = true;
                    }
                }
                catch
                {
                }
            }
            return hasPermission;
        }

        /// <summary>
        /// Check and normalize file path
        /// </summary>
        /// <param name="newSavePath"></param>
        /// <returns></returns>
        private bool IsValidFilename(ref string newSavePath)
        {
            // Checks a save path and rewrites it in normalised form. A path the DirectoryInfo
            // constructor rejects counts as invalid. Windows-style paths are split on backslashes;
            // an empty or blank part fails, and each part is trimmed, so C:\ a \b.docx becomes
            // C:\a\b.docx. The regex then needs a drive letter and colon, or a leading backslash,
            // followed by backslash-separated names with none of / : * ? < > " |. C:\ alone fails
            // on its empty part, and docs\a.docx fails the regex.
            try
            {
                new DirectoryInfo(newSavePath);
            }
            catch
            {
                return false;
            }

            // This platform's rooted paths ("/folder/file"): every part after the root holds a name.
            if (Path.DirectorySeparatorChar == '/' && newSavePath.StartsWith("/"))
            {
                return !newSavePath.Substring(1).Split('/').Any(part => part.Trim() == string.Empty);
            }
            string[] pathParts = newSavePath.Split('\\');
            string trimmedPart = string.Empty;
            string normalizedPath = string.Empty;
            foreach (string part in pathParts)
            {
                trimmedPart = part.Trim();
                // A UNC path ("\\server\share\...") starts with two empty parts.
                if (trimmedPart == string.Empty && !(newSavePath.StartsWith("\\\\") && normalizedPath.Length < 2))
                {
                    return false;
                }
                // For \\srv\share\a.docx, the first two empty parts pass while the rebuilt path is
                // shorter than two characters, and the rebuilt path is again \\srv\share\a.docx.
                normalizedPath = normalizedPath + trimmedPart + "\\";
            }
            newSavePath = normalizedPath.Substring(0, normalizedPath.Length - 1);

            Regex pathRegex = new Regex("^(([a-zA-Z]\\:)|(\\\\))(\\\\{1}|((\\\\{1})[^\\\\]([^/:*?<>\"|]*))+)$");
            return pathRegex.IsMatch(newSavePath);
        }

        public bool isReadyShowMessageBox { get; set; }

        /// <summary>
        /// user can save file if he has authen before (if user edit file file overwrite or save as copype file will update)
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="isClosedDocument">true when saving on close; false when saving from the save button or document change</param>
        public void SaveContent(string fullPath, bool isClosedDocument)
        {
            // Validates the chosen save path, moves the original there if it differs, prepares key
            // and metadata for the save type, and queues the document for encryption. The path
            // comes from the dialog that matches isClosedDocument, falling back to the other
            // dialog's text when empty. The checks match OpenUnlockDocument, except that the
            // overwrite question comes later, Excel also accepts .xlsm, and existing files get
            // every check. Caption and Name take the new file name at the end, even when nothing
            // was queued.
            this.isReadyShowMessageBox = false;
            //Check save file path
            string newSavePath = String.Empty;
            if (!isClosedDocument)
            {
                newSavePath = _saveConfirmingDialog.txtBrowserFile.Text;
            }
            else
            {
                newSavePath = _dontSaveConfirmingDialog.txtBrowserFile.Text;
            }
            if (newSavePath.Equals(string.Empty))
            {
                Logging.Instance.Info("SaveContent newSavePath is Empty");

                if (!string.Empty.Equals(_dontSaveConfirmingDialog.txtBrowserFile.Text))
                {
                    newSavePath = _dontSaveConfirmingDialog.txtBrowserFile.Text;
                }
                else if (!string.Empty.Equals(_saveConfirmingDialog.txtBrowserFile.Text))
                {
                    newSavePath = _saveConfirmingDialog.txtBrowserFile.Text;
                }
            }

            Logging.Instance.Info("****** Begin Debug DocumentManager_SaveContent ***** newSavePath=" + newSavePath);

            // The document is found by its working path; an unknown path shows the save error and
            // stops before any path checks.
            IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
			if (document == null)
            {
                Logging.Instance.Error("DocumentManager_SaveContent error fullPath=" + fullPath);
                MessageBox.Show(LanguageManager.Instance()["SaveFileException"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }
			Logging.Instance.Info("****** Get opening document document.FullPath=" + document.FullPath);

            //Check filepath is valid regex
            if (!IsValidFilename(ref newSavePath))
            {
                MessageBox.Show(LanguageManager.Instance()["WrongFormatPath"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(newSavePath);
            if (directoryInfo.Extension == string.Empty)
            {
                MessageBox.Show(LanguageManager.Instance()["FileNameBlank"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }
            if (directoryInfo.Name.Replace(directoryInfo.Extension, "").Trim() == string.Empty)
            {
                MessageBox.Show(LanguageManager.Instance()["FileNameBlank"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }


            //Check PermissionToCreate
            try
            {
                string saveFolder = directoryInfo.FullName.Replace(directoryInfo.Name, "");
                DirectoryInfo dirInfo = new DirectoryInfo(saveFolder);
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

                if (!HasWritePermissionOnDir(saveFolder))
                {
                    MessageBox.Show(LanguageManager.Instance()["DontPermissionToCreate"],
                        LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("****** DocumentManager_SaveContent newSavePath=" + newSavePath, ex);
                MessageBox.Show(LanguageManager.Instance()["DontPermissionToCreate"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }




            if (document.Type == DocumentType.Word && directoryInfo.Extension != ".docx")
            {
                MessageBox.Show(LanguageManager.Instance()["MessageExtentionWord"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }

            // Unlike OpenUnlockDocument, an Excel save may also end in .xlsm.
            if (document.Type == DocumentType.Excel && directoryInfo.Extension != ".xlsx" && directoryInfo.Extension != ".xlsm")
            {
                MessageBox.Show(LanguageManager.Instance()["MessageExtentionExcel"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }

            if (document.Type == DocumentType.PowerPoint && directoryInfo.Extension != ".pptx")
            {
                MessageBox.Show(LanguageManager.Instance()["MessageExtentionPPTX"],
                    LanguageManager.Instance()["TitleError"], MessageBoxButtons.OK);
                return;
            }

            // A different target moves the original. After the user agrees to any overwrite, the
            // processing object writes the document to the target through CopyDocument and is then
            // closed and disposed. A new processing object is created on the target, and FullPath
            // switches to it, so later saves write their custom XML parts there. For example,
            // choosing C:\docs\b.docx for an original C:\docs\a.docx makes b.docx the original
            // from then on.
            if (!newSavePath.Equals(document.FullPath) && newSavePath != "")
            {
                Logging.Instance.Info("****** Debug DocumentManager_SaveContent ***** \n User change manual file path");
                #region check if file path existed, notice and repalce file
                if (File.Exists(newSavePath))
                {
                    ShowWaitingDialog(false);
                    if (MessageBox.Show(LanguageManager.Instance()["ConifrmSaveFileMessage"],
                                    LanguageManager.Instance()["TitleWarning"], MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        return;
                    }
                }
                #endregion
                ShowWaitingDialog(true);

                Logging.Instance.Info("SaveContent Change_path " + document.FullPath);

                #region save file
                IDocumentProcessing orgDocumentProcessing = GetDocumentProcessing(document.FullPath);
                if (orgDocumentProcessing != null)
                {
                    orgDocumentProcessing.CopyDocument(newSavePath);
                    orgDocumentProcessing.CloseDocument();
                    _originalDocumentProcessings.Remove(orgDocumentProcessing);
                    orgDocumentProcessing.Dispose();
                }
                Logging.Instance.Info("SaveContent remove_done " + document.FullPath);
                IDocumentProcessing newOrgDocumentProcessing = CreateDocumentProcessing(newSavePath
                    , document.Type);
                // If no processing object could be made, FullPath stays on the old path.
                if (newOrgDocumentProcessing != null)
                {
                    _originalDocumentProcessings.Add(newOrgDocumentProcessing);
                    document.FullPath = newSavePath;
                    Logging.Instance.Info("SaveContent create_new " + document.FullPath);
                }
                #endregion
            }

            #region encrypt file
            IDocumentMetaData revisionContentInfo = null;
            if (document != null)
            {
                Logging.Instance.Info("DocumentManager_SaveContent prepare saving data document.SaveTypeDocument" + document.SaveTypeDocument);
                // A private save keeps the content id and reuses the decryption key and IV for
                // encryption. Any other save type asks the server for a new revision and switches
                // to its metadata, keeping the old metadata in OldMetaData for recovery; without a
                // revision, nothing is queued.
                if (document.SaveTypeDocument == SaveType.SaveContentForPrivate)
                {
                    document.MetaData.AESIVForEncrypt = document.MetaData.AESIVForDecrypt;
                    document.MetaData.AESKeyForEncrypt = document.MetaData.AESKeyForDecrypt;
                    document.OldMetaData = document.MetaData;
                }
                else
                {
                    revisionContentInfo = CreateRevisionForNewContent(document.MetaData.FullBookendServerHost,
                         document.MetaData.ContentId,
                        document.License.UserID);

                    if (revisionContentInfo != null)
                    {
                        // The new revision has its own content id and key but keeps this
                        // document's host, part ids and IV, so the next write uses the same part
                        // ids.
                        revisionContentInfo.BookendServerHost = document.MetaData.BookendServerHost;
                        revisionContentInfo.DataId = document.MetaData.DataId;
                        revisionContentInfo.MetaDataId = document.MetaData.MetaDataId;
                        revisionContentInfo.AESIVForDecrypt = document.MetaData.AESIVForDecrypt;
                        revisionContentInfo.AESIVForEncrypt = document.MetaData.AESIVForDecrypt;
                        document.OldMetaData = document.MetaData;
                        document.MetaData = revisionContentInfo;
                    }
                    else
                    {
                        ShowWaitingDialog(false);
                    }
                }

                if (document.SaveTypeDocument == SaveType.SaveContentForPrivate
                    || (document.SaveTypeDocument == SaveType.SaveContentForShare && revisionContentInfo != null))
                {
                    // DocunmentSaving makes CanCloseDocument refuse to close until
                    // SaveDocumentDowork hands the document to encryption and sets Encrypting.
                    document.Status = StatusDocument.DocunmentSaving;
                    _saveQueue.Enqueue(document);
                    Logging.Instance.Info("DocumentManager_SaveContent add to _saveQueue success");
                }
            }
            #endregion
            // The caption on the working file's window becomes a fixed prefix plus the new file
            // name.
            OfficeInstance.SetCaptionForDocument("Content_KRMSOP_"+directoryInfo.Name, document.ContentPath);
            document.Name = directoryInfo.Name;
            ShowWaitingDialog(false);
        }

        /// <summary>
        /// Perform action for closing document
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public bool CanCloseDocument(string fullPath)
        {
            // False only while a save is queued: SaveContent sets DocunmentSaving, and
            // SaveDocumentDowork replaces it with Encrypting after handing the document on. An
            // unknown path may close.
            IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
            if (document != null && document.Status == StatusDocument.DocunmentSaving)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns -1 for an unknown working path, 1 when its license is editable, and 0 when it is
        /// read-only.
        /// </summary>
        public int CanCloseDocumentWordExcel(string fullPath)
        {
            IDocumentModel document = _openingDocumentList.Find(doc => fullPath.Equals(doc.ContentPath));
            if (document != null)
            {
                if (document.License.Editable == true)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Clears the clipboard only when ClipBoardManagement reports that it has changed.
        /// </summary>
        public void ClearClipBoard()
        {
            if (ClipBoardManagement.Instance.CheckClipboardChanged())
            {
                ClipBoardManagement.Instance.ClearClipboard();
            }
        }

        /// <summary>
        /// Check before save user should save file as new original or overwrite original file
        /// </summary>
        /// <returns></returns>
        public bool CheckOriginalDocument(string fullPath)
        {
            // True when the path is the original file of a listed document; FullPath is compared,
            // not the working path.
            return _openingDocumentList.Find(doc => fullPath.Equals(doc.FullPath)) != null;
        }

        /// <summary>
        /// Get access permission to use ribbon button
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="type">document's type</param>
        /// <returns></returns>
        public bool GetEnabled(string controlId, DocumentType type)
        {
            // Decides ribbon enablement for the active protected document in stages. First the
            // listed save, share, export and insert controls are disabled and the rest enabled.
            // Then a read-only license disables FileSave, a non-printable one the print controls,
            // and a license without unlock status btUnlock, while PowerPoint loses its print
            // controls in any case. With no active document or no license, every control is
            // disabled. For example, btPrint stays enabled on PowerPoint with a printable license,
            // because the PowerPoint list does not include it.
            bool result = false;
            try
            {
                // check if there is an opening document
                IDocumentModel activeDocument = _openingDocumentList.Find(doc => doc.IsActive);
                if (activeDocument != null && activeDocument.License != null)
                {
                    switch (controlId)
                    {
                        case "FileSaveAs":
                            result = false;
                            break;
                        case "TabSave":
                            result = false;
                            break;
                        case "TabShare":
                            result = false;
                            break;
                        case "TabPublish":
                            result = false;
                            break;
                        case "FileDocumentEncrypt":
                            result = false;
                            break;
                        case "GroupSendAsPdf":
                            result = false;
                            break;
                        case "GroupSendAsInternetFax":
                            result = false;
                            break;
                        case "GroupSendAsXps":
                            result = false;
                            break;
                        case "FileSaveAsPdfOrXps":
                            result = false;
                            break;
                        case "HeaderInsertGallery":
                            result = false;
                            break;
                        case "FooterInsertGallery":
                            result = false;
                            break;
                        case "HeaderFooterPageNumberInsert":
                            result = false;
                            break;
                        case "HeaderFooterInsert":
                            result = false;
                            break;
                        case "TextBoxInsertGallery":
                            result = false;
                            break;
                        case "TextBoxInsertExcel":
                            result = false;
                            break;
                        case "TextBoxInsert":
                            result = false;
                            break;
                        case "ObjectSaveAsPicture":
                            result = false;
                            break;
                        case "ShowClipboard":
                            result = false;
                            break;
                        case "ScreenshotInsertGallery":
                            result = false;
                            break;
                        case "ChartInsert":
                            result = false;
                            break;
                        case "FilePublishSlides":
                            result = false;
                            break;
                        case "SheetMoveOrCopy":
                            result = false;
                            break;
                        default:
                            result = true;
                            break;
                    }

                    //If go here -> document be opening
                    if (result)
                    {
                        // Only FileSave depends on Editable; every other control keeps the result
                        // of the first stage.
                        if (activeDocument.License.Editable == false)
                        {
                            if (controlId == "FileSave")
                            {
                                result = activeDocument.License.Editable;
                            }
                            else
                            {
                                result = true;
                            }
                        }
                    }

                    if (result && activeDocument.License.Printable == false)
                    {
                        switch (controlId)
                        {
                            case "PrintPreviewAndPrint":
                                result = false;
                                break;
                            case "TabPrint":
                                result = false;
                                break;
                            case "FilePrintQuick":
                                result = false;
                                break;
                            case "btPrint":
                                result = false;
                                break;
                            default:
                                result = true;
                                break;
                        }
                    }

                    if (result && activeDocument.License.UnlockStatus == false)
                    {
                        if (controlId == "btUnlock")
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }
                    }

                    if (result && type == DocumentType.PowerPoint)
                    {
                        switch (controlId)
                        {
                            case "PrintPreviewAndPrint":
                                result = false;
                                break;
                            case "TabPrint":
                                result = false;
                                break;
                            case "FilePrintQuick":
                                result = false;
                                break;
                            default:
                                result = true;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_GetEnabled Exception ", ex);
            }
            return result;
        }


        /// <summary>
        /// Get access permission to use ribbon button in office 2007
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="type">document's type</param>
        /// <returns></returns>
        public bool GetEnabled2007(string controlId, DocumentType type)
        {
            // Same stages as GetEnabled with a different set of control ids. Its first list has
            // FileSaveAsMenu, MenuPublish and FileSendMenu in place of the tab and group ids, and
            // its print lists use FilePrint and FilePrintMenu.
            bool result = false;
            try
            {
                // check if there is an opening document
                IDocumentModel activeDocument = _openingDocumentList.Find(doc => doc.IsActive);
                if (activeDocument != null && activeDocument.License != null)
                {
                    switch (controlId)
                    {
                        case "FileSaveAs":
                            result = false;
                            break;
                        case "FileSaveAsMenu":
                            result = false;
                            break;
                        case "MenuPublish":
                            result = false;
                            break;
                        case "FileDocumentEncrypt":
                            result = false;
                            break;
                        case "FileSendMenu":
                            result = false;
                            break;
                        case "FileSaveAsPdfOrXps":
                            result = false;
                            break;
                        case "HeaderInsertGallery":
                            result = false;
                            break;
                        case "FooterInsertGallery":
                            result = false;
                            break;
                        case "HeaderFooterPageNumberInsert":
                            result = false;
                            break;
                        case "HeaderFooterInsert":
                            result = false;
                            break;
                        case "TextBoxInsertGallery":
                            result = false;
                            break;
                        case "TextBoxInsertExcel":
                            result = false;
                            break;
                        case "ShowClipboard":
                            result = false;
                            break;
                        case "ScreenshotInsertGallery":
                            result = false;
                            break;
                        case "ChartInsert":
                            result = false;
                            break;
                        case "FilePublishSlides":
                            result = false;
                            break;
                        default:
                            result = true;
                            break;
                    }

                    //If go here -> document be opening
                    if (result)
                    {
                        if (activeDocument.License.Editable == false)
                        {
                            if (controlId == "FileSave")
                            {
                                result = activeDocument.License.Editable;
                            }
                            else
                            {
                                result = true;
                            }
                        }
                    }

                    if (result && activeDocument.License.Printable == false)
                    {
                        switch (controlId)
                        {
                            case "FilePrintQuick":
                                result = false;
                                break;
                            case "FilePrint":
                                result = false;
                                break;
                            case "FilePrintMenu":
                                result = false;
                                break;
                            case "btPrint":
                                result = false;
                                break;
                            default:
                                result = true;
                                break;
                        }
                    }

                    if (result && activeDocument.License.UnlockStatus == false)
                    {
                        if (controlId == "btUnlock")
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }
                    }

                    if (result && type == DocumentType.PowerPoint)
                    {
                        switch (controlId)
                        {
                            case "PrintPreviewAndPrint":
                                result = false;
                                break;
                            case "FilePrintQuick":
                                result = false;
                                break;
                            case "FilePrint":
                                result = false;
                                break;
                            case "FilePrintMenu":
                                result = false;
                                break;
                            default:
                                result = true;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("DocumentManager_GetEnabled2007 Exception ", ex);
            }
            return result;
        }

        /// <summary>
        /// Get accessright when at blank addin
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool GetEnabledDefault(string controlId, DocumentType type)
        {
            // Enables every control, except ScreenshotInsertGallery while any document is listed.
            // Unlike GetEnabled, it does not look at which document is active.
            bool result = true;
            try
            {
                if (_openingDocumentList.Count() > 0)
                {
                    if (controlId == "ScreenshotInsertGallery")
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        #endregion
        #region Print

        public bool CheckPrintDocument()
        {
            // Printing is allowed unless the active document has a license that forbids it. With
            // no active document, or one without a license, it is allowed.
            IDocumentModel activeDocument = _openingDocumentList.Find(doc => doc.IsActive);
            if (activeDocument == null || activeDocument.License == null || activeDocument.License.Printable == true)
                return true;
            else return false;
        }

        #endregion

        private enum DocumentAction
        {
            Save = 0,
            Open = 1
        }
    }
}
