/*
 * Sequential-layout pair of unsigned x and y cursor coordinates for interop.
 */
using System.Runtime.InteropServices;

namespace LiquidFFI;

[StructLayout(LayoutKind.Sequential)]
public struct CursorPosition
{
    public uint x;
    public uint y;
}
