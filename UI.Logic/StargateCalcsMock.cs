/*
 * Computes placement rectangles for a fixed client size. FullscreenRect fits the client's aspect
 * ratio to the monitor's width and centers it vertically, while ZoomedClientRect scales the client
 * by the monitor scale and inverse zoom and centers it on the monitor.
 */
using System.Windows;
using UI.Interfaces;

namespace UI.Logic;

public class StargateCalcsMock : IStargateCalcs
{
    Size ClientSize { get; }

    public StargateCalcsMock(Size clientSize) => ClientSize = clientSize;

    public Rect FullscreenRect(Size monitorSize)
    {
        // Height follows the client's aspect ratio, so a 1000x500 client on a 1920x1080 monitor
        // gives 1920x960, and the top is round(-(960-1080)/2) = 60.
        var zoomSize = new Size(monitorSize.Width, monitorSize.Width * (ClientSize.Height / ClientSize.Width));
        return new Rect(new Point(0, Math.Round(-(zoomSize.Height - monitorSize.Height) / 2)), zoomSize);
    }

    public Rect ZoomedClientRect(Size monitorSize, Point monitorScale, float zoom)
    {
        var zoomInverse = 1f / zoom;

        var zoomSize = new Size(
            ClientSize.Width * monitorScale.X * zoomInverse,
            ClientSize.Height * monitorScale.Y * zoomInverse
        );
        // With zoom 2, scale 1 and a 1000x500 client on 1920x1080, the size is 500x250 and the
        // origin is (710, 415).
        return new Rect(new Point(
            Math.Ceiling((monitorSize.Width - zoomSize.Width) / 2),
            Math.Ceiling((monitorSize.Height - zoomSize.Height) / 2)
        ), zoomSize);
    }
}
