/*
 * Declares a native-layout value type whose Swap method takes two NativeSlot pointers and, as
 * shown, changes neither.
 */
using System.Runtime.CompilerServices;
using System.Runtime;
using Microsoft.VisualC;

namespace std
{
    [NativeCppClass]
    [Microsoft.VisualC.DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct NativeSlot {
    [SpecialName]
    public static unsafe void Swap(NativeSlot* _This, NativeSlot* __formal)
    {
    }
}
}
