/*
 * Flags that track which startup steps have finished; Startup_Complete is reached only once both
 * the server and UI bits are set.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;

using IURLDLPlugins;

namespace UrlDL
{
    [Flags]
    internal enum CompleteStartupOperations
    {
        Startup_None = 0,
        Startup_ServerSetup = 1,
        Startup_UISetup = 2,
        Startup_Complete = Startup_ServerSetup | Startup_UISetup
    }
}
