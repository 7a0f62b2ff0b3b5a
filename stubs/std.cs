// Stand-in for the C++ library's std::vector<int> that the program keeps its pixel indices in:
// +0 the debug proxy pointer, +8 first, +16 last, +24 end of storage, each an 8-byte pointer.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _Container_base12
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    internal struct vector
    {
    }
}

internal partial class Module1
{
    internal unsafe static void DestroyRange(std.vector* vector, long first, long last)
    {
        // Destroys the elements in [first, last); ints need nothing.
    }

    internal unsafe static void VectorPushBack(std.vector* vector, int value)
    {
        int* first = *(int**)((IntPtr)vector + 8);
        int* last = *(int**)((IntPtr)vector + 16);
        if (last == *(int**)((IntPtr)vector + 24))
        {
            long count = last - first;
            long capacity = count == 0 ? 8 : count * 2;
            int* storage = (int*)Module1.NewArray((uint)(capacity * 4));
            for (long i = 0; i < count; i++)
            {
                storage[i] = first[i];
            }
            Module1.DeleteArray(first);
            *(int**)((IntPtr)vector + 8) = storage;
            *(int**)((IntPtr)vector + 24) = storage + capacity;
            last = storage + count;
        }
        *last = value;
        *(int**)((IntPtr)vector + 16) = last + 1;
    }
}
