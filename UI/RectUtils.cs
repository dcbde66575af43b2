/*
 * Rectangle helpers: one centers a rectangle within another in place, the other converts device
 * pixels into WPF units for a window.
 */
using System.Windows;
using System.Windows.Media;

namespace UI;

public static class RectUtils
{
    /// <summary>
    /// Example: a 20 by 10 rect centered in (0, 0, 100, 50) gets X 40 and Y 20.
    /// </summary>
    public static void CenterWithin(this ref Rect rect, Rect reference)
    {
        rect.X = reference.X + (reference.Width - rect.Width) / 2;
        rect.Y = reference.Y + (reference.Height - rect.Height) / 2;
    }

    public static Rect ToWPFUnits(this Rect rect, Window refWindow)
    {
        var source = PresentationSource.FromVisual(refWindow);
        System.Windows.Media.Matrix transformation = source.CompositionTarget.TransformFromDevice;
        Point topLeft = transformation.Transform(rect.TopLeft);
        Vector size = transformation.Transform((Vector)rect.Size);
        return new Rect(topLeft.X, topLeft.Y, size.X, size.Y);
    }
}
