/*
 * Implements plugin-facing UI services on top of a Windows Forms main form. Blocking dialogs
 * (message box, input box, browser login) are marshalled to the form's thread with Invoke, which
 * waits, so a value captured in a local variable can be returned to the caller. Plugin menus are
 * built on the calling thread and attached later with BeginInvoke, and clicks route back through
 * each item's Tag to the plugin's callback. Static helpers map WinButtons, WinIcon and
 * DialogResult values to and from their Windows Forms counterparts.
 */
using IURLDLPlugins;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace UrlDL
{
    class WinServices : IPluginUIServices
    {
        /// <summary>
        /// Owner of every dialog and menu; Invoke and BeginInvoke on it need its window handle to
        /// exist.
        /// </summary>
        Form mainForm;

        public WinServices(Form frm)
        {
            mainForm = frm;
        }

        public ICMBWindow CreateCheckedMessageBox(CheckedMessageBoxParams cmbp)
        {
            return new CheckedMessageBox(mainForm, cmbp);
        }

       
        // UI Services external to plugins
        internal static MessageBoxButtons WinButtonsToSWFMBButton(WinButtons wb)
        {
            // Values without a case fall through the default label into OK, so any unmapped button
            // set shows a single OK button.
            switch (wb)
            {
                case WinButtons.AbortRetryIgnore: return MessageBoxButtons.AbortRetryIgnore;
                case WinButtons.OKCancel: return MessageBoxButtons.OKCancel;
                case WinButtons.RetryCancel: return MessageBoxButtons.RetryCancel;
                case WinButtons.YesNo: return MessageBoxButtons.YesNo;
                case WinButtons.YesNoCancel: return MessageBoxButtons.YesNoCancel;
                default: 
                case WinButtons.OK: 
                    return MessageBoxButtons.OK;
            }
        }

        internal static MessageBoxIcon WinIconToSWFMBIcon(WinIcon wi)
        {
            // Unmapped icons fall through to Asterisk, the same result as Information.
            switch (wi)
            {
                case WinIcon.Error: return MessageBoxIcon.Hand;
                case WinIcon.Warning: return MessageBoxIcon.Exclamation;
                case WinIcon.Question: return MessageBoxIcon.Question;
                default:
                case WinIcon.Information:
                    return MessageBoxIcon.Asterisk;
            }
        }

        internal static WinResult SWFDResultToWinResult(DialogResult dr)
        {
            switch (dr)
            {
                case DialogResult.Abort: return WinResult.Abort;
                case DialogResult.Cancel: return WinResult.Cancel;
                case DialogResult.Ignore: return WinResult.Ignore;
                case DialogResult.No: return WinResult.No;
                case DialogResult.OK: return WinResult.OK;
                case DialogResult.Retry: return WinResult.Retry;
                case DialogResult.Yes: 
                    return WinResult.Yes;
                // Any other result, including None, maps to WinResult.None.
                default:
                    return WinResult.None;
            }
        }


        public WinResult ShowMessageBox(string text, string caption, WinButtons buttons, WinIcon icon)
        {
            DialogResult result = DialogResult.None;
            // Invoke returns only after the delegate has run, so result is already set when it is
            // converted below.
            mainForm.Invoke(new UIThreadFunc(() =>
            {
                result = MessageBox.Show(text, caption, WinButtonsToSWFMBButton(buttons), WinIconToSWFMBIcon(icon));
            }));
            return SWFDResultToWinResult(result);
        }
        public string SingleInputBox(SingleInputBoxParams sinb)
        {
            string res = null;
            mainForm.Invoke(new UIThreadFunc(()=>
            {
                // The dialog is disposed as soon as Value has been read.
                using (InputBox ib = new InputBox(sinb))
                {
                    ib.ShowDialog();
                    res = ib.Value;
                }
            }));
            return res;
        }

        void CustomMenuClick(Object sender, EventArgs e)
        {
            // Tag holds the UIMenuItem stored by AddMenu, which is handed to its own callback.
            UIMenuItem clickedItem = (UIMenuItem)((ToolStripMenuItem)sender).Tag;
            clickedItem.callback(clickedItem);
        }
        public void AddMenu(UIMenu menu)
        {
            if (menu == null)
                return;
            // Without a main menu strip, plugin menus are silently dropped.
            if (mainForm.MainMenuStrip != null)
            {
                ToolStripMenuItem tsmiRoot = new ToolStripMenuItem(menu.title);
                foreach (var menuEntry in menu.items)
                {
                    ToolStripMenuItem tsmi = new ToolStripMenuItem(menuEntry.name);
                    tsmi.Click += this.CustomMenuClick;
                    tsmi.Tag = menuEntry;
                    tsmiRoot.DropDownItems.Add(tsmi);
                }
                // A menu with no entries is not added at all.
                if (tsmiRoot.DropDownItems.Count > 0)
                {
                    // BeginInvoke does not wait, so the menu appears on the UI thread after
                    // AddMenu has returned.
                    mainForm.BeginInvoke(new Action<ToolStripMenuItem>(this.AddCustomMenuItems), tsmiRoot);
                }
            }
        }

        private void AddCustomMenuItems(ToolStripMenuItem parent)
        {
            mainForm.MainMenuStrip.Items.Add(parent);
        }

        /// <summary>
        /// Parameterless delegate type passed to Invoke for the blocking dialogs.
        /// </summary>
        delegate void UIThreadFunc();
        
        public BrowserLoginResult DoBrowserLogin(BrowserLoginArgs args)
        {
            BrowserLoginResult result = null;
            mainForm.Invoke(new UIThreadFunc(() =>
            {
                // Exceptions are caught inside the UI delegate, so they reach the caller as a
                // BrowserLoginResult carrying the formatted message rather than passing back
                // through Invoke.
                try
                {
                    using (BrowserWindow browser = new BrowserWindow(args))
                    {
                        browser.ShowDialog();
                        result = browser.Result;
                    }
                }
                catch (Exception e)
                {
                    string exMsg = Common.FormatException("browser window", e);
                    Trace.WriteLine($"BrowserWindow: {exMsg}");
                    result = new BrowserLoginResult(exMsg);
                }
            }));
            return result;
        }
    }
}
