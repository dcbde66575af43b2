/*
 * Draws translucent black over one monitor, leaving a hole at the shared state's VisualSelection,
 * and redraws it whenever the window resizes or the selection changes. The window is borderless,
 * transparent, kept out of the taskbar and not activated when shown. Once its handle exists it
 * becomes click-through and fills the monitor's bounds. ShowContent and HideContent change opacity
 * only, so the window stays shown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace UI
{
    /// <summary>
    /// Dims the selected monitor around the selection. It sits behind the StarGateWindow and lets
    /// input pass through to the windows below.
    /// </summary>
    public class DimmedBackground : Window
    {
        private State StateRef { get; }
        private Path Dim { get; }

        public DimmedBackground(State state, Monitor monitor)
        {
            StateRef = state;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;

            Dim = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
            Content = Dim;

            // The window handle exists only from SourceInitialized on, so pass-through and sizing
            // to the monitor wait for this event.
            SourceInitialized += (_, _) =>
            {
                WindowUtils.EnableInputPassThrough(new WindowInteropHelper(this).Handle);
                this.MaximizeToMonitor(monitor.ScreenBounds);
            };
            SizeChanged += (_, _) => UpdateDim();
            StateRef.PropertyChanged += State_PropertyChanged;
            // Unsubscribing here keeps a closed window from being redrawn when the shared state's
            // selection changes.
            Closed += (_, _) => StateRef.PropertyChanged -= State_PropertyChanged;
        }

        private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(State.VisualSelection))
            {
                UpdateDim();
            }
        }

        /// <summary>
        /// The whole window less the selection, so the captured area stays clear.
        /// </summary>
        private void UpdateDim()
        {
            Dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(RenderSize)),
                new RectangleGeometry(StateRef.VisualSelection));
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
