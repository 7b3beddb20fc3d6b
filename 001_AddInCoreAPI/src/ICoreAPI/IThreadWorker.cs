/*
 * Declares a disposable background worker. Handlers subscribe to DoWork and WorkerCompleted,
 * RunAsyncWorker starts it with or without a parameter, and IsBusy reports activity.
 */
using AddInCoreAPI.Model;
using System;

namespace AddInCoreAPI.ICoreAPI
{
    public delegate void WokerCompleteEventHandler(object sender, CompletedEventArgument eventArg);
    public delegate void DoWorkHandler(object sender, DoWorkEventArguments eventArg);

    public interface IThreadWorker : IDisposable
    {
        event DoWorkHandler DoWork;

        event WokerCompleteEventHandler WorkerCompleted;

        bool IsBusy { get; }

        void RunAsyncWorker();

        void RunAsyncWorker(Object parameters);
    }
}
