namespace LiquidFFI;

/// <summary>
/// Specifies the image loading style, which can be the raster or incremental circular image load.
/// </summary>
public enum LoadStyle
{
    /// <summary>
    /// Raster load style draws the image welcome image row-by-row from top-to-bottom, left-to-right.
    /// </summary>
    LOAD_STYLE_RASTER,
    /// <summary>
    /// Circular load style draws the image welcome image from the center outwards.
    /// </summary>
    LOAD_STYLE_CIRCULAR,
}
