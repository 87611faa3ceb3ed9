/*
 * Opens the main window's menus and works their dialogs as a user would, finding controls by Name
 * and always reading them on the form's UI thread. The options test edits the file name format,
 * goes through both validation prompts, and then starts a second Desktop with freshSettings false
 * to see the values kept. The plugins and about tests read the dialogs' fields. The last test
 * drops a compiled plugin into the plugins folder, to see Reset credentials reach it and Exit
 * write the settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GlacialComponents.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using WinFormsDriver;

namespace UrlDL.Tests
{
    /// <summary>
    /// The main window's menus, used as a user would, without a server.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Reuses the DownloadTests start, so the window is already past the sign-in and no-server
        /// prompts.
        /// </summary>
        static Desktop Start(bool freshSettings = true) => DownloadTests.StartWithoutServer(freshSettings);

        /// <summary>
        /// Returns the first control with the given Name at any depth of the form, cast to T. A
        /// missing name throws from First, and a wrong type throws on the cast.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control =>
            Desktop.OnUI(form, () => (T)Desktop.All(form).First(c => c.Name == name));

        static string TextOf(Form form, string name) => Desktop.OnUI(form, () => Find<Control>(form, name).Text);

        [Fact]
        public void OptionsAreEditedCheckedAndKept()
        {
            using (var d = Start())
            {
                d.ClickMenu("File", "Options...");
                var options = Desktop.WaitForForm(f => f is OptionsForm);
                Assert.Equal("(none)", TextOf(options, "autoQualityChoiceBox"));
                Assert.Equal("Twin Magic.mp4", TextOf(options, "exampleNameText"));

                // the example follows the format as it is typed and as tokens are added
                var format = Find<TextBox>(options, "formatStringText");
                var add = Find<ComboBox>(options, "sectionFormatAddCombo");
                Desktop.OnUI(options, () => format.Text = "{Series} - ");
                // Selecting an entry in the add combo appends its token to the format, and the
                // combo then falls back to index 0; index 6 adds {EpNum} here.
                Desktop.OnUI(options, () => add.SelectedIndex = 6);
                Assert.Equal("{Series} - {EpNum}", format.Text);
                Assert.Equal(0, Desktop.OnUI(options, () => add.SelectedIndex));
                Assert.Equal("DORTEDEX Ride Along - E4.mp4", TextOf(options, "exampleNameText"));
                // The second-last entry clears the format. The last entry, used after the refusal,
                // puts {Episode} in.
                Desktop.OnUI(options, () => add.SelectedIndex = add.Items.Count - 2);
                Assert.Equal("", format.Text);

                // an empty format is refused
                Desktop.Press(options, "OK");
                Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("Please enter a file name pattern")), "OK");
                Desktop.OnUI(options, () => add.SelectedIndex = add.Items.Count - 1);
                Assert.Equal("{Episode}", format.Text);

                // a format with nothing unique asks first
                Desktop.OnUI(options, () => format.Text = "{Series} show");
                Desktop.Press(options, "OK");
                Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("There are no unique elements")), "Cancel");
                // Cancel on the question keeps the options form open, so nothing has been saved
                // yet.
                Assert.True(options.Visible);

                Desktop.OnUI(options, () =>
                {
                    format.Text = "{Series} {SerNum}{EpNum}";
                    // Index 4 of the quality box is stored as 720-3000000 and shown as 720p/3000K
                    // on the next start. ADD_MP4_METADATA is read with a default of true, so a
                    // missing key would also fail the assert.
                    Find<ComboBox>(options, "autoQualityChoiceBox").SelectedIndex = 4;
                    Find<CheckBox>(options, "metadataCheck").Checked = false;
                });
                Desktop.Press(options, "OK");
                // The stored settings are read only after the form has hidden.
                Desktop.WaitUntil(() => !options.Visible);
                Assert.Equal("720-3000000", IURLDLPlugins.Settings.Get<string>("AUTO_QUALITY"));
                Assert.False(IURLDLPlugins.Settings.Get<bool>("ADD_MP4_METADATA", true));
            }

            // kept across starts
            using (var d = Start(freshSettings: false))
            {
                d.ClickMenu("File", "Options...");
                var options = Desktop.WaitForForm(f => f is OptionsForm);
                Assert.Equal("720p/3000K", TextOf(options, "autoQualityChoiceBox"));
                Assert.Equal("{Series} {SerNum}{EpNum}", TextOf(options, "formatStringText"));
                Assert.False(Desktop.OnUI(options, () => Find<CheckBox>(options, "metadataCheck").Checked));
                Desktop.Press(options, "Cancel");
            }
        }

        [Fact]
        public void PluginsListsTheLoadedPluginsAndAllowedUpgrades()
        {
            using (var d = Start())
            {
                d.ClickMenu("File", "Plugins...");
                var about = Desktop.WaitForForm(f => f is PluginAbout);
                var list = Find<GlacialList>(about, "pluginList");
                // Reads the first three columns of the list's only row; Single fails if there are
                // more or fewer rows.
                var row = Desktop.OnUI(about, () => Enumerable.Range(0, 3).Select(i => list.Items.Single().SubItems[i].Text).ToArray());
                // The built-in plugin reports the main assembly's version.
                Assert.Equal(new[] { "DirectDL Lite", typeof(MainDlg).Assembly.GetName().Version.ToString(), "Does direct downloads of URLs" }, row);
                Assert.Equal("None", TextOf(about, "userAllowedPluginsLabel"));
                Assert.StartsWith("Upgrades available to you at ", TextOf(about, "availableLabel"));
                Desktop.Press(about, "OK");
            }
        }

        /// <summary>
        /// Compiled at test time into Keeper.dll, this plugin recognises no URL. Its
        /// ClearPersistedData deletes persist/keeper.bin under the plugin directory, which gives
        /// Reset credentials a visible effect.
        /// </summary>
        const string KeeperSource = @"
using System;
using System.Collections.Generic;
using System.IO;
using IURLDLPlugins;

public class KeeperPlugin : IURLDLPlugin
{
    public KeeperPlugin(Common.PluginConfig config) { }
    public override bool RecognizeURL(string url) => false;
    public override IURLDLJob CreateJob(string url, string outputFile) => null;
    public override string Name => ""Keeper"";
    public override PluginInfo Info => new PluginInfo { name = Name, tag = ""keeper"", version = new Version(1, 0), aboutText = """" };
    public override ICollection<IURLDLJob> LoadPersistedJobs(string directory) => new List<IURLDLJob>();
    public override uint PersistJobs(string directory, ICollection<IURLDLJob> jobs) => 0;
    public override void ClearPersistedData() { File.Delete(Common.GetPluginDirRelativeFileName(""persist/keeper.bin"")); }
}";

        [Fact]
        public void AboutDumpLogResetCredentialsAndExit()
        {
            string plugin = Path.Combine(Desktop.ProgramDir, "plugins", "Keeper.dll");
            string kept = Path.Combine(Desktop.ProgramDir, "plugins", "persist", "keeper.bin");
            // The DLL is written before Start so it loads with the other plugins, and the finally
            // block removes it so later tests start without it.
            File.WriteAllBytes(plugin, Desktop.Compile(KeeperSource, "UrlDL.exe"));
            try
            {
                // This Desktop is not in a using block, because the test closes the program
                // through Exit and then disposes the Desktop itself.
                var d = Start();
                File.WriteAllText(kept, "token");

                d.ClickMenu("Help", "About");
                var about = Desktop.WaitForForm(f => f is AboutBox);
                Assert.Equal("Net4 Version 1.2 Build 14/06/26", TextOf(about, "versionBox"));
                // The address the link click yields must equal the label's shown text.
                Assert.Equal(TextOf(about, "websiteLabel"), Desktop.ClickLink(about, "websiteLabel"));
                Desktop.Press(about, "OK");

                string log = Desktop.NewOutputFile("log.bin");
                d.ClickMenu("Help", "Dump log...");
                Desktop.SaveAs("Save As", "", log);
                Desktop.WaitUntil(() => File.Exists(log));
                byte[] dump = File.ReadAllBytes(log);
                // A dump that begins with PK is a zip archive. Entry names are stored as plain
                // bytes in it, so log1.bin can be found by a text search.
                Assert.Equal("PK", Encoding.ASCII.GetString(dump, 0, 2));
                Assert.Contains("log1.bin", Encoding.ASCII.GetString(dump));

                // the plugin loaded from the plugins folder forgets what it kept
                d.ClickMenu("File", "Reset credentials");
                Desktop.Press(Desktop.WaitForForm(f => Desktop.TextOf(f).Contains("credentials have been cleared")), "OK");
                Assert.False(File.Exists(kept));

                d.ClickMenu("File", "Exit");
                Desktop.WaitUntil(() => d.Window.IsDisposed);
                d.Dispose();
                // PluginOptions is read only after d.Dispose, so the settings checked are the ones
                // written at exit.
                Assert.NotNull(new Settings(Desktop.ProgramDir).Get<JObject>("PluginOptions"));
            }
            finally
            {
                File.Delete(plugin);
            }
        }
    }
}
