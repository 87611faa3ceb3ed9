/*
 * Shows an about dialog with the caller's icon scaled to the picture box, the assembly's major and
 * minor version plus a build date when the launcher stored one, and a link opened through the
 * shared launcher helper.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

namespace UrlDL
{
  public partial class AboutBox : Form
  {
    public AboutBox(Icon picture)
    {
      InitializeComponent();
      // The temporary bitmap is disposed once copied, so the picture box keeps its own copy
      // resized to the box's 64x64 size.
      using (var bitmap = picture.ToBitmap())
      {
        iconBox.Image = new Bitmap(bitmap, this.iconBox.Size);
      }
    }

    private void okButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void websiteLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      // Opens the link text with the desktop's default handler, also under Mono.
      IURLDLPlugins.Common.LaunchUrl(websiteLabel.Text);
    }

    private void AboutBox_Load(object sender, EventArgs e)
    {
      var ver = Assembly.GetExecutingAssembly().GetName().Version;
      var builddate = AppDomain.CurrentDomain.GetData("AppBuildVersion");
      ulong builddateint = 0;

      // StartupInfo stores AppBuildVersion as a ulong; when it is absent the value stays 0, and 0
      // suppresses the build suffix below.
      if (builddate != null)
      {
        builddateint = (ulong)builddate;
      }

      var dt = IURLDLPlugins.Common.UnixTimeToUTCDateTime(builddateint);
      versionBox.Text = string.Format("Net4 Version {0}.{1}{2}", ver.Major, ver.Minor, builddateint == 0 ? "" : " Build " + dt.ToString("dd/MM/yy"));
    }
  }
}
