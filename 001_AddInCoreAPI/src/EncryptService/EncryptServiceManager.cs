namespace AddInCoreAPI.EncryptService
{
    using AddInCoreAPI.ICoreAPI;
    using AddInCoreAPI.Utility;
    using System;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>
    /// Runs document decryption and encryption on background workers
    /// </summary>
    public class EncryptServiceManager : IEncryptServiceManager
    {
        #region Members
        /// <summary>
        /// Locker object
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Thread worker to decrypt
        /// </summary>
        private ThreadWorker _workerDecrypt;
        /// <summary>
        /// Thread worker to encrypt
        /// </summary>
        private ThreadWorker _workerEncrypt;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="EncryptServiceManager"/> class.
        /// </summary>
        public EncryptServiceManager()
        {
            // Each direction has its own worker, so one decrypt and one encrypt can run at the
            // same time. A second request in the same direction is turned away while the worker is
            // busy.
            _workerDecrypt = new ThreadWorker();
            _workerDecrypt.DoWork += new DoWorkHandler(WorkerDecryptDoWork);
            _workerDecrypt.WorkerCompleted += new WokerCompleteEventHandler(WorkerDecryptCompleted);

            _workerEncrypt = new ThreadWorker();
            _workerEncrypt.DoWork += new DoWorkHandler(WorkerEncryptDoWork);
            _workerEncrypt.WorkerCompleted += new WokerCompleteEventHandler(WorkerEncryptCompleted);
        }

        /// <summary>
        /// Event handler when the DecryptCompleted
        /// </summary>
        public event DecryptEncryptCompletedHanlder DecryptCompleted;

        /// <summary>
        /// Event handler when the EncryptCompleted
        /// </summary>
        public event DecryptEncryptCompletedHanlder EncryptCompleted;

        /// <summary>
        /// Check background threader is available for using
        /// </summary>
        /// <returns>true if the worker is not busy</returns>
        public bool AvailableService(bool isDecryptService)
        {
            bool resultCheck = false;
            if (isDecryptService)
            {
                // This is a snapshot only; the worker can become busy straight after the check, so
                // a true result does not reserve the service.
                resultCheck = !_workerDecrypt.IsBusy;
            }
            else
            {
                resultCheck = !_workerEncrypt.IsBusy;
            }

            return resultCheck;

        }

        public void AddDocumentDecrypt(IDocumentModel document)
        {
            Logging.Instance.Info("AddDocumentDecrypt isUnlock=" + document.IsUnlock + "| document.Status" + document.Status);
            // If the worker is busy, the document is not queued. WorkerDecryptCompleted is called
            // on the calling thread with an Error and no Result, and listeners are told with null.
            _workerDecrypt.RunAsyncWorker(document);
        }

        public void AddDocumentEncrypt(IDocumentModel document)
        {
            _workerEncrypt.RunAsyncWorker(document);
        }

        /// <summary>
        /// Event handler when the worker DoWork
        /// </summary>
        private void WorkerDecryptDoWork(object sender, Model.DoWorkEventArguments eventArg)
        {
            var document = (IDocumentModel)eventArg.Arguments;
            Logging.Instance.Info("WorkerDecryptDoWork document.IsUnlock=" + document.IsUnlock);
            AESEncryptor encryptor = new AESEncryptor();

            //Init inital vector and key and other parameter
            encryptor.InitialVectorInByte = document.MetaData.AESIVInBytesForDecrypt;
            encryptor.KeyInByte = document.MetaData.AESKeyInBytesForDecrypt;
            encryptor.KeySize = Constant.KeySizeForAES;
            encryptor.Mode = CipherMode.CBC;
            encryptor.PaddingMode = PaddingMode.PKCS7;

            // Decryt and save content to document..
            document.PlainData = encryptor.Decrypt(document.EncryptedData);
           eventArg.Result = document;
           
        }

        /// <summary>
        ///  Event handler when the worker Completed
        /// </summary>
        /// <param name="eventArg"></param>
        ///
        private void WorkerDecryptCompleted(object sender, Model.CompletedEventArgument eventArg)
        {
            Logging.Instance.Info("DecryptCompleted - DecryptCompleted=" + DecryptCompleted);
            // Handlers run on thread-pool threads and on callers' threads. The lock stops two
            // completions from calling listeners at the same time.
            lock (_lock)
            {
                try
                {
                    // If there are no listeners, the finished document is dropped silently.
                    if (DecryptCompleted != null)
                    {
                        IDocumentModel document = (IDocumentModel)eventArg.Result;
                        // A failed or refused run has no Result; listeners get null for it.
                        if (document != null || eventArg.Error != null)
                        {
                            DecryptCompleted(document);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Listener exceptions are logged here so they do not escape onto the
                    // thread-pool thread.
                    Logging.Instance.Error("EncryptServiceManager_WorkerDecryptCompleted Exception ", ex);
                }
            }
        }

        /// <summary>
        /// Event handler when the worker DoWork
        /// </summary>
        private void WorkerEncryptDoWork(object sender, Model.DoWorkEventArguments eventArg)
        {
            var document = (IDocumentModel)eventArg.Arguments;
            Logging.Instance.Info("Run WorkerEncryptDoWork document.FullPath" + document.FullPath + "| document.ContentPath=" + document.ContentPath);

            AESEncryptor encryptor = new AESEncryptor();

            //Init inital vector and key and other parameter
            encryptor.InitialVectorInByte = document.MetaData.AESIVInBytesForEncrypt;
            encryptor.KeyInByte = document.MetaData.AESKeyInBytesForEncrypt;
            encryptor.KeySize = Constant.KeySizeForAES;
            encryptor.Mode = CipherMode.CBC;
            encryptor.PaddingMode = PaddingMode.PKCS7;

            // Encrypt and save content to document..
            document.EncryptedData = encryptor.Encrypt(document.PlainData);
            // UnlockedData is set to the same array as EncryptedData, so both fields share one
            // ciphertext buffer.
            document.UnlockedData = document.EncryptedData;

            eventArg.Result = document;
        }

        /// <summary>
        ///  Event handler when the worker Completed
        /// </summary>
        /// <param name="eventArg"></param>
        ///
        private void WorkerEncryptCompleted(object sender, Model.CompletedEventArgument eventArg)
        {
            lock (_lock)
            {
                try
                {
                    if (EncryptCompleted != null)
                    {
                        IDocumentModel document = (IDocumentModel)eventArg.Result;
                        // A failed or refused run has no Result; listeners get null for it.
                        if (document != null || eventArg.Error != null)
                        {
                            // Called under _lock, so a listener that waits on another completion
                            // in this manager will block.
                            EncryptCompleted(document);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.Error("EncryptServiceManager_WorkerEncryptCompleted Exception ", ex);
                }
            }
        }
    }
}
