/*
 * Runs the options dialog. The constructor loads saved settings into the controls and fills the
 * quality and file-name token lists. Edits to the series pattern re-render a sample file name
 * through one SeriesFileFormatter and a fixed dictionary of sample token values. OK checks the
 * pattern before writing every setting back; Cancel closes without writing anything.
 */
using IURLDLPlugins;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UrlDL
{
    internal partial class OptionsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Built once in the constructor and reused. Each check and preview calls ResetFormat
        /// before FormatFileName, so the pattern left by an earlier call has no effect.
        /// </summary>
        SeriesFileFormatter sff = null;
        /// <summary>
        /// Sample value for each token, used only to build the preview and to test whether a
        /// pattern contains any token.
        /// </summary>
        Dictionary<string, string> replacements;

        public OptionsForm()
        {
            InitializeComponent();

            // Each value pairs a height with a bitrate, for example "720-3000000" for 720p at
            // 3000K. The empty value for "(none)" makes okButton_Click remove the setting instead
            // of storing it.
            ListBoxSelectionText[] possibleChoices = new ListBoxSelectionText[] {
                new ListBoxSelectionText("(none)", string.Empty),
                new ListBoxSelectionText("Lowest", "0-0"),
                new ListBoxSelectionText("360p/900K", "360-900000"),
                new ListBoxSelectionText("480p/1500K", "480-1500000"),
                new ListBoxSelectionText("720p/3000K", "720-3000000"),
                new ListBoxSelectionText("1080p/6000K", "1080-6000000"),
                new ListBoxSelectionText("1440p/9000K", "1440-9000000"),
                new ListBoxSelectionText("2160p/15000K", "2160-15000000"),
                new ListBoxSelectionText("Best Possible", "Best")
            };
            autoQualityChoiceBox.DataSource = possibleChoices;
            autoQualityChoiceBox.DisplayMember = "Name";
            autoQualityChoiceBox.ValueMember = "Value";

            // If the saved value matches no entry, the loop changes nothing and the combo keeps
            // the selection that data binding gave it.
            string autoQualityChoice = IURLDLPlugins.Settings.Get<string>(IURLDLPlugins.Settings.AUTO_QUALITY);
            if (!string.IsNullOrEmpty(autoQualityChoice))
            {
                for (int i = 0; i < possibleChoices.Length; i++)
                {
                    if (possibleChoices[i].Value == autoQualityChoice)
                    {
                        autoQualityChoiceBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            tsOutput.Checked = IURLDLPlugins.Settings.Get<bool>(IURLDLPlugins.Settings.DO_TS_OUTPUT);
            subtitleCheck.Checked = IURLDLPlugins.Settings.Get<bool>(IURLDLPlugins.Settings.EXTRACT_SUBTITLES);
            // Passing true here makes metadata, thumbnails and imprecise trims start checked when
            // no value has been saved, while TS output and subtitles start unchecked.
            metadataCheck.Checked = IURLDLPlugins.Settings.Get<bool>(IURLDLPlugins.Settings.ADD_METADATA, true);
            thumbnailCheck.Checked = IURLDLPlugins.Settings.Get<bool>(IURLDLPlugins.Settings.DOWNLOAD_THUMBNAILS, true);
            impreciseTrimCheck.Checked = IURLDLPlugins.Settings.Get<bool>(IURLDLPlugins.Settings.IMPRECISE_TRIMS, true);

            sectionHelpText.Text = "Type in the box and use the dropdown to set the file\nname format for files downloaded as a playlist\nor single videos when no file name is entered";
            string seriesFormat = IURLDLPlugins.Settings.Get<string>(IURLDLPlugins.Settings.SERIES_FILENAME_FORMAT, "{Episode}");
            sff = new SeriesFileFormatter(seriesFormat);
            replacements = new Dictionary<string, string>(5);
            // The handler below works by position. Index 0 is a prompt, the last two entries are
            // commands, and every entry between them is a token to append.
            ListBoxSelectionText[] possibleSectionChoices = new ListBoxSelectionText[] {
                new ListBoxSelectionText("Click to Add:", ""),
                new ListBoxSelectionText("Episode Title", "{Episode}"),
                new ListBoxSelectionText("Episode ID", "{EpID}"),
                new ListBoxSelectionText("Series Name", "{Series}"),
                new ListBoxSelectionText("Airdate", "{Airdate}"),
                new ListBoxSelectionText("Company", "{Company}"),
                new ListBoxSelectionText("Episode Number In Season", "{EpNum}"),
                new ListBoxSelectionText("Season Number", "{SerNum}"),
                new ListBoxSelectionText("(Remove All)", ""),
                new ListBoxSelectionText("(Reset to Default)", ""),
            };
            sectionFormatAddCombo.DataSource = possibleSectionChoices;
            sectionFormatAddCombo.DisplayMember = "Name";
            sectionFormatAddCombo.ValueMember = "Value";
            // The keys must match the tokens offered above so that each token has a value the
            // preview can substitute.
            replacements.Add("{Episode}", "Twin Magic");
            replacements.Add("{Series}", "DORTEDEX Ride Along");
            replacements.Add("{Airdate}", "2016-04-04");
            replacements.Add("{Company}", "DORTEDEX");
            replacements.Add("{EpID}", "10381");
            replacements.Add("{EpNum}", "E4");
            replacements.Add("{SerNum}", "S1");
            // Setting Text raises TextChanged, which calls RefreshExampleName. For that reason sff
            // and replacements must already be set up by this point.
            formatStringText.Text = seriesFormat;

            // The cast treats the enum value as an item index, so the enum values 0 to 2 must line
            // up with "Ask", "Always Download" and "Always Ignore".
            IURLDLPlugins.Settings.DownloadDuplicateAnswer dda = IURLDLPlugins.Settings.Get<IURLDLPlugins.Settings.DownloadDuplicateAnswer>(IURLDLPlugins.Settings.DOWNLOAD_DUPLICATES, IURLDLPlugins.Settings.DownloadDuplicateAnswer.NO_ANSWER);
            duplicateAnswerChoiceBox.SelectedIndex = (int)dda;
        }

        /// <summary>
        /// Removes the first "{Series}" (matched ignoring case) and formats what is left. If the
        /// output equals the trimmed text, no other token was substituted, so {Series} was the only
        /// variable part. A second "{Series}" would remain and be substituted, which gives false.
        /// This also leaves sff holding the trimmed pattern.
        /// </summary>
        bool IsSeriesTheOnlyFormat(string formatText)
        {
            bool result = false;
            int index = formatText.IndexOf("{Series}", StringComparison.OrdinalIgnoreCase);
            if (index != -1)
            {

                formatText = formatText.Remove(index, "{Series}".Length);
                string testOutput = sff.ResetFormat(formatText).FormatFileName(replacements);

                result = testOutput == formatText;
            }

            return result;
        }

        /// <summary>
        /// Both checks run before any Set call, so an empty pattern or a Cancel on the warning
        /// returns without saving anything. A pattern that formats to itself contains no token that
        /// gets substituted, so every download would share one base name.
        /// </summary>
        void okButton_Click(object sender, EventArgs e)
        {
            string formatText = formatStringText.Text;
            if (string.IsNullOrEmpty(formatText))
            {
                string msg = "Please enter a file name pattern for series downloads";
                MessageBox.Show(this, msg, "LetMeAtIt Options", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            string formatOutput = sff.ResetFormat(formatText).FormatFileName(replacements);
            if (formatOutput == formatText || IsSeriesTheOnlyFormat(formatText))
            {
                string msg = string.Format("There are no unique elements in the series file name format. This will lead to downloads named:\n{0}.mp4, {0}2.mp4, {0}3.mp4, etc\nClick Cancel to keep editing or OK to accept this", formatOutput);
                if (MessageBox.Show(this, msg, "LetMeAtIt Options", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                {
                    return;
                }
            }

            // SelectedValue is the bound item's Value string. An empty value removes the setting
            // instead of saving an empty string.
            string qualityChoice = (string)autoQualityChoiceBox.SelectedValue;
            if (string.IsNullOrEmpty(qualityChoice))
            {
                IURLDLPlugins.Settings.RemoveSetting(IURLDLPlugins.Settings.AUTO_QUALITY);
            }
            else
            {
                IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.AUTO_QUALITY, qualityChoice);
            }
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.SERIES_FILENAME_FORMAT, formatStringText.Text);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.DO_TS_OUTPUT, tsOutput.Checked);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.EXTRACT_SUBTITLES, subtitleCheck.Checked);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.ADD_METADATA, metadataCheck.Checked);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.DOWNLOAD_THUMBNAILS, thumbnailCheck.Checked);
            IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.IMPRECISE_TRIMS, impreciseTrimCheck.Checked);

            // SelectedIndex is -1 when no list item is selected, and in that case the stored
            // answer is left as it was.
            int dda = duplicateAnswerChoiceBox.SelectedIndex;
            if (dda >= 0 && dda <= 2)
            {
                IURLDLPlugins.Settings.Set(IURLDLPlugins.Settings.DOWNLOAD_DUPLICATES, (IURLDLPlugins.Settings.DownloadDuplicateAnswer)dda);
            }

            Close();
        }

        /// <summary>
        /// Closes without calling Settings.Set, so every edit made in the dialog is discarded.
        /// </summary>
        void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The preview always ends in ".mp4", whatever the TS output box is set to.
        /// </summary>
        void RefreshExampleName()
        {
            string formatString = formatStringText.Text;
            sff.ResetFormat(formatString);
            exampleNameText.Text = sff.FormatFileName(replacements) + ".mp4";
        }

        /// <summary>
        /// Example with 10 items: picking "Season Number" (index 7) passes 7 &lt; 8 and appends
        /// "{SerNum}". Index 8 clears the text, and index 9 reloads the saved pattern, not the
        /// current edits. Setting the index back to 0 raises this handler again, and the &gt; 0
        /// test ignores that call. This lets the same entry be picked again.
        /// </summary>
        void sectionFormatAddCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            int changedIndex = sectionFormatAddCombo.SelectedIndex;
            if (changedIndex > 0)
            {
                if (changedIndex < sectionFormatAddCombo.Items.Count - 2)
                {
                    formatStringText.Text += (string)sectionFormatAddCombo.SelectedValue;
                }
                else if (changedIndex == sectionFormatAddCombo.Items.Count - 2)
                {
                    formatStringText.Text = string.Empty;
                }
                else
                {
                    formatStringText.Text = IURLDLPlugins.Settings.Get<string>(IURLDLPlugins.Settings.SERIES_FILENAME_FORMAT, "{Episode}");
                }

                sectionFormatAddCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Runs for typed edits and for the changes made by the combo, so the preview always
        /// follows the text box.
        /// </summary>
        void formatStringText_TextChanged(object sender, EventArgs e)
        {
            RefreshExampleName();
        }
    }
}
