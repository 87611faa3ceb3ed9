using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IURLDLPlugins.Tests
{
    /// <summary>
    /// Fresh settings as a host sets them at start: a plugins folder with persist/ under a new
    /// temporary directory.
    /// </summary>
    static class TestHost
    {
        internal static string NewPluginDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "urldltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "persist"));
            Settings.Load(new Dictionary<string, object> { { Settings.TEMP_PLUGINS_DIR, dir } });
            return dir;
        }
    }

    class RecordingJobUI : IJobUIEntry
    {
        public List<string> Errors = new List<string>();
        public List<string> Statuses = new List<string>();
        public int Ticks;
        public CredentialResult CredentialAnswer = CredentialResult.Cancel;

        public void UpdateStatusText(string text) => Statuses.Add(text);
        public void SetProgressLength(int num) { }
        public void SetProgressVisibility(bool visible) { }
        public void SetProgressToMarquee() { }
        public void TickProgress() => Ticks++;
        public bool Cancelled { get; set; }
        public int PromptForQualityChoice(ICollection<string> qualities) => 0;
        public Credentials PromptForCredentials(CredentialWindowParams windowParams) =>
            new Credentials { result = CredentialAnswer, firstText = "user@example.com", secondText = "pw" };
        public void SignalJobError(string errorDesc) => Errors.Add(errorDesc);
        public void SetAutoQuality(string quality) { }
        public void SetJobName(string newName) { }
        public void ResetErrorState() { }
    }

    class AnsweringUIServices : IPluginUIServices
    {
        public List<string> InputBoxTitles = new List<string>();
        public ICMBWindow CreateCheckedMessageBox(CheckedMessageBoxParams cmbp) => null;
        public WinResult ShowMessageBox(string text, string caption, WinButtons buttons, WinIcon icon) => WinResult.OK;
        public string SingleInputBox(SingleInputBoxParams ibp) { InputBoxTitles.Add(ibp.title); return null; }
        public void AddMenu(UIMenu menu) { }
        public BrowserLoginResult DoBrowserLogin(BrowserLoginArgs args) => null;
    }
}
