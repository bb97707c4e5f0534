// Stand-in for the C++ runtime that the shipped mixed assembly linked: the two functions that
// std.NativeString calls, working on its layout (wide characters inline from offset 0 while the
// capacity at offset 20 is below 8, else an int pointer to them at offset 0; the length at offset 16).
using System;
using System.Runtime.InteropServices;
using std;

internal static class Module1
{
    // assigns count characters of _Right, from position offset, to _Left
    internal static unsafe void assign(NativeString* _Left, NativeString* _Right, uint offset, uint count)
    {
        uint rightLength = *(uint*)(((byte*)_Right) + 16);
        if (offset > rightLength)
        {
            throw new ArgumentOutOfRangeException("offset");
        }
        count = Math.Min(count, rightLength - offset);
        char* source = (8 <= *(uint*)(((byte*)_Right) + 20)) ? (char*)*(int*)_Right : (char*)_Right;
        uint capacity = *(uint*)(((byte*)_Left) + 20);
        if (count > capacity)
        {
            if (8 <= capacity)
            {
                delete(*(int*)_Left);
            }
            *(int*)_Left = (int)Marshal.AllocHGlobal((int)(count + 1) * 2);
            *(uint*)(((byte*)_Left) + 20) = capacity = count;
        }
        char* target = (8 <= capacity) ? (char*)*(int*)_Left : (char*)_Left;
        Buffer.MemoryCopy(source + offset, target, (capacity + 1) * 2, count * 2);
        target[count] = '\0';
        *(uint*)(((byte*)_Left) + 16) = count;
    }

    // frees a block
    internal static void delete(int block)
    {
        Marshal.FreeHGlobal(new IntPtr(block));
    }
}
