/*
 * Asks the user for a user name and password in a modal dialog set up from CredentialWindowParams.
 * The constructor fills the title, banner and field labels, and restores the two toggles from
 * Settings. OK stays disabled until both fields hold text. Clicking OK copies the entries into
 * UserData and writes the toggle states back to Settings before the dialog closes. UserData stays
 * null on any other way out, so a caller can tell a cancelled or closed dialog by that null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UrlDL
{
    /// <summary>
    /// The credential form.
    /// </summary>
    public class CredentialForm : Form
    {
        private IContainer components;
        private TextBox userNameText;
        private TextBox passwordText;
        private CheckBox showPasswordToggle;
        private CheckBox saveCredentialsToggle;
        private Button okButton;
        private Button cancelButton;
        private TextBox bannerTextBox;
        private TextBox userNameBox;
        private TextBox passwordBox;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialForm"/> class.
        /// </summary>
        /// <param name="winParams">
        /// The win params.
        /// </param>
        public CredentialForm(IURLDLPlugins.CredentialWindowParams winParams)
        {
            this.InitializeComponent();
            this.Icon = MainDlg.GetPEIcon();

            this.InitializeUI(winParams);
            // Null means OK was never clicked. Only okButton_Click assigns it.
            this.UserData = null;
            this.userNameText.Focus();
        }

        /// <summary>
        /// The initialize ui.
        /// </summary>
        /// <param name="winParams">
        /// The win params.
        /// </param>
        private void InitializeUI(IURLDLPlugins.CredentialWindowParams winParams)
        {
            this.Text = winParams.title;
            // Splitting on Environment.NewLine with RemoveEmptyEntries drops blank lines. For
            // example, "A\r\n\r\nB" gives two banner lines, not three.
            string[] bannerLines = winParams.messageText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            this.bannerTextBox.Lines = bannerLines;
            // The banner box is 36 high, about two lines. For three or more lines the form grows
            // by 50 passed through DPI.LogicalToDeviceDPI. The banner is anchored top and bottom,
            // so it takes the extra height while the bottom-anchored fields and buttons move down.
            if (bannerLines.Length > 2)
            {
                this.Height += DPI.LogicalToDeviceDPI(this, 50); //make it a bit taller to fit the banner
            }

            // A null or empty label keeps the designer default ("User Name" here, "Password"
            // below).
            if (!string.IsNullOrEmpty(winParams.firstEntryLabel))
            {
                this.userNameBox.Text = winParams.firstEntryLabel;
            }

            if (!string.IsNullOrEmpty(winParams.secondEntryLabel))
            {
                this.passwordBox.Text = winParams.secondEntryLabel;
            }

            var s = Settings.GetInstance();
            // The CheckedChanged handler is already wired by InitializeComponent. If a saved true
            // value is restored here, the handler runs and unmasks the password field. If the
            // value stays false, the field keeps its initial masked state.
            this.showPasswordToggle.Checked = s.Get<bool>(Settings.SHOW_PASSWORD);
            this.saveCredentialsToggle.Checked = s.Get<bool>(Settings.SAVE_CREDENTIALS);
        }

        /// <summary>
        /// The show password toggle_ checked changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void showPasswordToggle_CheckedChanged(object sender, EventArgs e)
        {
            // The password is masked while the toggle is unchecked and shown in plain text while
            // it is checked.
            this.passwordText.UseSystemPasswordChar = !this.showPasswordToggle.Checked;
        }

        /// <summary>
        /// The user name text_ text changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void userNameText_TextChanged(object sender, EventArgs e)
        {
            this.EnableOKButtonIfBothAreFilled();
        }

        /// <summary>
        /// The password text_ text changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void passwordText_TextChanged(object sender, EventArgs e)
        {
            this.EnableOKButtonIfBothAreFilled();
        }

        private void EnableOKButtonIfBothAreFilled()
        {
            // Only length is tested, so whitespace counts. For example, a name of " " with
            // password "x" enables OK.
            this.okButton.Enabled = this.userNameText.Text.Length > 0
                                    && this.passwordText.Text.Length > 0;
        }

        /// <summary>
        /// The ok button_ click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void okButton_Click(object sender, EventArgs e)
        {
            // Runs on Click, before the form closes through okButton's DialogResult.OK, so
            // UserData is set by the time ShowDialog returns.
            this.UserData = new DataEntered();
            this.UserData.Password = this.passwordText.Text;
            this.UserData.UserName = this.userNameText.Text;
            this.UserData.Persist = this.saveCredentialsToggle.Checked;

            // Toggle states are saved only on OK. Cancel or closing the window leaves the stored
            // values unchanged.
            var s = Settings.GetInstance();
            s.Set(Settings.SHOW_PASSWORD, this.showPasswordToggle.Checked);
            s.Set(Settings.SAVE_CREDENTIALS, this.saveCredentialsToggle.Checked);           
        }

        /// <summary>
        /// The data entered class.
        /// </summary>
        public class DataEntered
        {
            /// <summary>
            /// Gets or sets the password.
            /// </summary>
            public string Password { get; set; }
            /// <summary>
            /// Gets or sets the user name.
            /// </summary>
            public string UserName { get; set; }
            /// <summary>
            /// Gets or sets a value indicating whether persist.
            /// </summary>
            public bool Persist { get; set; }
        }

        /// <summary>
        /// Gets or sets the user data.
        /// </summary>
        public DataEntered UserData { get; set; }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // components is checked for null because Dispose can run without it ever having been
            // assigned.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The initialize component.
        /// </summary>
        private void InitializeComponent()
        {
            this.userNameText = new TextBox();
            this.passwordText = new TextBox();
            this.showPasswordToggle = new CheckBox();
            this.saveCredentialsToggle = new CheckBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.bannerTextBox = new TextBox();
            this.userNameBox = new TextBox();
            this.passwordBox = new TextBox();
            this.SuspendLayout();
            // 
            // userNameText
            // 
            this.userNameText.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.userNameText.Location = new Point(75, 53);
            this.userNameText.Name = "userNameText";
            this.userNameText.Size = new Size(271, 20);
            this.userNameText.TabIndex = 3;
            this.userNameText.TextChanged += new EventHandler(this.userNameText_TextChanged);
            // 
            // passwordText
            // 
            this.passwordText.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.passwordText.Location = new Point(75, 81);
            this.passwordText.Name = "passwordText";
            this.passwordText.Size = new Size(271, 20);
            this.passwordText.TabIndex = 4;
            this.passwordText.UseSystemPasswordChar = true;
            this.passwordText.TextChanged += new EventHandler(this.passwordText_TextChanged);
            // 
            // showPasswordToggle
            // 
            this.showPasswordToggle.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.showPasswordToggle.Location = new Point(227, 107);
            this.showPasswordToggle.Name = "showPasswordToggle";
            this.showPasswordToggle.Size = new Size(119, 23);
            this.showPasswordToggle.TabIndex = 5;
            this.showPasswordToggle.Text = "Show &Password";
            this.showPasswordToggle.UseVisualStyleBackColor = true;
            this.showPasswordToggle.CheckedChanged += new EventHandler(this.showPasswordToggle_CheckedChanged);
            // 
            // saveCredentialsToggle
            // 
            this.saveCredentialsToggle.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.saveCredentialsToggle.Location = new Point(10, 107);
            this.saveCredentialsToggle.Name = "saveCredentialsToggle";
            this.saveCredentialsToggle.Size = new Size(211, 23);
            this.saveCredentialsToggle.TabIndex = 6;
            this.saveCredentialsToggle.Text = "&Save Credentials (if possible)";
            this.saveCredentialsToggle.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Enabled = false;
            this.okButton.Location = new Point(141, 137);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(99, 31);
            this.okButton.TabIndex = 7;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(246, 137);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(100, 31);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // bannerTextBox
            // 
            this.bannerTextBox.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.bannerTextBox.BorderStyle = BorderStyle.None;
            this.bannerTextBox.Font = new Font("Microsoft Sans Serif", 8.25F);
            this.bannerTextBox.Location = new Point(10, 11);
            this.bannerTextBox.Multiline = true;
            this.bannerTextBox.Name = "bannerTextBox";
            this.bannerTextBox.ReadOnly = true;
            this.bannerTextBox.Size = new Size(336, 36);
            this.bannerTextBox.TabIndex = 10;
            // 
            // userNameBox
            // 
            this.userNameBox.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            this.userNameBox.BackColor = SystemColors.Control;
            this.userNameBox.BorderStyle = BorderStyle.None;
            this.userNameBox.Enabled = false;
            this.userNameBox.Location = new Point(10, 56);
            this.userNameBox.Name = "userNameBox";
            this.userNameBox.Size = new Size(61, 13);
            this.userNameBox.TabIndex = 11;
            this.userNameBox.TabStop = false;
            this.userNameBox.Text = "User Name";
            // 
            // passwordBox
            // 
            this.passwordBox.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            this.passwordBox.BackColor = SystemColors.Control;
            this.passwordBox.BorderStyle = BorderStyle.None;
            this.passwordBox.Enabled = false;
            this.passwordBox.Location = new Point(10, 84);
            this.passwordBox.Name = "passwordBox";
            this.passwordBox.Size = new Size(61, 13);
            this.passwordBox.TabIndex = 12;
            this.passwordBox.TabStop = false;
            this.passwordBox.Text = "Password";
            // 
            // CredentialForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(354, 178);
            this.Controls.Add(this.passwordBox);
            this.Controls.Add(this.userNameBox);
            this.Controls.Add(this.bannerTextBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.saveCredentialsToggle);
            this.Controls.Add(this.showPasswordToggle);
            this.Controls.Add(this.passwordText);
            this.Controls.Add(this.userNameText);
            this.MaximizeBox = false;
            this.Name = "CredentialForm";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Enter Credentials For ";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
