/*
 * Declares the contracts between the download host and its plugins: batches of new jobs to create,
 * lookup of services that plugins offer, UI services a plugin can call for message boxes, input
 * boxes, menus and browser logins, and the per-job UI entry through which a running job reports
 * status, progress and errors and asks the user for choices or credentials.
 */
using System;
using System.Collections.Generic;

namespace IURLDLPlugins {

    // UI callback lambdas in IPluginUIServices are of this form.
    public delegate void UIMenuItemCallback(UIMenuItem item);

    // Mirrors the MessageBox.ShowModal call in System.Windows.Forms
    public enum WinButtons { OK, OKCancel, YesNo, YesNoCancel, RetryCancel, AbortRetryIgnore }
    public enum WinIcon { Warning, Error, Information, Question }
    public enum WinResult { None, OK, Cancel, Yes, No, Abort, Retry, Ignore, UserClosed }

    public enum CredentialResult { OK, Cancel }

    /// <summary>
    /// Each entry pairs a URL with its output file; CreateNewJobs takes an array so several jobs
    /// can be queued in one call.
    /// </summary>
    public struct NewJobDetails {
        public string url;
        public string outputFile;
    }

    public interface IJobManager {
        void CreateNewJobs(NewJobDetails[] jobs);
    }

    public interface IPluggedService {
        string PluginName { get; }
        string Service { get; }
    }

    // Supplied by MainWindow
    public interface IPluggedServiceProvider {
        IPluggedService GetService(string command);
    }

    public interface IURLDLPluginExt {
        void SetJobManager(IJobManager jm);
        void JobStopped(IURLDLJob job);
    }

    /// <summary>
    /// Inherits IPluggedService, so a history list carries the same plugin name and service string
    /// as any other plugged service.
    /// </summary>
    public interface IPluginHistoryList : IPluggedService {
        List<string> GetDownloadURLs();
    }

    public interface IPluginExtension {
        List<TypeReplacement> GetRelationships();
    }

    // Supplied by IURLDLPluginUI
    public interface IPluginUIServices {
        ICMBWindow CreateCheckedMessageBox(CheckedMessageBoxParams cmbp);
        WinResult ShowMessageBox(string text, string caption, WinButtons buttons, WinIcon icon);
        string SingleInputBox(SingleInputBoxParams ibp);
        void AddMenu(UIMenu menu);
        BrowserLoginResult DoBrowserLogin(BrowserLoginArgs args);
    }

    public interface IJobUIEntry {
        void UpdateStatusText(string text);
        void SetProgressLength(int length);
        void SetProgressVisibility(bool visible);
        void SetProgressToMarquee();

        void TickProgress();
        bool Cancelled { get; set; }
        int PromptForQualityChoice(ICollection<string> qualities);
        Credentials PromptForCredentials(CredentialWindowParams windowParams);
        void SignalJobError(string errorDesc);
        void SetAutoQuality(string quality);
        void SetJobName(string newName);
        void ResetErrorState();
    }

    // Mirrors MessageBox entries in System.Windows.Forms
    public interface ICMBWindow : IDisposable {
        /// <summary>
        /// Being IDisposable, the window returned by CreateCheckedMessageBox belongs to the caller,
        /// who should dispose of it once ShowModal returns.
        /// </summary>
        bool DontShowAgain { get; }
        WinResult ShowModal();
    }
}
