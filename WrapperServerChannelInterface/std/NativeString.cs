/*
 * Declares a 28-byte native-layout value type with pointer-based helpers. CopyConstruct resets
 * three fields of the target and then copies the source into it through Module1.assign, and
 * Destroy frees and resets those same fields.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime;
using Microsoft.VisualC;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 28), NativeCppClass, UnsafeValueType]
    [Microsoft.VisualC.DebugInfoInPDB, MiscellaneousBits(64)]
    internal struct NativeString {
        [SpecialName]
    public static unsafe void CopyConstruct(NativeString* _Left, NativeString* _Right)
    {
        *(int*) (((byte*) _Left) + 20) = 7;
        *(int*) (((byte*) _Left) + 0x10) = 0;
        *((short*) _Left) = 0;
        Module1.assign(_Left, _Right, 0, uint.MaxValue);
    }

        [SpecialName]
    public static unsafe void Destroy(NativeString* _This)
    {
        // Module1.delete receives the value in the first four bytes only when the int at offset 20
        // is 8 or more. In either case the fields end in the state CopyConstruct starts from.
        if (8 <= ((uint) *((int*) (((byte*) _This) + 20))))
        {
            Module1.delete(*((int*) _This));
        }
        *(int*) (((byte*) _This) + 20) = 7;
        *(int*) (((byte*) _This) + 0x10) = 0;
        *((short*) _This) = 0;
    }
}
}
