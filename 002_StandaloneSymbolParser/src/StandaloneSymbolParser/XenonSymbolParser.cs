using System.Windows.Forms;

namespace StandaloneSymbolParser
{
    public class XenonSymbolParser : SymbolParser
    {
        /// <summary>
        /// Shared by every instance because it is static, so it is not released per instance.
        /// </summary>
        static unsafe HINSTANCE__* DbgLibraryHandle = null;
    }
}
