/*
 * Adds its one menu item only when the menu opens over a link, and answers only that item's
 * command, by passing the link's address on. Returning false for every other command leaves it to
 * the browser's own handling.
 */
using CefSharp;

namespace RaltaDor
{
    /// <summary>
    /// The browser's context menu: on a link it offers to copy the link to LetMeAtIt.
    /// </summary>
    class DORTEDEXMenuHandler : IContextMenuHandler
    {
        private const CefMenuCommand CopyLinkCommand = CefMenuCommand.CustomFirst;

        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            if (!string.IsNullOrEmpty(parameters.LinkUrl))
            {
                model.AddItem(CopyLinkCommand, "Copy URL To LetMeAtIt");
            }
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId)
        {
            if (commandId != CopyLinkCommand)
            {
                return false;
            }
            Clipboard.PutLinkOnClipboard(parameters.LinkUrl);
            return true;
        }
    }
}
