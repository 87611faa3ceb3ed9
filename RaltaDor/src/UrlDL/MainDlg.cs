/*
 * Returns the icon of the first form in the application's open-forms list.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UrlDL
{
  partial class MainDlg
  {
    internal static Icon GetPEIcon()
    {
      return Application.OpenForms[0].Icon;
    }
  }
}
