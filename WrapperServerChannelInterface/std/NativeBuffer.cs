/*
 * Declares a native-layout value type whose Assign method takes two NativeBuffer pointers and, as
 * shown, changes neither.
 */
using System.Runtime.CompilerServices;
using System.Runtime;
using Microsoft.VisualC;

namespace std
{
    [NativeCppClass]
    [Microsoft.VisualC.DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct NativeBuffer {
    [SpecialName]
    public static unsafe void Assign(NativeBuffer* _This, NativeBuffer* __formal)
    {
    }
}
}
