using System;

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
            Module1.Reset(CmdLineProcess);
        }
        #region IDisposable Members

        unsafe void Cleanup()
        {
            FCommandLineWrapper* temp = CmdLineProcess;
            if (temp != null)
            {
                // Reset runs before delete so the helper is shut down while the wrapper is still
                // valid.
                Module1.Reset(temp);
                Module1.delete(temp);
                CmdLineProcess = null;
            }
        }

        unsafe void Destructor()
        {
            FCommandLineWrapper* temp = CmdLineProcess;
            if (temp != null)
            {
                Module1.Reset(temp);
                Module1.delete(temp);
                CmdLineProcess = null;
            }
            // Suppressing here as well as in Dispose() is harmless; a second call changes nothing.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of any resources that the instance of PS3SymbolParser own.
        /// </summary>
        /// <param name="t">If true, dispose of managed resources.  If false, just dispose of unmanaged resources.</param>
        protected override void Dispose(bool t)
        {
            if (t)
            {
                try
                {
                    // Explicit dispose path; the finally block makes sure the base class still
                    // runs its own release if the native cleanup throws.
                    Destructor();
                }
                finally
                {
                    base.Dispose(t);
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
                    base.Dispose(t);
                }
            }
        }

        #endregion
    }
}
