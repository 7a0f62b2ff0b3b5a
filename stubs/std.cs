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
    internal struct ex
    {
    }
}

internal partial class Module1
{
    internal unsafe static void ail(std.ex* vector, long first, long last)
    {
        // Destroys the elements in [first, last); ints need nothing.
    }

}
