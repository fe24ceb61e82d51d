using System;

namespace StandaloneSymbolParser
{
    /// <summary>
    /// Base contract for per-console address resolvers; derived types own native resources and
    /// release them through Dispose(bool).
    /// </summary>
    public abstract class SymbolParser : IDisposable
    {
        public abstract bool LoadSymbols(string ExePath);
        public abstract void UnloadSymbols();
        /// <summary>
        /// Returns whether the address resolved; the ref outputs carry the file, function and line
        /// for that address.
        /// </summary>
        public abstract bool ResolveAddressToSymboInfo(uint Address, ref string OutFileName, ref string OutFunction, ref int OutLineNumber);

        #region IDisposable Members

        /// <summary>
        /// Dispose of any resources that the instance of SymbolParser own.
        /// </summary>
        /// <param name="bDisposing">If true, dispose of managed resources.  If false, just dispose of unmanaged resources.</param>
        protected virtual void Dispose(bool bDisposing)
        {
        }

        /// <summary>
        /// Dispose of resources owned by the instance.  This calls the parameterized version of Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released everything, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
