/*
 * Holds a column's width and index as two public integer fields.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace UrlDL
{
    class GLColumnInfo
    {
        public int width;
        public int index;
    }
}
