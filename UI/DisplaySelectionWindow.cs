/*
 * A translucent overlay that covers one monitor and offers a button to pick it. Clicking raises
 * Selected with the window's current Monitor. MoveToScreen retargets the overlay, and the opacity
 * methods show or hide it without closing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UI
{
    /// <summary>
    /// Covers a monitor that is not the selected one, with a button that selects it.
    /// </summary>
    public class DisplaySelectionWindow : Window
    {
        public event EventHandler<Monitor>? Selected;

        public Monitor Monitor { get; private set; }

        public DisplaySelectionWindow(Monitor monitor)
        {
            Monitor = monitor;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 0x66 is 102 of 255, about 40% black. The see-through effect needs
            // AllowsTransparency together with WindowStyle.None.
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
            ShowInTaskbar = false;

            var select = new Button { Content = "Use this display", Padding = new Thickness(16, 8, 16, 8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Reads Monitor when clicked, so it reports the monitor set by the latest
            // MoveToScreen.
            select.Click += (_, _) => Selected?.Invoke(this, Monitor);
            Content = select;

            // Deferred to SourceInitialized, when the window first has its native handle.
            SourceInitialized += (_, _) => this.MaximizeToMonitor(Monitor.ScreenBounds);
        }

        public void MoveToScreen(Monitor monitor)
        {
            Monitor = monitor;
            this.MaximizeToMonitor(monitor.ScreenBounds);
        }

        public void ShowContent()
        {
            Opacity = 1;
        }

        public void HideContent()
        {
            Opacity = 0;
        }
    }
}
