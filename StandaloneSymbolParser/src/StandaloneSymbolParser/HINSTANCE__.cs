namespace StandaloneSymbolParser
{
    /// <summary>
    /// The native type behind a module handle (HINSTANCE/HMODULE); only pointers to it are used.
    /// </summary>
    internal struct HINSTANCE__
    {
        public int unused;
    }
}
