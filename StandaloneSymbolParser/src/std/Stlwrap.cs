/*
 * Two pointer-only struct types each give a static CopyAssign that passes both pointers to the
 * shared GlobalFunctions.CopyAssign, which does the whole copy.
 */
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using Microsoft.VisualC;

namespace std {
    [MiscellaneousBits(64), DebugInfoInPDB]
    [NativeCppClass]
    internal unsafe struct NativeCopyValue {
        [SpecialName]
        public static void CopyAssign(NativeCopyValue* left, NativeCopyValue* right) {
            // Neither pointer is checked here, so a null one reaches GlobalFunctions.CopyAssign
            // unchanged.
            StandaloneSymbolParser.GlobalFunctions.CopyAssign(left, right);
        }
    }
    [DebugInfoInPDB, MiscellaneousBits(64)]
    [NativeCppClass]
    internal unsafe struct NativeCopyValueAlt {
        [SpecialName]
        public static void CopyAssign(NativeCopyValueAlt* left, NativeCopyValueAlt* right) {
            StandaloneSymbolParser.GlobalFunctions.CopyAssign(left, right);
        }
    }
}
