namespace RaltaDor
{
    partial class MainWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetTokensToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dumpLogToFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutRaltaDorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.howToUseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.masterContainer = new System.Windows.Forms.SplitContainer();
            this.forwardButton = new System.Windows.Forms.Button();
            this.backButton = new System.Windows.Forms.Button();
            this.urlText = new System.Windows.Forms.TextBox();
            this.copyUrlButton = new System.Windows.Forms.Button();
            this.startupLabel = new System.Windows.Forms.Label();
            this.browserTooltip = new System.Windows.Forms.ToolTip(this.components);
            this.mainMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.masterContainer)).BeginInit();
            this.masterContainer.Panel1.SuspendLayout();
            this.masterContainer.Panel2.SuspendLayout();
            this.masterContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Size = new System.Drawing.Size(938, 24);
            this.mainMenu.TabIndex = 0;
            this.mainMenu.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.resetTokensToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // resetTokensToolStripMenuItem
            // 
            this.resetTokensToolStripMenuItem.Name = "resetTokensToolStripMenuItem";
            this.resetTokensToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.resetTokensToolStripMenuItem.Text = "Reset Tokens";
            this.resetTokensToolStripMenuItem.Click += new System.EventHandler(this.resetTokensToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeyDisplayString = "Alt-F4";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.dumpLogToFileToolStripMenuItem,
            this.aboutRaltaDorToolStripMenuItem,
            this.howToUseToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // dumpLogToFileToolStripMenuItem
            // 
            this.dumpLogToFileToolStripMenuItem.Name = "dumpLogToFileToolStripMenuItem";
            this.dumpLogToFileToolStripMenuItem.Size = new System.Drawing.Size(211, 22);
            this.dumpLogToFileToolStripMenuItem.Text = "&Dump Log To File";
            this.dumpLogToFileToolStripMenuItem.Click += new System.EventHandler(this.dumpLogMenuItem_Click);
            // 
            // aboutRaltaDorToolStripMenuItem
            // 
            this.aboutRaltaDorToolStripMenuItem.Name = "aboutRaltaDorToolStripMenuItem";
            this.aboutRaltaDorToolStripMenuItem.Size = new System.Drawing.Size(211, 22);
            this.aboutRaltaDorToolStripMenuItem.Text = "&About RaltaDor";
            this.aboutRaltaDorToolStripMenuItem.Click += new System.EventHandler(this.aboutRaltaDorToolStripMenuItem_Click);
            // 
            // howToUseToolStripMenuItem
            // 
            this.howToUseToolStripMenuItem.Name = "howToUseToolStripMenuItem";
            this.howToUseToolStripMenuItem.Size = new System.Drawing.Size(211, 22);
            this.howToUseToolStripMenuItem.Text = "&How To Use RaltaDor";
            this.howToUseToolStripMenuItem.Click += new System.EventHandler(this.howToUseToolStripMenuItem_Click);
            // 
            // masterContainer
            // 
            this.masterContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.masterContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.masterContainer.IsSplitterFixed = true;
            this.masterContainer.Location = new System.Drawing.Point(0, 24);
            this.masterContainer.Name = "masterContainer";
            this.masterContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // masterContainer.Panel1
            // 
            this.masterContainer.Panel1.Controls.Add(this.forwardButton);
            this.masterContainer.Panel1.Controls.Add(this.backButton);
            this.masterContainer.Panel1.Controls.Add(this.urlText);
            this.masterContainer.Panel1.Controls.Add(this.copyUrlButton);
            this.masterContainer.Panel1MinSize = 32;
            // 
            // masterContainer.Panel2
            // 
            this.masterContainer.Panel2.Controls.Add(this.startupLabel);
            this.masterContainer.Size = new System.Drawing.Size(938, 402);
            this.masterContainer.SplitterDistance = 32;
            this.masterContainer.TabIndex = 0;
            this.masterContainer.TabStop = false;
            // 
            // forwardButton
            // 
            this.forwardButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.forwardButton.Enabled = false;
            this.forwardButton.Location = new System.Drawing.Point(47, 4);
            this.forwardButton.Name = "forwardButton";
            this.forwardButton.Size = new System.Drawing.Size(35, 27);
            this.forwardButton.TabIndex = 2;
            this.forwardButton.UseVisualStyleBackColor = true;
            this.forwardButton.EnabledChanged += new System.EventHandler(this.forwardButton_EnabledChanged);
            this.forwardButton.Click += new System.EventHandler(this.forwardButton_Click);
            // 
            // backButton
            // 
            this.backButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.backButton.Enabled = false;
            this.backButton.Location = new System.Drawing.Point(3, 4);
            this.backButton.Name = "backButton";
            this.backButton.Size = new System.Drawing.Size(35, 27);
            this.backButton.TabIndex = 1;
            this.backButton.UseVisualStyleBackColor = true;
            this.backButton.EnabledChanged += new System.EventHandler(this.backButton_EnabledChanged);
            this.backButton.Click += new System.EventHandler(this.backButton_Click);
            // 
            // urlText
            // 
            this.urlText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.urlText.Location = new System.Drawing.Point(88, 7);
            this.urlText.Name = "urlText";
            this.urlText.Size = new System.Drawing.Size(709, 20);
            this.urlText.TabIndex = 3;
            this.browserTooltip.SetToolTip(this.urlText, "Current URL");
            // 
            // copyUrlButton
            // 
            this.copyUrlButton.Dock = System.Windows.Forms.DockStyle.Right;
            this.copyUrlButton.Enabled = false;
            this.copyUrlButton.Location = new System.Drawing.Point(803, 0);
            this.copyUrlButton.Name = "copyUrlButton";
            this.copyUrlButton.Size = new System.Drawing.Size(135, 32);
            this.copyUrlButton.TabIndex = 4;
            this.copyUrlButton.Text = "Copy &URL To LetMeAtIt";
            this.copyUrlButton.UseVisualStyleBackColor = true;
            this.copyUrlButton.Click += new System.EventHandler(this.copyUrlButton_Click);
            // 
            // startupLabel
            // 
            this.startupLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.startupLabel.AutoSize = true;
            this.startupLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.startupLabel.Location = new System.Drawing.Point(303, 157);
            this.startupLabel.Name = "startupLabel";
            this.startupLabel.Size = new System.Drawing.Size(328, 31);
            this.startupLabel.TabIndex = 0;
            this.startupLabel.Text = "Starting Up. Please wait...";
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(938, 426);
            this.Controls.Add(this.masterContainer);
            this.Controls.Add(this.mainMenu);
            this.MinimumSize = new System.Drawing.Size(300, 400);
            this.Name = "MainWindow";
            this.Text = "RaltaDor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainWindow_FormClosing);
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.Resize += new System.EventHandler(this.MainWindow_Resize);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.masterContainer.Panel1.ResumeLayout(false);
            this.masterContainer.Panel1.PerformLayout();
            this.masterContainer.Panel2.ResumeLayout(false);
            this.masterContainer.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.masterContainer)).EndInit();
            this.masterContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem dumpLogToFileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutRaltaDorToolStripMenuItem;
        private System.Windows.Forms.SplitContainer masterContainer;
        private System.Windows.Forms.TextBox urlText;
        private System.Windows.Forms.Button copyUrlButton;
        private System.Windows.Forms.Label startupLabel;
        private System.Windows.Forms.ToolTip browserTooltip;
        private System.Windows.Forms.Button backButton;
        private System.Windows.Forms.Button forwardButton;
        private System.Windows.Forms.ToolStripMenuItem howToUseToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resetTokensToolStripMenuItem;
    }
}
