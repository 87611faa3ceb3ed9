/*
 * Shows a modal message box with a "don't show this message in future" check box, set up from a
 * CheckedMessageBoxParams. InitUI turns the requested button set into captions and DialogResult
 * values on up to three fixed button slots, and turns the icon choice into a system icon.
 * ShowModal runs ShowDialog on the owner form's thread through Invoke and converts the outcome to
 * a WinResult. DontShowAgain stays readable after ShowModal returns, so the caller can get both
 * the button choice and the check box state from one instance.
 */
using IURLDLPlugins;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UrlDL
{
    /// <summary>
    /// The checked message box.
    /// </summary>
    public class CheckedMessageBox : Form, ICMBWindow
    {
        private IContainer components;
        /// <summary>
        /// A borderless, read-only, multiline TextBox anchored on all four sides, so long messages
        /// wrap inside it and it grows when the form is resized.
        /// </summary>
        private TextBox dialogMessage;
        /// <summary>
        /// Starts unchecked on each new instance. Its state is exposed only through DontShowAgain.
        /// </summary>
        private CheckBox dontShowCheck;
        /// <summary>
        /// The three button slots keep fixed positions. A button whose DialogResult is set closes
        /// the modal dialog with that result when clicked.
        /// </summary>
        private Button rightMostButton;
        private Button middleButton;
        private Button leftButton;
        private PictureBox iconBox;

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckedMessageBox"/> class.
        /// </summary>
        /// <param name="mainform">
        /// The owning form.
        /// </param>
        /// <param name="mbParams">
        /// The mb params.
        /// </param>
        public CheckedMessageBox(Form mainform, CheckedMessageBoxParams mbParams)
        {
            // Must run before InitUI, because InitUI writes to the controls created here and would
            // hit null fields otherwise.
            this.InitializeComponent();
            this.InitUI(mbParams);
            this.Icon = mainform.Icon;
            // ShowModal invokes through this Owner, so the constructor is the only place that
            // makes ShowModal usable.
            this.Owner = mainform;
        }

        /// <summary>
        /// The init ui.
        /// </summary>
        /// <param name="mbParams">
        /// The mb params.
        /// </param>
        private void InitUI(CheckedMessageBoxParams mbParams)
        {
            this.dialogMessage.Text = mbParams.messageText;
            this.Text = mbParams.title;
            // The left button starts hidden, so only AbortRetryIgnore and YesNoCancel show three
            // buttons. The other sets fill just the middle and rightmost slots. A value with no
            // case leaves the placeholder captions and no DialogResult on any button.
            switch (mbParams.buttons)
            {
                case WinButtons.AbortRetryIgnore:
                    this.leftButton.Text = "&Abort";
                    this.leftButton.DialogResult = DialogResult.Abort;
                    this.leftButton.Visible = true;
                    this.middleButton.Text = "&Retry";
                    this.middleButton.DialogResult = DialogResult.Retry;
                    this.rightMostButton.Text = "&Ignore";
                    this.rightMostButton.DialogResult = DialogResult.Ignore;
                    break;

                // This set shows both OK and Cancel; OK is the single-button set.
                case WinButtons.OKCancel:
                    this.middleButton.Text = "&OK";
                    this.middleButton.DialogResult = DialogResult.OK;
                    this.rightMostButton.Text = "&Cancel";
                    this.rightMostButton.DialogResult = DialogResult.Cancel;
                    break;

                case WinButtons.OK:
                    this.middleButton.Visible = false;
                    this.rightMostButton.Text = "&OK";
                    this.rightMostButton.DialogResult = DialogResult.OK;
                    break;

                case WinButtons.RetryCancel:
                    this.middleButton.Text = "&Retry";
                    this.middleButton.DialogResult = DialogResult.Retry;
                    this.rightMostButton.Text = "&Cancel";
                    this.rightMostButton.DialogResult = DialogResult.Cancel;
                    break;

                case WinButtons.YesNo:
                    this.middleButton.Text = "&Yes";
                    this.middleButton.DialogResult = DialogResult.Yes;
                    this.rightMostButton.Text = "&No";
                    this.rightMostButton.DialogResult = DialogResult.No;
                    break;

                case WinButtons.YesNoCancel:
                    this.leftButton.Text = "&Yes";
                    this.leftButton.DialogResult = DialogResult.Yes;
                    this.leftButton.Visible = true;
                    this.middleButton.Text = "&No";
                    this.middleButton.DialogResult = DialogResult.No;
                    this.rightMostButton.Text = "&Cancel";
                    this.rightMostButton.DialogResult = DialogResult.Cancel;
                    break;
            }

            // Stays null for any icon value without a case, which leaves the picture box empty.
            Icon icon = null;
            switch (mbParams.icon)
            {
                case WinIcon.Information:
                    // Information uses the Asterisk system icon, which is the standard information
                    // glyph.
                    icon = SystemIcons.Asterisk;
                    break;
                case WinIcon.Error:
                    icon = SystemIcons.Error;
                    break;
                case WinIcon.Warning:
                    icon = SystemIcons.Warning;
                    break;
                case WinIcon.Question:
                    icon = SystemIcons.Question;
                    break;
                default:
                    break;
            }

            // remove text not used for win 
            this.iconBox.Text = string.Empty;
            if (icon != null)
            {
                // PictureBox.Image takes an Image, not an Icon, so the icon is converted to a
                // bitmap.
                this.iconBox.Image = icon.ToBitmap();
            }
        }

        /// <summary>
        /// Gets a value indicating whether dont show again.
        /// </summary>
        public bool DontShowAgain => this.dontShowCheck.Checked;

        /// <summary>
        /// The show on ui thread.
        /// </summary>
        /// <returns>The <see cref="DialogResult"/>.</returns>
        private DialogResult ShowOnUIThread()
        {
            // Blocks until a button with a DialogResult is clicked or the box is closed. ShowModal
            // calls it only through Invoke on the owner's thread.
            return ShowDialog();
        }

        /// <summary>
        /// The show modal.
        /// </summary>
        /// <returns>
        /// The <see cref="WinResult"/>.
        /// </returns>
        public WinResult ShowModal()
        {
            // Control.Invoke runs the delegate synchronously on the thread that owns Owner's
            // handle and returns its value as object, hence the cast. A worker thread can
            // therefore call ShowModal and block until the user answers.
            DialogResult result = (DialogResult)this.Owner.Invoke(new Func<DialogResult>(ShowOnUIThread));

            // ShowDialog reports Cancel when the box is closed from the title bar. Any result
            // without a case here, such as None, stays None.
            switch (result)
            {
                case DialogResult.Abort:
                    return WinResult.Abort;
                case DialogResult.Cancel:
                    return WinResult.Cancel;
                case DialogResult.Ignore:
                    return WinResult.Ignore;
                case DialogResult.No:
                    return WinResult.No;
                case DialogResult.OK:
                    return WinResult.OK;
                case DialogResult.Retry:
                    return WinResult.Retry;
                case DialogResult.Yes:
                    return WinResult.Yes;
                default:
                    break;
            }

            return WinResult.None;
        }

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
            this.dialogMessage = new TextBox();
            this.dontShowCheck = new CheckBox();
            this.rightMostButton = new Button();
            this.middleButton = new Button();
            this.leftButton = new Button();
            this.iconBox = new PictureBox();
            ((ISupportInitialize)(this.iconBox)).BeginInit();
            this.SuspendLayout();

            // 
            // dialogMessage
            // 
            this.dialogMessage.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right);
            this.dialogMessage.BorderStyle = BorderStyle.None;
            this.dialogMessage.Cursor = Cursors.Arrow;
            this.dialogMessage.Font = new Font("Microsoft Sans Serif", 8.25F);
            this.dialogMessage.Location = new Point(63, 19);
            this.dialogMessage.Multiline = true;
            this.dialogMessage.Name = "dialogMessage";
            this.dialogMessage.ReadOnly = true;
            this.dialogMessage.Size = new Size(231, 87);
            this.dialogMessage.TabIndex = 1;
            this.dialogMessage.Text = "Text";
            // 
            // dontShowCheck
            // 
            this.dontShowCheck.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.dontShowCheck.AutoSize = true;
            this.dontShowCheck.Location = new Point(63, 112);
            this.dontShowCheck.Name = "dontShowCheck";
            this.dontShowCheck.Size = new Size(184, 17);
            this.dontShowCheck.TabIndex = 0;
            this.dontShowCheck.Text = "&Don't show this message in future";
            this.dontShowCheck.UseVisualStyleBackColor = true;
            // 
            // rightMostButton
            // 
            this.rightMostButton.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            this.rightMostButton.Location = new Point(214, 136);
            this.rightMostButton.Name = "rightMostButton";
            this.rightMostButton.Size = new Size(98, 31);
            this.rightMostButton.TabIndex = 2;
            this.rightMostButton.Text = "Rightmost";
            this.rightMostButton.UseVisualStyleBackColor = true;
            // 
            // middleButton
            // 
            this.middleButton.Anchor = ((AnchorStyles.Bottom));
            this.middleButton.Location = new Point(110, 136);
            this.middleButton.Name = "middleButton";
            this.middleButton.Size = new Size(98, 31);
            this.middleButton.TabIndex = 3;
            this.middleButton.Text = "Middle";
            this.middleButton.UseVisualStyleBackColor = true;
            // 
            // leftButton
            // 
            this.leftButton.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            this.leftButton.Location = new Point(6, 136);
            this.leftButton.Name = "leftButton";
            this.leftButton.Size = new Size(98, 31);
            this.leftButton.TabIndex = 4;
            this.leftButton.Text = "Left";
            this.leftButton.UseVisualStyleBackColor = true;
            this.leftButton.Visible = false;
            // 
            // iconBox
            // 
            this.iconBox.Location = new Point(12, 20);
            this.iconBox.Name = "iconBox";
            this.iconBox.Size = new Size(48, 48);
            this.iconBox.TabIndex = 6;
            this.iconBox.TabStop = false;
            // 
            // CheckedMessageBox
            // 

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(317, 177);
            this.Controls.Add(this.iconBox);
            this.Controls.Add(this.leftButton);
            this.Controls.Add(this.middleButton);
            this.Controls.Add(this.rightMostButton);
            this.Controls.Add(this.dontShowCheck);
            this.Controls.Add(this.dialogMessage);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CheckedMessageBox";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "LetMeAtIt";
            ((ISupportInitialize)(this.iconBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
