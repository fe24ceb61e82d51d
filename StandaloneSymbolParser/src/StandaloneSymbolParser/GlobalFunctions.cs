using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace StandaloneSymbolParser
{
    /// <summary>
    /// The global functions of this library: copy assignments of the native value types and the
    /// functions of <see cref="FCommandLineWrapper"/>.
    /// </summary>
    internal static unsafe class GlobalFunctions
    {
        /// <summary>
        /// Copies the right value into the left.
        /// </summary>
        internal static void CopyAssign(std.NativeCopyValue* left, std.NativeCopyValue* right)
        {
            *left = *right;
        }

        /// <summary>
        /// Copies the right value into the left.
        /// </summary>
        internal static void CopyAssign(std.NativeCopyValueAlt* left, std.NativeCopyValueAlt* right)
        {
            *left = *right;
        }

        /// <summary>
        /// Allocates a wrapper with no helper running.
        /// </summary>
        internal static FCommandLineWrapper* Create()
        {
            FCommandLineWrapper* Wrapper = (FCommandLineWrapper*)Marshal.AllocHGlobal(sizeof(FCommandLineWrapper));
            Wrapper->HelperHandle = IntPtr.Zero;
            return Wrapper;
        }

        /// <summary>
        /// Starts the helper, looked up on PATH, with redirected input and output, after ending any
        /// helper the wrapper ran before. Returns false when it cannot start.
        /// </summary>
        internal static bool Start(FCommandLineWrapper* Wrapper, string FileName, string Arguments)
        {
            Reset(Wrapper);
            ProcessStartInfo StartInfo = new ProcessStartInfo(FileName, Arguments);
            StartInfo.UseShellExecute = false;
            StartInfo.CreateNoWindow = true;
            StartInfo.RedirectStandardInput = true;
            StartInfo.RedirectStandardOutput = true;
            try
            {
                Wrapper->HelperHandle = GCHandle.ToIntPtr(GCHandle.Alloc(Process.Start(StartInfo)));
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the running helper, or null.
        /// </summary>
        private static Process GetHelper(FCommandLineWrapper* Wrapper)
        {
            if (Wrapper == null || Wrapper->HelperHandle == IntPtr.Zero)
            {
                return null;
            }

            return GCHandle.FromIntPtr(Wrapper->HelperHandle).Target as Process;
        }

        /// <summary>
        /// Writes one line to the helper's input. Returns false when no helper runs.
        /// </summary>
        internal static bool WriteLine(FCommandLineWrapper* Wrapper, string Line)
        {
            Process Helper = GetHelper(Wrapper);
            if (Helper == null || Helper.HasExited)
            {
                return false;
            }

            Helper.StandardInput.WriteLine(Line);
            Helper.StandardInput.Flush();
            return true;
        }

        /// <summary>
        /// Reads one line of the helper's output, or null when no helper runs or its output ended.
        /// </summary>
        internal static string ReadLine(FCommandLineWrapper* Wrapper)
        {
            Process Helper = GetHelper(Wrapper);
            return Helper == null ? null : Helper.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Ends the helper, if one runs, and keeps the wrapper for another start.
        /// </summary>
        internal static void Reset(FCommandLineWrapper* Wrapper)
        {
            Process Helper = GetHelper(Wrapper);
            if (Helper == null)
            {
                return;
            }

            if (!Helper.HasExited)
            {
                // Closing its input ends a helper that reads it; one that does not is killed.
                Helper.StandardInput.Close();
                if (!Helper.WaitForExit(1000))
                {
                    Helper.Kill();
                }
            }
            Helper.Dispose();
            GCHandle.FromIntPtr(Wrapper->HelperHandle).Free();
            Wrapper->HelperHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Frees a wrapper allocated by <see cref="Create"/>; its helper must be reset first.
        /// </summary>
        internal static void delete(FCommandLineWrapper* Wrapper)
        {
            Marshal.FreeHGlobal((IntPtr)Wrapper);
        }
    }
}
