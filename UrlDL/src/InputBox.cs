/*
 * Builds a fixed-size dialog: a message label over one text box, with OK and Cancel set as the
 * accept and cancel buttons, so Enter and Escape close it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IURLDLPlugins;

namespace UrlDL
{
    /// <summary>
    /// Asks for one line of text. Value is the text when OK closes the box, null otherwise.
    /// </summary>
    public class InputBox : Form
    {
        private Label messageLabel;
        private TextBox valueText;
        private Button okButton;
        private Button cancelButton;

        public InputBox(SingleInputBoxParams ibp)
        {
            InitializeComponent();
            Text = ibp.title;
            messageLabel.Text = ibp.message;
        }

        public string Value
        {
            // Reads DialogResult, so it is meaningful only after ShowDialog returns.
            get { return DialogResult == DialogResult.OK ? valueText.Text : null; }
        }

        private void InitializeComponent()
        {
            messageLabel = new Label();
            valueText = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();

            messageLabel.Location = new Point(10, 10);
            messageLabel.Name = "messageLabel";
            messageLabel.Size = new Size(360, 40);

            valueText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            valueText.Location = new Point(10, 55);
            valueText.Name = "valueText";
            valueText.Size = new Size(360, 20);
            valueText.TabIndex = 0;

            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(214, 88);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 25);
            okButton.TabIndex = 1;
            okButton.Text = "&OK";

            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(295, 88);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 25);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "&Cancel";

            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(380, 123);
            Controls.Add(messageLabel);
            Controls.Add(valueText);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InputBox";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
