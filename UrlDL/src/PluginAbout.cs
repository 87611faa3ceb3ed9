/*
 * Shows a dialog listing the loaded plugins with name, version and about text, followed by the
 * time the user's allowed upgrades were valid at and the allowed tags that match a configured
 * upgrade option. The constructor fills the list, appends that time to the label, then calls
 * FormatAllowedPlugins. FormatAllowedPlugins filters the tag array against the configured
 * upgrades, using PlugFinder as the List.Find predicate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GlacialComponents.Controls;

namespace UrlDL
{
	class PluginAbout : Form
	{
		private IContainer components;
		private Button okButton;
		private GlacialList pluginList;
		private Label loadedLabel;
		private Label availableLabel;
		private Label userAllowedPluginsLabel;

		public PluginAbout(List<IURLDLPlugins.PluginInfo> plugins, AppConfig conf)
		{
			InitializeComponent();

			// The designer sets the XP style. Without common controls v6, the list falls back to
			// the plain style.
			if (!Win32.IsComCtlV6Loaded())
			{
				pluginList.ControlStyle = GlacialComponents.Controls.GLControlStyles.Normal;
			}

			// One GLItem per plugin is built into an array, so all rows go in through a single
			// AddRange call.
			GLItem[] items = new GLItem[plugins.Count];
			for (int i = 0; i<plugins.Count; i++)
			{
				IURLDLPlugins.PluginInfo pinfo = plugins[i];

				items[i] = new GLItem();
				// Sub-item positions follow the column order: name, version, about.
				items[i].SubItems[2].Text = pinfo.aboutText;
				items[i].SubItems[1].Text = pinfo.version.ToString();
				items[i].SubItems[0].Text = pinfo.name;
			}

			pluginList.Items.AddRange(items);

			UserAllowedPluginData uapd = conf.UserAllowed;
			// The "g" format gives a short date and time, appended to the designer text "Upgrades
			// available to you at ".
			availableLabel.Text += uapd.ValidAt.ToString("g");
			FormatAllowedPlugins(conf, uapd);
		}

		/// <summary>
		/// Lists only allowed tags that exactly match an upgrade option, case-sensitive. Unmatched
		/// tags are swapped to the end and cut off, so the kept order may change.
		/// </summary>
		void FormatAllowedPlugins(AppConfig conf, UserAllowedPluginData uapd)
		{
			List<JSon.PluginUpgrade> upgrades = conf.RawConfig.upgrades;
			string []    optionArray = uapd.TagArray;

			// no plugins?
			if (IURLDLPlugins.Common.IsContainerNullOrEmpty(optionArray))
			{
				// A null or empty tag array shows "None" rather than an empty label.
				optionArray = new string[]{"None" };
			}
			else
			{
				PlugFinder pf = new PlugFinder();
				// numFound marks the end of the kept tags: entries from numFound onward have been
				// moved there as unmatched.
				int numFound = optionArray.Length;

				for (int i = 0; i<numFound; i++)
				{
					pf.Tag = optionArray[i];
					if (upgrades.Find(pf.HasTag) == null)
					{
						// swap with end
						string tmp = optionArray[numFound-1];
						optionArray[numFound-1] = optionArray[i];
						optionArray[i] = tmp;
						// Example: ["a","x","b"] with x unknown becomes ["a","b","x"]. "b" is then
						// checked at index 1, and the result is "a,b".
						i--; // because it used to be here
						numFound--;
					}
				}

				// keep only the tags that were found
				Array.Resize(ref optionArray, numFound);
			}
			
			userAllowedPluginsLabel.Text    = String.Join(",", optionArray);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			GLColumn nameColumn    = new GLColumn();
			GLColumn versionColumn = new GLColumn();
			GLColumn aboutColumn   = new GLColumn();
			okButton                = new Button();
			pluginList              = new GlacialList();
			loadedLabel             = new Label();
			availableLabel          = new Label();
			userAllowedPluginsLabel = new Label();
			SuspendLayout();

			// okButton
			okButton.Anchor   = AnchorStyles.Bottom;
			okButton.Location = new Point(143, 207);
			okButton.Name     = "okButton";
			okButton.Size     = new Size(110, 22);
			okButton.TabIndex = 0;
			okButton.Text     = "&OK";
			okButton.UseVisualStyleBackColor = true;
			okButton.Click   += new EventHandler(okButton_Click);

			// pluginList
			pluginList.AllowColumnResize      = true;
			pluginList.AllowMultiselect       = false;
			pluginList.AlternateBackground    = Color.DarkGreen;
			pluginList.AlternatingColors      = false;
			pluginList.Anchor                 = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			pluginList.AutoHeight             = true;
			pluginList.BackColor              = SystemColors.ControlLightLight;
			pluginList.BackgroundStretchToFit = false;

			nameColumn.ActivatedEmbeddedType = GLActivatedEmbeddedTypes.None;
			nameColumn.CheckBoxes    = false;
			nameColumn.ImageIndex    = -1;
			nameColumn.Name          = "nameColumn";
			nameColumn.NumericSort   = false;
			nameColumn.Text          = "Name";
			nameColumn.TextAlignment = ContentAlignment.MiddleLeft;
			nameColumn.Width         = 150;

			versionColumn.ActivatedEmbeddedType = GLActivatedEmbeddedTypes.None;
			versionColumn.CheckBoxes    = false;
			versionColumn.ImageIndex    = -1;
			versionColumn.Name          = "versionColumn";
			versionColumn.NumericSort   = false;
			versionColumn.Text          = "Version";
			versionColumn.TextAlignment = ContentAlignment.MiddleLeft;
			versionColumn.Width         = 50;

			aboutColumn.ActivatedEmbeddedType = GLActivatedEmbeddedTypes.None;
			aboutColumn.CheckBoxes    = false;
			aboutColumn.ImageIndex    = -1;
			aboutColumn.Name          = "aboutColumn";
			aboutColumn.NumericSort   = false;
			aboutColumn.Text          = "About";
			aboutColumn.TextAlignment = ContentAlignment.MiddleLeft;
			aboutColumn.Width         = 200;

			pluginList.Columns.AddRange(new GLColumn[] { nameColumn, versionColumn, aboutColumn });
			pluginList.ControlStyle         = GLControlStyles.XP;
			pluginList.FullRowSelect        = true;
			pluginList.GridColor            = SystemColors.Control;
			pluginList.GridLines            = GLGridLines.gridBoth;
			pluginList.GridLineStyle        = GLGridLineStyles.gridSolid;
			pluginList.GridTypes            = GLGridTypes.gridOnExists;
			pluginList.HeaderHeight         = 22;
			pluginList.HeaderVisible        = true;
			pluginList.HeaderWordWrap       = false;
			pluginList.HotColumnTracking    = false;
			pluginList.HotItemTracking      = false;
			pluginList.HotTrackingColor     = Color.LightGray;
			pluginList.HoverEvents          = false;
			pluginList.HoverTime            = 1;
			pluginList.ImageList            = null;
			pluginList.ItemHeight           = 17;
			pluginList.ItemWordWrap         = false;
			pluginList.Location             = new Point(0, 30);
			pluginList.Name                 = "pluginList";
			pluginList.Selectable           = true;
			pluginList.SelectedTextColor    = Color.White;
			pluginList.SelectionColor       = SystemColors.Highlight;
			pluginList.ShowBorder           = true;
			pluginList.ShowFocusRect        = false;
			pluginList.Size                 = new Size(410, 123);
			pluginList.SortType             = SortTypes.InsertionSort;
			pluginList.SuperFlatHeaderColor = Color.White;
			pluginList.TabIndex             = 1;
			pluginList.Text                 = "glacialList1";

			// loadedLabel
			loadedLabel.AutoSize = true;
			loadedLabel.Location = new Point(12, 10);
			loadedLabel.Name     = "loadedLabel";
			loadedLabel.Size     = new Size(90, 13);
			loadedLabel.TabIndex = 2;
			loadedLabel.Text     = "Currently Loaded:";

			// availableLabel
			availableLabel.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left;
			availableLabel.AutoSize = true;
			availableLabel.Location = new Point(12, 165);
			availableLabel.Name     = "availableLabel";
			availableLabel.Size     = new Size(145, 13);
			availableLabel.TabIndex = 3;
			availableLabel.Text     = "Upgrades available to you at ";

			// userAllowedPluginsLabel
			userAllowedPluginsLabel.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left;
			userAllowedPluginsLabel.AutoSize = true;
			userAllowedPluginsLabel.Location = new Point(24, 182);
			userAllowedPluginsLabel.Name     = "userAllowedPluginsLabel";
			userAllowedPluginsLabel.Size     = new Size(63, 13);
			userAllowedPluginsLabel.TabIndex = 4;
			userAllowedPluginsLabel.Text     = "dortedex,impact";

			// PluginAbout
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode       = AutoScaleMode.Font;
			ClientSize          = new Size(410, 233);
			Controls.Add(userAllowedPluginsLabel);
			Controls.Add(availableLabel);
			Controls.Add(loadedLabel);
			Controls.Add(pluginList);
			Controls.Add(okButton);
			Name          = "PluginAbout";
			ShowIcon      = false;
			StartPosition = FormStartPosition.CenterParent;
			Text          = "LetMeAtIt - Plugins";
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Carries the tag so that HasTag can serve as the predicate for List.Find.
		/// </summary>
		class PlugFinder
		{
			public string Tag { get; set; }
			public bool HasTag(JSon.PluginUpgrade plug)
			{
				// The string == operator compares ordinally and case-sensitively, so "Impact" does
				// not match "impact".
				return plug.option == Tag;
			}
		}
	}
}
