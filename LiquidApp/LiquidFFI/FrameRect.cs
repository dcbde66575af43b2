using System.Runtime.InteropServices;

namespace LiquidFFI;

/// <summary>
/// Describes a rectangular region of a frame.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FrameRect
{
    /// <summary>
    /// The left coordinate of the rectangle in pixels
    /// </summary>
    public nuint x;
    /// <summary>
    /// The top coordinate of the rectangle in pixels
    /// </summary>
    public nuint y;
    /// <summary>
    /// The width of the rectangle in pixels
    /// </summary>
    public nuint width;
    /// <summary>
    /// The height of the rectangle in pixels
    /// </summary>
    public nuint height;
};
