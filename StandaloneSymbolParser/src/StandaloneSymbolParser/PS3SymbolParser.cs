using System;
using System.IO;

namespace StandaloneSymbolParser
{
    public class PS3SymbolParser : SymbolParser
    {
        /// <summary>
        /// Native wrapper around the command-line helper process; null once released, which keeps
        /// both release paths from deleting it twice.
        /// </summary>
        private unsafe FCommandLineWrapper *CmdLineProcess;
        public override unsafe void UnloadSymbols()
        {
            // Resets the helper but keeps the wrapper, so symbols can be loaded again on the same
            // instance.
            GlobalFunctions.Reset(CmdLineProcess);
        }

        /// <summary>
        /// Starts the SDK's ppu-lv2-addr2line, found on PATH, on the executable. Returns false when
        /// the executable does not exist or the helper cannot start.
        /// </summary>
        public override unsafe bool LoadSymbols(string ExePath)
        {
            if (!File.Exists(ExePath))
            {
                return false;
            }

            if (CmdLineProcess == null)
            {
                CmdLineProcess = GlobalFunctions.Create();
            }

            return GlobalFunctions.Start(CmdLineProcess, "ppu-lv2-addr2line", string.Format("-f -C -e \"{0}\"", ExePath));
        }

        /// <summary>
        /// Asks the helper about one address; it answers with a function line and a "file:line"
        /// line, "??" standing for what it does not know.
        /// </summary>
        public override unsafe bool ResolveAddressToSymboInfo(uint Address, ref string OutFileName, ref string OutFunction, ref int OutLineNumber)
        {
            if (!GlobalFunctions.WriteLine(CmdLineProcess, string.Format("0x{0:x}", Address)))
            {
                return false;
            }

            string Function = GlobalFunctions.ReadLine(CmdLineProcess);
            string FileAndLine = GlobalFunctions.ReadLine(CmdLineProcess);
            if (Function == null || FileAndLine == null || Function == "??" || FileAndLine.StartsWith("??"))
            {
                return false;
            }

            // "file:line", perhaps followed by " (discriminator N)".
            int Colon = FileAndLine.LastIndexOf(':');
            string LineNumber = FileAndLine.Substring(Colon + 1).Split(' ')[0];
            OutFunction = Function;
            OutFileName = FileAndLine.Substring(0, Colon);
            int.TryParse(LineNumber, out OutLineNumber);
            return true;
        }
        #region IDisposable Members

        unsafe void Cleanup()
        {
            if (CmdLineProcess != null)
            {
                // Reset runs before delete so the helper is shut down while the wrapper is still
                // valid.
                GlobalFunctions.Reset(CmdLineProcess);
                GlobalFunctions.delete(CmdLineProcess);
                CmdLineProcess = null;
            }
        }

        unsafe void Destructor()
        {
            if (CmdLineProcess != null)
            {
                GlobalFunctions.Reset(CmdLineProcess);
                GlobalFunctions.delete(CmdLineProcess);
                CmdLineProcess = null;
            }
            // Suppressing here as well as in Dispose() is harmless; a second call changes nothing.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of any resources that the instance of PS3SymbolParser own.
        /// </summary>
        /// <param name="bDisposing">If true, dispose of managed resources.  If false, just dispose of unmanaged resources.</param>
        protected override void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                try
                {
                    // Explicit dispose path; the finally block makes sure the base class still
                    // runs its own release if the native cleanup throws.
                    Destructor();
                }
                finally
                {
                    base.Dispose(bDisposing);
                }
            }
            else
            {
                try
                {
                    // Finalizer path, which only touches the unmanaged wrapper.
                    Cleanup();
                }
                finally
                {
                    base.Dispose(bDisposing);
                }
            }
        }

        #endregion
    }
}
