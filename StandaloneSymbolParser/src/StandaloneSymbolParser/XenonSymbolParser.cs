using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace StandaloneSymbolParser
{
    public class XenonSymbolParser : SymbolParser
    {
        /// <summary>
        /// Shared by every instance because it is static, so it is not released per instance.
        /// </summary>
        static unsafe HINSTANCE__* DbgLibraryHandle = null;

        /// <summary>
        /// The longest symbol name asked of the debug help library.
        /// </summary>
        private const int MAX_SYMBOL_NAME = 1024;

        /// <summary>
        /// The last handle given to the debug help library; each instance takes its own.
        /// </summary>
        private static int LastSymbolProcess = 0;

        /// <summary>
        /// The handle by which the debug help library knows this instance, zero with no symbols loaded.
        /// </summary>
        private IntPtr SymbolProcess = IntPtr.Zero;

        /// <summary>
        /// The base address of the loaded image.
        /// </summary>
        private ulong ModuleBase = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGEHLP_SYMBOL64
        {
            public uint SizeOfStruct;
            public ulong Address;
            public uint Size;
            public uint Flags;
            public uint MaxNameLength;
            public byte Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGEHLP_LINE64
        {
            public uint SizeOfStruct;
            public IntPtr Key;
            public uint LineNumber;
            public IntPtr FileName;
            public ulong Address;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern unsafe HINSTANCE__* LoadLibraryW(string FileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern unsafe IntPtr GetProcAddress(HINSTANCE__* Module, string ProcName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate bool SymInitializeDelegate(IntPtr hProcess, string UserSearchPath, bool fInvadeProcess);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate ulong SymLoadModule64Delegate(IntPtr hProcess, IntPtr hFile, string ImageName, string ModuleName, ulong BaseOfDll, uint SizeOfDll);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SymGetSymFromAddr64Delegate(IntPtr hProcess, ulong qwAddr, out ulong pdwDisplacement, IntPtr Symbol);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SymGetLineFromAddr64Delegate(IntPtr hProcess, ulong qwAddr, out uint pdwDisplacement, ref IMAGEHLP_LINE64 Line);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SymUnloadModule64Delegate(IntPtr hProcess, ulong BaseOfDll);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SymCleanupDelegate(IntPtr hProcess);

        /// <summary>
        /// Gets a function of the debug help library by its name, which is also its delegate's
        /// name without "Delegate".
        /// </summary>
        private static unsafe T GetFunction<T>() where T : class
        {
            string Name = typeof(T).Name.Replace("Delegate", "");
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(DbgLibraryHandle, Name), typeof(T)) as T;
        }

        /// <summary>
        /// Loads the image's symbols through the debug help library, which is loaded on first use.
        /// Returns false when the library or the image cannot be loaded.
        /// </summary>
        public override unsafe bool LoadSymbols(string ExePath)
        {
            if (DbgLibraryHandle == null)
            {
                DbgLibraryHandle = LoadLibraryW("dbghelp.dll");
                if (DbgLibraryHandle == null)
                {
                    return false;
                }
            }

            UnloadSymbols();
            IntPtr Process = new IntPtr(Interlocked.Increment(ref LastSymbolProcess));
            if (!GetFunction<SymInitializeDelegate>()(Process, null, false))
            {
                return false;
            }

            ModuleBase = GetFunction<SymLoadModule64Delegate>()(Process, IntPtr.Zero, ExePath, null, 0, 0);
            if (ModuleBase == 0)
            {
                GetFunction<SymCleanupDelegate>()(Process);
                return false;
            }

            SymbolProcess = Process;
            return true;
        }

        /// <summary>
        /// Unloads the image and releases this instance's handle in the debug help library.
        /// </summary>
        public override unsafe void UnloadSymbols()
        {
            if (SymbolProcess != IntPtr.Zero)
            {
                GetFunction<SymUnloadModule64Delegate>()(SymbolProcess, ModuleBase);
                GetFunction<SymCleanupDelegate>()(SymbolProcess);
                SymbolProcess = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Asks the debug help library for the symbol and the source line of an address.
        /// </summary>
        public override unsafe bool ResolveAddressToSymboInfo(uint Address, ref string OutFileName, ref string OutFunction, ref int OutLineNumber)
        {
            if (SymbolProcess == IntPtr.Zero)
            {
                return false;
            }

            byte* SymbolBuffer = stackalloc byte[sizeof(IMAGEHLP_SYMBOL64) + MAX_SYMBOL_NAME];
            IMAGEHLP_SYMBOL64* Symbol = (IMAGEHLP_SYMBOL64*)SymbolBuffer;
            Symbol->SizeOfStruct = (uint)sizeof(IMAGEHLP_SYMBOL64);
            Symbol->MaxNameLength = MAX_SYMBOL_NAME;
            ulong SymbolDisplacement;
            if (!GetFunction<SymGetSymFromAddr64Delegate>()(SymbolProcess, Address, out SymbolDisplacement, (IntPtr)Symbol))
            {
                return false;
            }

            IMAGEHLP_LINE64 Line = new IMAGEHLP_LINE64();
            Line.SizeOfStruct = (uint)sizeof(IMAGEHLP_LINE64);
            uint LineDisplacement;
            if (!GetFunction<SymGetLineFromAddr64Delegate>()(SymbolProcess, Address, out LineDisplacement, ref Line))
            {
                return false;
            }

            OutFunction = Marshal.PtrToStringAnsi((IntPtr)(&Symbol->Name));
            OutFileName = Marshal.PtrToStringAnsi(Line.FileName);
            OutLineNumber = (int)Line.LineNumber;
            return true;
        }
    }
}
