using System.Drawing;
using System.IO;
using System.Windows.Forms;
using UrlDL;

namespace RaltaDor
{
    /// <summary>
    /// Shows the help text shipped for a topic, help/&lt;topic&gt;.txt beside the program.
    /// </summary>
    class HelpWindow : Form
    {
        public HelpWindow(string topic)
        {
            Text = "How To Use " + topic;
            Size = new Size(720, 450);
            Controls.Add(new TextBox
            {
                Name = "helpText",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = File.ReadAllText(Path.Combine(Server.GetExePath(), "help", topic + ".txt")),
            });
        }
    }
}
