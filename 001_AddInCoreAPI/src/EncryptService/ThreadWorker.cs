namespace AddInCoreAPI.EncryptService
{
    using System;
    using System.Threading;
    using AddInCoreAPI.ICoreAPI;
    using Microsoft.Win32;
    using AddInCoreAPI.Utility;
    using AddInCoreAPI.Model;

    /// <summary>
    ///  Create a thread worker 
    /// </summary>
    public class ThreadWorker : IThreadWorker, IDisposable
    {
        #region Members          
        /// <summary>
        /// Indicates whether the background thread is busy
        /// </summary>
        private bool _isBusy;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadWorker" /> class.
        /// </summary>
        public ThreadWorker()
        {
            _isBusy = false;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets field SID
        /// </summary>
        /// <value>schema Int64.</value>
        ///
        public long SID
        {
            set;
            get;
        }

        #endregion

        #region Public events
        /// <summary>
        /// Occurs doworkhandler .
        /// </summary>
        public event DoWorkHandler DoWork;

        /// <summary>
        /// Occurs completed worker .
        /// </summary>
        public event WokerCompleteEventHandler WorkerCompleted;

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets or sets a value indicating whether the background thread is busy
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set { _isBusy = value; }
        }

        /// <summary>
        /// Run a background thread
        /// </summary>
        public void RunAsyncWorker()
        {
            // Runs DoWork with null Arguments; the manager's handlers cast and use Arguments, so
            // they would fail on null.
            this.RunWorker(null);
        }

        /// <summary>
        /// Run a background thread
        /// </summary>
        /// <param name="parameters">parameter to pass</param>
        public void RunAsyncWorker(object parameters)
        {
            this.RunWorker(parameters);
        }

        /// <summary>
        /// Releases resources of the worker
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Run a background threadPool
        /// </summary>
        /// <param name="parameters">parameter to pass</param>
        private void RunWorker(object parameters)
        {
            CompletedEventArgument completeEventArgument = new CompletedEventArgument();
            
            // The check and the set are separate steps with no lock, so two callers racing here
            // can both start work.
            if (!this.IsBusy)
            {
                _isBusy = true;

                // The work runs on a thread-pool thread, and WorkerCompleted is raised on that
                // same thread.
                ThreadPool.QueueUserWorkItem(obj =>
                    {
                        try
                        {
                            DoWorkEventArguments eventArguments = new DoWorkEventArguments();
                            eventArguments.Arguments = parameters;
                            eventArguments.Result = null;

                            if (DoWork != null)
                            {
                                DoWork(this, eventArguments);
                            }

                            // eventArguments is never null here, so Result and Cancel are always
                            // copied after DoWork returns.
                            if (eventArguments != null)
                            {
                                completeEventArgument.Result = eventArguments.Result;                                
                                completeEventArgument.Cancelled = eventArguments.Cancel;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from DoWork leaves Result null and sets Error;
                            // WorkerCompleted is still raised.
                            completeEventArgument.Error = ex;
                            Logging.Instance.Error("ThreadWorker_RunWorker Exception ", ex);
                        }

                        if (WorkerCompleted != null)
                        {                            
                            // WorkerCompleted is raised before the busy flag is cleared, so a
                            // listener that calls AvailableService still sees the worker as busy.
                            try
                            {
                                WorkerCompleted(this, completeEventArgument);
                            }
                            catch (Exception ex)
                            {
                                Logging.Instance.Error("ThreadWorker_RunWorker WorkerCompleted Exception ", ex);
                            }
                        }

                        Logging.Instance.Info("WorkerCompleted - set worker _isBusy=false");
                        // The flag is cleared last. A WorkerCompleted handler that throws is
                        // logged above, so the worker is freed all the same.
                        _isBusy = false;
                    });
            }
            else
            {
                // When busy, the request is rejected, not queued. Completion is reported at once
                // on the caller's thread with only Error set.
                completeEventArgument.Error = new Exception("MessageThreadWorkerBusyException");

                if (WorkerCompleted != null)
                {
                    WorkerCompleted(this, completeEventArgument);
                }
            }
        }
        #endregion
    }
}
