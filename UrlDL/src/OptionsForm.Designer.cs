namespace UrlDL
{
    partial class OptionsForm
    {


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.pluginOptionsBox = new System.Windows.Forms.GroupBox();
            this.duplicateAnswerChoiceBox = new System.Windows.Forms.ComboBox();
            this.duplicateLabel = new System.Windows.Forms.Label();
            this.impreciseTrimCheck = new System.Windows.Forms.CheckBox();
            this.autoQualityChoiceBox = new System.Windows.Forms.ComboBox();
            this.qualitySelectLabel = new System.Windows.Forms.Label();
            this.thumbnailCheck = new System.Windows.Forms.CheckBox();
            this.subtitleCheck = new System.Windows.Forms.CheckBox();
            this.metadataCheck = new System.Windows.Forms.CheckBox();
            this.tsOutput = new System.Windows.Forms.CheckBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.sectionNamingBox = new System.Windows.Forms.GroupBox();
            this.sectionHelpText = new System.Windows.Forms.Label();
            this.sectionFormatAddCombo = new System.Windows.Forms.ComboBox();
            this.formatStringText = new System.Windows.Forms.TextBox();
            this.exampleNameText = new System.Windows.Forms.TextBox();
            this.exampleNameLabel = new System.Windows.Forms.Label();
            this.pluginOptionsBox.SuspendLayout();
            this.sectionNamingBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // pluginOptionsBox
            // 
            this.pluginOptionsBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pluginOptionsBox.Controls.Add(this.duplicateAnswerChoiceBox);
            this.pluginOptionsBox.Controls.Add(this.duplicateLabel);
            this.pluginOptionsBox.Controls.Add(this.impreciseTrimCheck);
            this.pluginOptionsBox.Controls.Add(this.autoQualityChoiceBox);
            this.pluginOptionsBox.Controls.Add(this.qualitySelectLabel);
            this.pluginOptionsBox.Controls.Add(this.thumbnailCheck);
            this.pluginOptionsBox.Controls.Add(this.subtitleCheck);
            this.pluginOptionsBox.Controls.Add(this.metadataCheck);
            this.pluginOptionsBox.Controls.Add(this.tsOutput);
            this.pluginOptionsBox.Location = new System.Drawing.Point(13, 12);
            this.pluginOptionsBox.Name = "pluginOptionsBox";
            this.pluginOptionsBox.Size = new System.Drawing.Size(273, 204);
            this.pluginOptionsBox.TabIndex = 7;
            this.pluginOptionsBox.TabStop = false;
            this.pluginOptionsBox.Text = "Plugin Options";
            // 
            // duplicateAnswerChoiceBox
            // 
            this.duplicateAnswerChoiceBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.duplicateAnswerChoiceBox.FormattingEnabled = true;
            this.duplicateAnswerChoiceBox.Items.AddRange(new object[] { "Ask", "Always Download", "Always Ignore" });
            this.duplicateAnswerChoiceBox.Location = new System.Drawing.Point(170, 164);
            this.duplicateAnswerChoiceBox.Name = "duplicateAnswerChoiceBox";
            this.duplicateAnswerChoiceBox.Size = new System.Drawing.Size(97, 21);
            this.duplicateAnswerChoiceBox.TabIndex = 8;
            // 
            // duplicateLabel
            // 
            this.duplicateLabel.AutoSize = true;
            this.duplicateLabel.Location = new System.Drawing.Point(7, 167);
            this.duplicateLabel.Name = "duplicateLabel";
            this.duplicateLabel.Size = new System.Drawing.Size(138, 13);
            this.duplicateLabel.TabIndex = 0;
            this.duplicateLabel.Text = "Redownload duplicate jobs:";
            this.duplicateLabel.UseMnemonic = false;
            // 
            // impreciseTrimCheck
            // 
            this.impreciseTrimCheck.AutoSize = true;
            this.impreciseTrimCheck.Checked = true;
            this.impreciseTrimCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.impreciseTrimCheck.Location = new System.Drawing.Point(6, 111);
            this.impreciseTrimCheck.Name = "impreciseTrimCheck";
            this.impreciseTrimCheck.Size = new System.Drawing.Size(158, 17);
            this.impreciseTrimCheck.TabIndex = 6;
            this.impreciseTrimCheck.Text = "Do &faster but imprecise trims";
            this.impreciseTrimCheck.UseVisualStyleBackColor = true;
            // 
            // autoQualityChoiceBox
            // 
            this.autoQualityChoiceBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.autoQualityChoiceBox.FormattingEnabled = true;
            this.autoQualityChoiceBox.Location = new System.Drawing.Point(170, 137);
            this.autoQualityChoiceBox.Name = "autoQualityChoiceBox";
            this.autoQualityChoiceBox.Size = new System.Drawing.Size(97, 21);
            this.autoQualityChoiceBox.TabIndex = 7;
            // 
            // qualitySelectLabel
            // 
            this.qualitySelectLabel.AutoSize = true;
            this.qualitySelectLabel.Location = new System.Drawing.Point(7, 140);
            this.qualitySelectLabel.Name = "qualitySelectLabel";
            this.qualitySelectLabel.Size = new System.Drawing.Size(154, 13);
            this.qualitySelectLabel.TabIndex = 0;
            this.qualitySelectLabel.Text = "Auto select a quality of at least:";
            this.qualitySelectLabel.UseMnemonic = false;
            // 
            // thumbnailCheck
            // 
            this.thumbnailCheck.AutoSize = true;
            this.thumbnailCheck.Checked = true;
            this.thumbnailCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.thumbnailCheck.Location = new System.Drawing.Point(6, 88);
            this.thumbnailCheck.Name = "thumbnailCheck";
            this.thumbnailCheck.Size = new System.Drawing.Size(127, 17);
            this.thumbnailCheck.TabIndex = 5;
            this.thumbnailCheck.Text = "&Download thumbnails";
            this.thumbnailCheck.UseVisualStyleBackColor = true;
            // 
            // subtitleCheck
            // 
            this.subtitleCheck.AutoSize = true;
            this.subtitleCheck.Location = new System.Drawing.Point(6, 42);
            this.subtitleCheck.Name = "subtitleCheck";
            this.subtitleCheck.Size = new System.Drawing.Size(153, 17);
            this.subtitleCheck.TabIndex = 3;
            this.subtitleCheck.Text = "Extract/Download &subtitles";
            this.subtitleCheck.UseVisualStyleBackColor = true;
            // 
            // metadataCheck
            // 
            this.metadataCheck.AutoSize = true;
            this.metadataCheck.Checked = true;
            this.metadataCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.metadataCheck.Location = new System.Drawing.Point(6, 65);
            this.metadataCheck.Name = "metadataCheck";
            this.metadataCheck.Size = new System.Drawing.Size(150, 17);
            this.metadataCheck.TabIndex = 4;
            this.metadataCheck.Text = "Add &metadata to MP4 files";
            this.metadataCheck.UseVisualStyleBackColor = true;
            // 
            // tsOutput
            // 
            this.tsOutput.AutoSize = true;
            this.tsOutput.Location = new System.Drawing.Point(6, 19);
            this.tsOutput.Name = "tsOutput";
            this.tsOutput.Size = new System.Drawing.Size(204, 17);
            this.tsOutput.TabIndex = 2;
            this.tsOutput.Text = "Output MPEG-&TS files instead of MP4";
            this.tsOutput.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(199, 396);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(87, 23);
            this.cancelButton.TabIndex = 12;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(106, 396);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(87, 23);
            this.okButton.TabIndex = 11;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // sectionNamingBox
            // 
            this.sectionNamingBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sectionNamingBox.Controls.Add(this.sectionHelpText);
            this.sectionNamingBox.Controls.Add(this.sectionFormatAddCombo);
            this.sectionNamingBox.Controls.Add(this.formatStringText);
            this.sectionNamingBox.Controls.Add(this.exampleNameText);
            this.sectionNamingBox.Controls.Add(this.exampleNameLabel);
            this.sectionNamingBox.Location = new System.Drawing.Point(12, 223);
            this.sectionNamingBox.Name = "sectionNamingBox";
            this.sectionNamingBox.Size = new System.Drawing.Size(274, 170);
            this.sectionNamingBox.TabIndex = 8;
            this.sectionNamingBox.TabStop = false;
            this.sectionNamingBox.Text = "Series Download File Naming";
            // 
            // sectionHelpText
            // 
            this.sectionHelpText.AutoSize = true;
            this.sectionHelpText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.sectionHelpText.Location = new System.Drawing.Point(9, 20);
            this.sectionHelpText.Name = "sectionHelpText";
            this.sectionHelpText.Size = new System.Drawing.Size(0, 13);
            this.sectionHelpText.TabIndex = 0;
            // 
            // sectionFormatAddCombo
            // 
            this.sectionFormatAddCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sectionFormatAddCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sectionFormatAddCombo.FormattingEnabled = true;
            this.sectionFormatAddCombo.Location = new System.Drawing.Point(12, 68);
            this.sectionFormatAddCombo.Name = "sectionFormatAddCombo";
            this.sectionFormatAddCombo.Size = new System.Drawing.Size(256, 21);
            this.sectionFormatAddCombo.TabIndex = 9;
            this.sectionFormatAddCombo.SelectedIndexChanged += new System.EventHandler(this.sectionFormatAddCombo_SelectedIndexChanged);
            // 
            // formatStringText
            // 
            this.formatStringText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.formatStringText.Location = new System.Drawing.Point(10, 95);
            this.formatStringText.Name = "formatStringText";
            this.formatStringText.Size = new System.Drawing.Size(258, 20);
            this.formatStringText.TabIndex = 10;
            this.formatStringText.TextChanged += new System.EventHandler(this.formatStringText_TextChanged);
            // 
            // exampleNameText
            // 
            this.exampleNameText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.exampleNameText.Location = new System.Drawing.Point(11, 137);
            this.exampleNameText.Name = "exampleNameText";
            this.exampleNameText.ReadOnly = true;
            this.exampleNameText.Size = new System.Drawing.Size(257, 20);
            this.exampleNameText.TabIndex = 10;
            // 
            // exampleNameLabel
            // 
            this.exampleNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.exampleNameLabel.AutoSize = true;
            this.exampleNameLabel.Location = new System.Drawing.Point(7, 118);
            this.exampleNameLabel.Name = "exampleNameLabel";
            this.exampleNameLabel.Size = new System.Drawing.Size(242, 13);
            this.exampleNameLabel.TabIndex = 0;
            this.exampleNameLabel.Text = "Example Name Using DORTEDEX Ride Along - S01E04";
            // 
            // OptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(298, 427);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.sectionNamingBox);
            this.Controls.Add(this.pluginOptionsBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LetMeAtIt Options";
            this.pluginOptionsBox.ResumeLayout(false);
            this.pluginOptionsBox.PerformLayout();
            this.sectionNamingBox.ResumeLayout(false);
            this.sectionNamingBox.PerformLayout();
            this.ResumeLayout(false);

        }
        
        #endregion

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox pluginOptionsBox;
        private System.Windows.Forms.CheckBox tsOutput;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.GroupBox sectionNamingBox;
        private System.Windows.Forms.TextBox exampleNameText;
        private System.Windows.Forms.Label exampleNameLabel;
        private System.Windows.Forms.TextBox formatStringText;
        private System.Windows.Forms.ComboBox sectionFormatAddCombo;
        private System.Windows.Forms.Label sectionHelpText;
        private System.Windows.Forms.CheckBox metadataCheck;
        private System.Windows.Forms.CheckBox subtitleCheck;
        private System.Windows.Forms.CheckBox thumbnailCheck;
        private System.Windows.Forms.Label qualitySelectLabel;
        private System.Windows.Forms.ComboBox autoQualityChoiceBox;
        private System.Windows.Forms.CheckBox impreciseTrimCheck;
        private System.Windows.Forms.ComboBox duplicateAnswerChoiceBox;
        private System.Windows.Forms.Label duplicateLabel;
    }
}
