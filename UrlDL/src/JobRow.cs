/*
 * Shows one download job as a bordered row and moves each call from a job onto the UI thread
 * through OnUI. OnUI uses the synchronous Invoke, so a job thread waits until its change has been
 * applied. The prompts rely on that wait: they fill a local inside the UI call and return it
 * afterwards. Button clicks go the other way, handing the job's opaque token to the owner's job
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using IURLDLPlugins;

namespace UrlDL
{
    /// <summary>
    /// One job in the main window's list: its name, status text and progress, and the buttons
    /// that suspend, resume or cancel it. Jobs call it from their own threads, so every change is
    /// made on the UI thread.
    /// </summary>
    class JobRow : UserControl, IJobUIEntry
    {
        /// <summary>
        /// Opaque here; passed back unchanged with every button click.
        /// </summary>
        private readonly object token;
        private readonly MainDlg owner;
        private string jobName;
        private bool cancelled;

        private Label nameLabel;
        private Label statusLabel;
        private ProgressBar progress;
        private Button suspendButton;
        private Button resumeButton;
        private Button cancelButton;

        public JobRow(NewJobUIInfo info, MainDlg mainDlg)
        {
            InitializeComponent();
            token = info.Token;
            owner = mainDlg;
            SetJobName(info.ItemName);
        }

        internal string JobName
        {
            get { return jobName; }
        }

        internal string StatusText
        {
            get { return statusLabel.Text; }
        }

        private void OnUI(Action action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        public void UpdateStatusText(string text)
        {
            OnUI(() => statusLabel.Text = text);
        }

        public void SetProgressLength(int length)
        {
            OnUI(() =>
            {
                progress.Style = ProgressBarStyle.Continuous;
                // Keeps the maximum at least 1. A length of -5, which the progress bar would
                // reject, gives 1, and a length of 0 also gives 1.
                progress.Maximum = Math.Max(length, 1);
                progress.Value = 0;
                progress.Visible = true;
            });
        }

        public void SetProgressVisibility(bool visible)
        {
            OnUI(() => progress.Visible = visible);
        }

        public void SetProgressToMarquee()
        {
            OnUI(() =>
            {
                progress.Style = ProgressBarStyle.Marquee;
                progress.Visible = true;
            });
        }

        public void TickProgress()
        {
            OnUI(() =>
            {
                // Stops at the maximum, so ticks beyond the announced length leave the bar full
                // instead of raising an error. With length 3, a fourth tick changes nothing.
                if (progress.Value < progress.Maximum)
                    progress.Value++;
            });
        }

        public bool Cancelled
        {
            get { return cancelled; }
            set
            {
                // The flag is set at once on the calling thread; only the button update waits for
                // the UI thread. Setting it disables all three buttons, and clearing it enables
                // them again.
                cancelled = value;
                OnUI(() => suspendButton.Enabled = resumeButton.Enabled = cancelButton.Enabled = !value);
            }
        }

        public int PromptForQualityChoice(ICollection<string> qualities)
        {
            int choice = 0;
            OnUI(() =>
            {
                using (var dlg = new Form())
                using (var list = new ListBox { Dock = DockStyle.Fill })
                using (var ok = new Button { Text = "&OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK })
                {
                    dlg.Text = "Choose the quality for " + jobName;
                    // Hides the title-bar buttons, leaving OK as the dialog's only button.
                    dlg.ControlBox = false;
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    list.Items.AddRange(new List<string>(qualities).ToArray());
                    // Preselects the first entry, so pressing OK at once returns 0.
                    list.SelectedIndex = 0;
                    dlg.Controls.Add(list);
                    dlg.Controls.Add(ok);
                    dlg.AcceptButton = ok;
                    dlg.ShowDialog(owner);
                    choice = list.SelectedIndex;
                }
            });
            return choice;
        }

        public Credentials PromptForCredentials(CredentialWindowParams windowParams)
        {
            // Starts as Cancel with empty texts, which is what the caller gets unless the dialog
            // closes with OK.
            var result = new Credentials { result = CredentialResult.Cancel, firstText = string.Empty, secondText = string.Empty };
            OnUI(() =>
            {
                using (var dlg = new CredentialForm(windowParams))
                {
                    if (dlg.ShowDialog(owner) == DialogResult.OK)
                    {
                        result.firstText = dlg.UserData.UserName;
                        result.secondText = dlg.UserData.Password;
                        result.allowPersist = dlg.UserData.Persist;
                        result.result = CredentialResult.OK;
                    }
                }
            });
            return result;
        }

        public void SignalJobError(string errorDesc)
        {
            OnUI(() =>
            {
                statusLabel.ForeColor = Color.Red;
                statusLabel.Text = errorDesc;
            });
        }

        public void ResetErrorState()
        {
            // Restores only the colour; the error text stays until the next status update.
            OnUI(() => statusLabel.ForeColor = SystemColors.ControlText);
        }

        public void SetAutoQuality(string quality)
        {
            // Built from the stored name: Show and 720p give "Show [720p]". A later SetJobName
            // replaces the whole label and drops the quality.
            OnUI(() => nameLabel.Text = $"{jobName} [{quality}]");
        }

        public void SetJobName(string newName)
        {
            // Stored on the calling thread before the label update, so JobName and the quality
            // prompt see the new name at once.
            jobName = newName;
            OnUI(() => nameLabel.Text = newName);
        }

        private void suspendButton_Click(object sender, EventArgs e)
        {
            owner.JobManager.SuspendJob(token);
        }

        private void resumeButton_Click(object sender, EventArgs e)
        {
            owner.JobManager.ResumeJob(token);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            owner.JobManager.CancelJob(token);
        }

        /// <summary>
        /// right is the button's right edge. Each button is 66 wide and placed 70 to the left of
        /// that edge, leaving a 4-pixel gap.
        /// </summary>
        private Button NewButton(string text, int right, EventHandler click)
        {
            var button = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(right - 70, 6),
                Size = new Size(66, 24),
                Text = text
            };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// With width 540 the buttons sit at x 330, 400 and 470. The labels are 316 wide from x 4,
        /// so they end before the first button, and the progress bar spans the row below.
        /// </summary>
        private void InitializeComponent()
        {
            const int width = 540;
            nameLabel = new Label { AutoEllipsis = true, Location = new Point(4, 4), Size = new Size(width - 224, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font(Font, FontStyle.Bold) };
            statusLabel = new Label { AutoEllipsis = true, Location = new Point(4, 22), Size = new Size(width - 224, 16), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            progress = new ProgressBar { Location = new Point(4, 42), Size = new Size(width - 8, 10), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
            suspendButton = NewButton("&Suspend", width - 140, suspendButton_Click);
            resumeButton = NewButton("&Resume", width - 70, resumeButton_Click);
            cancelButton = NewButton("&Cancel", width, cancelButton_Click);
            BorderStyle = BorderStyle.FixedSingle;
            Size = new Size(width, 58);
            Controls.AddRange(new Control[] { nameLabel, statusLabel, progress, suspendButton, resumeButton, cancelButton });
        }
    }
}
