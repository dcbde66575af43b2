// Stand-in for WindowsBase's geometry value types, for the test process only: WPF's own
// WindowsBase does not run on Linux, and GlobalState's interfaces name System.Windows.Rect, so
// the type must exist for the Liquid layer to load. Only the members the Liquid layer calls.
namespace System.Windows;

public struct Point
{
    public Point(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
}

public struct Size
{
    public Size(double width, double height)
    {
        if (width < 0 || height < 0)
            throw new ArgumentException("Width and Height must be non-negative.");
        Width = width;
        Height = height;
    }
    public double Width { get; set; }
    public double Height { get; set; }
}

public struct Rect
{
    public Rect(double x, double y, double width, double height)
    {
        if (width < 0 || height < 0)
            throw new ArgumentException("Width and Height must be non-negative.");
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point Location => new(X, Y);
    public Size Size => new(Width, Height);
}
