/*
 * Declares the contract between a download manager and the UI that shows its jobs. The manager
 * receives a plugin manager and a UI manager in Initialise and refers to jobs through opaque token
 * objects. The UI side creates one entry per job and offers ways to run work on the UI thread:
 * blocking, blocking with a returned value, or asynchronously.
 */
using IURLDLPlugins;
using System;

namespace UrlDL
{
    public interface IDLManager
    {
        void Initialise(IPluginManager pluginMan, IJobUIManager uiCreator);
        void CreateJob(string url, string outputFile);
        void ResumeJob(object jobToken);
        void SuspendJob(object jobToken);
        void CancelJob(object jobToken);
        void StopAllJobs(bool cancel);
        bool HasActiveJobs();
        void Shutdown(bool cancelActive);
        void SwitchedManagers();
    }

    public interface IJobUIManager
    {
        IJobUIEntry CreateNewJobUI(UrlDL.NewJobUIInfo jobInfo);
        /// <summary>
        /// Batch form of CreateNewJobUI, returning one entry for each job info passed in.
        /// </summary>
        IJobUIEntry[] CreateNewJobUIs(UrlDL.NewJobUIInfo[] jobs);
        void MarkJobActive(IJobUIEntry jobUI);
        void RemoveAndDisposeUI(IJobUIEntry jobUI);
        WinResult ShowMessageBox(string text, string caption, WinButtons buttons, WinIcon icon);
        void AskForPluginUpgrade(UpgradeRequiredException ure);
        void PumpEvents();
        void ShowJobException(Exception e, IJobUIEntry jobUi, IURLDLJob job);
        void InvokeOnUIThread(Action action);
        /// <summary>
        /// The result comes back as object, so callers must cast it to the delegate's real return
        /// type.
        /// </summary>
        object InvokeOnUIThreadReturn(Delegate action, params object[] args);
        void AsyncInvokeOnUIThread(Delegate action, params object[] args);
        void JobComplete(IJobUIEntry jobUI);
    }
}
