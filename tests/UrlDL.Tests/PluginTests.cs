using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    /// <summary>
    /// Site plugins that a server grants: assemblies sent as base64, loaded through Plugins and
    /// RemotePlugins as the main window joins them.
    /// </summary>
    public class PluginTests
    {
        const string PluginSource = @"
using System;
using System.Collections.Generic;
using IURLDLPlugins;
using UrlDL;

namespace SitePlugins
{
    public abstract class Base : IURLDLPlugin
    {
        public override bool RecognizeURL(string url) => url.Contains(Tag);
        public override IURLDLJob CreateJob(string url, string outputFile) => null;
        public override string Name => GetType().Name;
        public override PluginInfo Info => new PluginInfo { name = Name, tag = Tag, version = new Version(1, 0), aboutText = ""about"" };
        public override ICollection<IURLDLJob> LoadPersistedJobs(string directory) => new List<IURLDLJob>();
        public override uint PersistJobs(string directory, ICollection<IURLDLJob> jobs) => 0;
        public override void ClearPersistedData() { }
        protected abstract string Tag { get; }
    }

#if LATER
    public class LaterPlugin : Base, IURLDLPluginExt
    {
        public static IJobManager JobManager;
        public LaterPlugin(Common.PluginConfig config) { }
        protected override string Tag => ""later"";
        public void SetJobManager(IJobManager jm) { JobManager = jm; }
        public void JobStopped(IURLDLJob job) { }
    }
#else
    public class SitePlugin : Base
    {
        public SitePlugin(Common.PluginConfig config) { }
        protected override string Tag => ""site"";
    }

    public class SitePlusPlugin : Base
    {
        public static Common.PluginConfig Config;
        public SitePlusPlugin(Common.PluginConfig config) { Config = config; }
        protected override string Tag => ""site"";
    }

    public class BetterDirect : Base
    {
        public BetterDirect(Common.PluginConfig config) { }
        protected override string Tag => ""betterdirect"";
    }

    public class SiteJobManager : IDLManager, IJobManager
    {
        public static List<string> Jobs = new List<string>();
        public static List<string> Plugins = new List<string>();
        public static IPluginManager PluginManager;
        public SiteJobManager(Common.PluginConfig config) { }
        public void Initialise(IPluginManager pluginMan, IJobUIManager uiCreator) { PluginManager = pluginMan; pluginMan.GetPlugins().ForEach(p => Plugins.Add(p.Name)); }
        public void CreateNewJobs(NewJobDetails[] jobs) { }
        public void CreateJob(string url, string outputFile) { Jobs.Add(url + "" "" + outputFile); }
        public void ResumeJob(object jobToken) { }
        public void SuspendJob(object jobToken) { }
        public void CancelJob(object jobToken) { }
        public void StopAllJobs(bool cancel) { }
        public bool HasActiveJobs() => false;
        public void Shutdown(bool cancelActive) { }
        public void SwitchedManagers() { }
    }

    public class Relationships : IPluginExtension
    {
        public List<TypeReplacement> GetRelationships() => new List<TypeReplacement>
        {
            new TypeReplacement(typeof(SitePlusPlugin), typeof(SitePlugin)),
            new TypeReplacement(typeof(BetterDirect), Type.GetType(""UrlDL.zzzDirectDLPlugin, UrlDL"")),
            new TypeReplacement(typeof(SiteJobManager), Type.GetType(""UrlDL.FreeJobManager, UrlDL"")),
        };
    }
#endif
}";

        static Desktop StartSkippingSignIn(string updateUrl)
        {
            var d = new Desktop(updateUrl).Answer("Chrome Embedded Framework", "OK");
            Desktop.Press(Desktop.WaitForForm(f => f is CredentialForm), "Cancel");
            Desktop.WaitUntil(() => AppConfig.GetInstance().RawConfig.recognisers.ContainsKey("site"));
            return d;
        }

        [Fact]
        public void GrantedPluginsReplaceTypesAndTheJobManager()
        {
            var plugins = new JObject
            {
                ["items"] = new JObject
                {
                    ["site"] = new JArray(new JObject { ["data"] = Convert.ToBase64String(Desktop.Compile(PluginSource, "UrlDL.exe")), ["config"] = "site-config" })
                }
            };
            // a plugin that the new job manager asks for later
            var later = new JObject { ["items"] = new JObject { ["later"] = new JArray(new JObject { ["data"] = Convert.ToBase64String(Desktop.Compile("#define LATER" + PluginSource, "UrlDL.exe")) }) } };
            using (TestServer.StartGranting(plugins, out string updateUrl, later))
            using (var d = StartSkippingSignIn(updateUrl))
            {
                var oldManager = d.Window.JobManager;
                string url = "https://site.example/show/1";
                string file = Desktop.NewOutputFile("show.mp4");
                Desktop.OnUI(d.Window, () => Clipboard.SetText(url));
                Desktop.SaveAs(url, file);

                Desktop.WaitUntil(() => d.Window.JobManager != oldManager);
                var manager = d.Window.JobManager.GetType();
                Assert.Equal("SiteJobManager", manager.Name);
                // the new manager took the job after the old one said it was not for it
                var jobs = (System.Collections.Generic.List<string>)manager.GetField("Jobs").GetValue(null);
                Desktop.WaitUntil(() => jobs.Count > 0);
                Assert.Equal(new[] { url + " " + file }, jobs);

                // the replacing types took the place of the ones they replace
                var loaded = (System.Collections.Generic.List<string>)manager.GetField("Plugins").GetValue(null);
                Assert.Equal(new[] { "BetterDirect", "SitePlusPlugin" }, loaded.OrderBy(n => n));
                var config = (IURLDLPlugins.Common.PluginConfig)manager.Assembly.GetType("SitePlugins.SitePlusPlugin").GetField("Config").GetValue(null);
                Assert.Equal("site-config", config.configText);
                Assert.Equal("site-config", config.childConfig.configText);

                // a plugin loaded later gets the job manager too
                var pluginManager = (IPluginManager)manager.GetField("PluginManager").GetValue(null);
                Assert.True(Desktop.OnUI(d.Window, () => pluginManager.EnsurePlugin("later", d.Window)));
                var laterPlugin = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("SitePlugins.LaterPlugin")).Single(t => t != null);
                Assert.Same(d.Window.JobManager, laterPlugin.GetField("JobManager").GetValue(null));
            }
        }

        [Fact]
        public void AnAccountActiveElsewhereIsReported()
        {
            var plugins = new JObject { ["items"] = new JObject(), ["iperror"] = "203.0.113.9" };
            using (TestServer.StartGranting(plugins, out string updateUrl))
            using (var d = StartSkippingSignIn(updateUrl))
            {
                string url = "https://site.example/show/2";
                Desktop.OnUI(d.Window, () => Clipboard.SetText(url));
                Desktop.SaveAs(url, Desktop.NewOutputFile("show.mp4"));
                var box = Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("active at a different ip address - 203.0.113.9"));
                Assert.Contains("Upgrade functionality will not be available.", Desktop.TextOf(box));
                Assert.Equal("LetMeAtIt - Plugin Access Restricted", box.Text);
                Desktop.Press(box, "OK");
            }
        }
    }
}
