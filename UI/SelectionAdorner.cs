/*
 * Draws four square corner handles over an adorned element and raises their drags as events that
 * carry the handle and its change. It does not move or resize the element itself; subscribers to
 * DragDelta and DragCompleted do that. It only turns an Auto width or height into a number at
 * construction. The constructor creates the visual collection, fixes the element's size, builds
 * the thumbs into that collection, and then wires their drag events. ArrangeOverride places the
 * thumbs on each layout pass, and Dispose detaches the handlers again.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace UI;

public class SelectionAdorner : Adorner, IDisposable
{
    public enum DragHandler
    {
        TopLeft,
        TopCenter,
        TopRight,
        CenterRight,
        BottomRight,
        BottomCenter,
        BottomLeft,
        CenterLeft
    }

    /// <summary>
    /// Carries one drag step's raw horizontal and vertical change and the handle that produced it.
    /// </summary>
    public class DragDeltaEventArgs
    {
        public DragDeltaEventArgs(double deltaX, double deltaY, DragHandler source)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
            Source = source;
        }

        public double DeltaX { get; }
        public double DeltaY { get; }
        public DragHandler Source { get; }
    }

    private Thumb TopLeftHandle { get; }
    private Thumb TopRightHandle { get; }
    private Thumb BottomRightHandle { get; }
    private Thumb BottomLeftHandle { get; }
    private VisualCollection VisualChildren { get; }
    /// <summary>
    /// Thumb size in WPF units. ArrangeOverride centers each thumb on a corner using half of these
    /// values.
    /// </summary>
    private double ThumbHeight { get; } = 10;
    private double ThumbWidth { get; } = 10;

    /// <summary>
    /// Raised for each step of any corner drag, and subscribers apply the change themselves.
    /// </summary>
    public event EventHandler<DragDeltaEventArgs>? DragDelta;
    public event EventHandler? DragCompleted;

    public SelectionAdorner(UIElement adornedElement, Brush backgroundBrush, Brush borderBrush) : base(adornedElement)
    {
        // Created before the thumbs, because BuildThumb adds each thumb to it.
        VisualChildren = new VisualCollection(this);
        InitializeAdornedElementSize();
        TopLeftHandle = BuildThumb(Cursors.SizeNWSE, backgroundBrush, borderBrush);
        TopRightHandle = BuildThumb(Cursors.SizeNESW, backgroundBrush, borderBrush);
        BottomRightHandle = BuildThumb(Cursors.SizeNWSE, backgroundBrush, borderBrush);
        BottomLeftHandle = BuildThumb(Cursors.SizeNESW, backgroundBrush, borderBrush);
        // Wired only after all four thumbs exist.
        SetupDragHandlers();
    }

    /// <summary>
    /// WPF reads this count and GetVisualChild to render and hit-test the thumbs. Without them the
    /// thumbs would not appear.
    /// </summary>
    protected override int VisualChildrenCount
    {
        get { return VisualChildren.Count; }
    }

    protected override Visual GetVisualChild(int index)
    {
        return VisualChildren[index];
    }

    /// <summary>
    /// Centers a thumb on each corner of the adorned element's desired size. For a 200 by 100
    /// element and 10-unit thumbs, left x is -5, right x is 195, top y is -5 and bottom y is 95.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        void ArrangeHandle(Thumb thumb, double x, double y)
        {
            thumb.Arrange(new Rect(x, y, ThumbWidth, ThumbHeight));
        }

        var desiredWidth = AdornedElement.DesiredSize.Width;
        var desiredHeight = AdornedElement.DesiredSize.Height;

        var lhX = -ThumbWidth / 2;
        var rhX = desiredWidth - (ThumbWidth / 2);
        var thY = -ThumbHeight / 2;
        var bhY = desiredHeight - (ThumbHeight / 2);

        ArrangeHandle(TopLeftHandle, lhX, thY);
        ArrangeHandle(TopRightHandle, rhX, thY);
        ArrangeHandle(BottomRightHandle, rhX, bhY);
        ArrangeHandle(BottomLeftHandle, lhX, bhY);

        return finalSize;
    }

    /// <summary>
    /// Replaces an Auto (NaN) Width or Height with the size last rendered, so both hold numbers
    /// afterwards. An element that has not rendered yet gets 0. The parent's MaxWidth and MaxHeight
    /// are copied onto the element.
    /// </summary>
    private void InitializeAdornedElementSize()
    {
        if (AdornedElement is FrameworkElement element)
        {
            if (double.IsNaN(element.Width))
            {
                element.Width = element.RenderSize.Width;
            }
            if (double.IsNaN(element.Height))
            {
                element.Height = element.RenderSize.Height;
            }
            if (element.Parent is FrameworkElement parent)
            {
                element.MaxWidth = parent.MaxWidth;
                element.MaxHeight = parent.MaxHeight;
            }
        }
    }

    /// <summary>
    /// Builds a thumb object that represents a certain adorner part.
    /// </summary>
    private Thumb BuildThumb(Cursor cursor, Brush backgroundBrush, Brush borderBrush)
    {
        var template = new ControlTemplate(typeof(Thumb));
        var gridFactory = new FrameworkElementFactory(typeof(Grid));
        var borderFactory = new FrameworkElementFactory(typeof(Border));

        // The template draws a grid filled with the background brush under a 1-unit border in the
        // border brush.
        gridFactory.AppendChild(borderFactory);
        template.VisualTree = gridFactory;

        gridFactory.SetValue(WidthProperty, ThumbWidth);
        gridFactory.SetValue(HeightProperty, ThumbWidth);
        gridFactory.SetValue(Panel.BackgroundProperty, backgroundBrush);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.BorderBrushProperty, borderBrush);

        var thumb = new Thumb()
        {
            Template = template,
            Cursor = cursor,
            Opacity = 1,
        };
        // Adding the thumb here makes it a visual child of the adorner, counted by
        // VisualChildrenCount.
        VisualChildren.Add(thumb);
        return thumb;
    }

    private void SetupDragHandlers()
    {
        TopLeftHandle.DragDelta += TopLeftHandle_DragDelta;
        TopRightHandle.DragDelta += TopRightHandle_DragDelta;
        BottomRightHandle.DragDelta += BottomRightHandle_DragDelta;
        BottomLeftHandle.DragDelta += BottomLeftHandle_DragDelta;

        // All four thumbs share one completion handler, so DragCompleted does not say which handle
        // was released.
        TopLeftHandle.DragCompleted += Handle_DragCompleted;
        TopRightHandle.DragCompleted += Handle_DragCompleted;
        BottomRightHandle.DragCompleted += Handle_DragCompleted;
        BottomLeftHandle.DragCompleted += Handle_DragCompleted;
    }

    /// <summary>
    /// Handles the drag delta event for the top left thumb.
    /// </summary>
    private void TopLeftHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => DragDelta?.Invoke(this, new DragDeltaEventArgs(e.HorizontalChange, e.VerticalChange, DragHandler.TopLeft));

    /// <summary>
    /// Handles the drag delta event for the top right thumb.
    /// </summary>
    private void TopRightHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => DragDelta?.Invoke(this, new DragDeltaEventArgs(e.HorizontalChange, e.VerticalChange, DragHandler.TopRight));

    /// <summary>
    /// Handles the drag delta event for the bottom right thumb.
    /// </summary>
    private void BottomRightHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => DragDelta?.Invoke(this, new DragDeltaEventArgs(e.HorizontalChange, e.VerticalChange, DragHandler.BottomRight));

    /// <summary>
    /// Handles the drag delta event for the bottom left thumb.
    /// </summary>
    private void BottomLeftHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) => DragDelta?.Invoke(this, new DragDeltaEventArgs(e.HorizontalChange, e.VerticalChange, DragHandler.BottomLeft));

    /// <summary>
    /// Handles the drag completed event for all thumbs.
    /// </summary>
    private void Handle_DragCompleted(object sender, DragCompletedEventArgs e) => DragCompleted?.Invoke(this, EventArgs.Empty);

    #region IDisposable

    /// <summary>
    /// Set on the first Dispose so that later calls do nothing.
    /// </summary>
    private bool disposedValue;

    /// <summary>
    /// Only detaches the thumb handlers. It does not remove the adorner from its layer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                TopLeftHandle.DragDelta -= TopLeftHandle_DragDelta;
                TopRightHandle.DragDelta -= TopRightHandle_DragDelta;
                BottomRightHandle.DragDelta -= BottomRightHandle_DragDelta;
                BottomLeftHandle.DragDelta -= BottomLeftHandle_DragDelta;
                TopLeftHandle.DragCompleted -= Handle_DragCompleted;
                TopRightHandle.DragCompleted -= Handle_DragCompleted;
                BottomRightHandle.DragCompleted -= Handle_DragCompleted;
                BottomLeftHandle.DragCompleted -= Handle_DragCompleted;
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
