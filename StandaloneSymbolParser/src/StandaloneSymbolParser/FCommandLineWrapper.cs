using System;
using System.Runtime.InteropServices;

namespace StandaloneSymbolParser
{
    /// <summary>
    /// Native wrapper of a command-line helper process that answers requests a line at a time.
    /// It lives in unmanaged memory and is handled through the functions of <see cref="GlobalFunctions"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FCommandLineWrapper
    {
        /// <summary>
        /// GCHandle of the running helper process, or zero when none runs.
        /// </summary>
        public IntPtr HelperHandle;
    }
}
