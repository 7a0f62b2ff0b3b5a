/*
 * These structs are opaque blocks whose sizes set how much NewArray allocates and how pointer
 * arithmetic steps. A Node spans 80 bytes: eight 8-byte edges, then a parent index at 64, a
 * settled flag at 68 and a double cost at 72.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The program's native structs; Module1 reaches their fields by byte offset.
[StructLayout(LayoutKind.Sequential, Size = 3)]
[NativeCppClass]
internal struct RGBcolor
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct Compare_nodes
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct Edge
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct Node_for_static_link_map
{
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct Node_for_grad_direction
{
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
internal struct Node
{
}

[StructLayout(LayoutKind.Sequential, Size = 152)]
[NativeCppClass]
internal struct Graph
{
}

[StructLayout(LayoutKind.Sequential, Size = 5888)]
[NativeCppClass]
internal struct Intelligent_scissors
{
}
