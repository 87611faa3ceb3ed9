/*
 * Fills an About dialog: the icon passed to the constructor is shown as a bitmap, and on load the
 * version line is built from the assembly's major and minor version plus an optional build date.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using IURLDLPlugins;


namespace UrlDL
	{
	public partial class AboutBox : Form
		{
		public AboutBox(Icon picture)
			{
			InitializeComponent();
            Bitmap pic = picture.ToBitmap();
			this.iconBox.Image = pic;
			}

		void okButton_Click(Object sender, EventArgs e)
			{
			this.Close();
			}

		void websiteLabel_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
			{
			// Opens the link text with the desktop's default handler, also under Mono.
			Common.LaunchUrl(this.websiteLabel.Text);
			}


		void AboutBox_Load(Object sender, EventArgs e)
			{
			Version prog = Assembly.GetExecutingAssembly().GetName().Version;
			// A missing AppBuildVersion leaves build at 0, so version 2.3 shows only "Net4 Version
			// 2.3" with no build date.
			object bin = AppDomain.CurrentDomain.GetData("AppBuildVersion");
			ulong build = 0;
			if (bin != null)
				build = (ulong)bin;
			
			var UTC = Common.UnixTimeToUTCDateTime(build);
			this.versionBox.Text = $"Net4 Version {prog.Major}.{prog.Minor}{(build == 0 ? "" : " Build " + UTC.ToString("dd/MM/yy"))}";
			}
		}
	}
