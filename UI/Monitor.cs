using System.Windows;

namespace UI
{
    /// <summary>
    /// A display as the UI sees it: ScreenBounds in native pixels and the display's scale.
    /// </summary>
    public class Monitor
    {
        public uint Index { get; }
        public Point Scale { get; }
        public Rect ScreenBounds { get; }

        public Monitor(uint index, Point scale, Rect screenBounds)
        {
            Index = index;
            Scale = scale;
            ScreenBounds = screenBounds;
        }
    }
}
