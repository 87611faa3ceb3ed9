/*
 * Names the download history service and declares its interface, which delivers history
 * asynchronously through a callback given a sorted list of string lists.
 */
using System;
using System.Collections.Generic;

namespace UrlDL
{
    public static class DLManagerServiceNames
    {
        public const string HISTORY = "DL_HISTORY_SERVICE";
    }

    public interface IDLHistory : IURLDLPlugins.IPluggedService
    {
        void GetDownloadHistory(Action<SortedList<string, List<string>>> resultCallback);
    }
}
