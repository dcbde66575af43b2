using System.Runtime.InteropServices;

namespace LiquidFFI;

/// <summary>
/// Describes the dimensions and layout of a frame.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FrameFormat
{
    /// <summary>
    /// The width of the frame in pixels
    /// </summary>
    public nuint width;
    /// <summary>
    /// The height of the frame in pixels
    /// </summary>
    public nuint height;
    /// <summary>
    /// The number of bytes per pixel. This value can be used divide the bytes_per_row to determine the
    /// number of pixels per row.
    /// </summary>
    public nuint bytes_per_pixel;
    /// <summary>
    /// The total number of bytes per row of the frame. If the value if larger than width of the frame,
    /// it’s usually because the rows of the frame are aligned to certain bytes for performance, i.e.
    /// 128 bytes for GPU textures.
    /// </summary>
    public nuint bytes_per_row;
    /// <summary>
    /// This value is non-zero if the frame dimensions are aligned on certain bytes boundaries for performance.
    /// </summary>
    public byte aligned;
}
