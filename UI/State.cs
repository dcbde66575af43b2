/*
 * Holds the shared selection rectangle and the current monitor, and derives from them the values
 * the overlay binds to: an outline rectangle, a size label, and the toolbar's width and position.
 * Every Selection assignment raises PropertyChanged for Selection and all four derived values.
 * SelectionUpdated fires only when NotifySelectionUpdate is called, and MonitorUpdated fires on
 * every Monitor assignment, even with the same value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using UI.Interfaces;

namespace UI
{
    public class State : INotifyPropertyChanged
    {
        public Rect Selection
        {
            get => selection;
            set
            {
                selection = value;
                Point tl = Selection.TopLeft;
                Point br = Selection.BottomRight;
                // The outline grows by the line width on every side; for example, (10, 10, 100,
                // 50) becomes (9, 9, 102, 52).
                tl.Offset(-AntsLineWidth, -AntsLineWidth);
                br.Offset(AntsLineWidth, AntsLineWidth);
                VisualSelection = new Rect(tl, br);

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selection)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisualSelection)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectionDimensions)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolbarWidth)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolbarPosition)));
            }
        }

        public Rect VisualSelection { get; private set; }
        public Monitor Monitor
        {
            get => monitor;
            set
            {
                monitor = value;
                MonitorUpdated?.Invoke(this, monitor);
            }
        }

        /// <summary>
        /// Width divided by height of the reference size, used to keep corner drags to one aspect
        /// ratio.
        /// </summary>
        public double ReferenceRatio { get; }

        /// <summary>
        /// The casts truncate, so a width of 199.7 is shown as 199.
        /// </summary>
        public string SelectionDimensions => $"{(int)Selection.Width} x {(int)Selection.Height}";

        public int AntsLineWidth { get; } = 1;
        
        /// <summary>
        /// Read from the application resources when the object is created, so an Application with
        /// that resource must already exist.
        /// </summary>
        public double ToolbarHeight { get; } = (double)Application.Current.Resources["UI.Stargate.BarHeight"];
        public double ToolbarMinWidth { get; } = 400;
        public double ToolbarMaxWidth { get; } = 700;
        public double ToolbarMargin { get; } = 12;
        /// <summary>
        /// Follows the selection width, clamped between 400 and 700.
        /// </summary>
        public double ToolbarWidth => Math.Min(Math.Max(Selection.Width, ToolbarMinWidth), ToolbarMaxWidth);
        public Point ToolbarPosition
        {
            get
            {
                double width = ToolbarWidth;
                // Centres the toolbar over the selection, then keeps x within the screen. For
                // example, with X 100 and width 300, the toolbar is 400 wide and middleFromLeft is
                // -50, so x is 50. If BarHeight were 40 and Y 50, y would come out as -2, so the
                // toolbar moves below to 62.
                double middleFromLeft = (Selection.Width - width) / 2;
                double x = Math.Min(Math.Max(Selection.X + middleFromLeft, 0), Monitor.ScreenBounds.Width - width);
                double y = Selection.Y - ToolbarMargin - ToolbarHeight;
                if (y < ToolbarMargin)
                {
                    // No space at the top; move below
                    y = Selection.Y + ToolbarMargin;
                }
                y = Math.Min(Math.Max(y, ToolbarMargin), Monitor.ScreenBounds.Height - ToolbarHeight);
                return new Point(x, y);
            }
        }

        // INotifyPropertyChanged changed event
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<Rect> SelectionUpdated;
        public event EventHandler<Monitor> MonitorUpdated;

        private Rect selection;
        private Monitor monitor;

        /// <summary>
        /// A zero reference height gives an infinite or NaN ratio, not an exception.
        /// </summary>
        public State(Size referenceSize)
        {
            ReferenceRatio = referenceSize.Width / referenceSize.Height;
        }

        public void Init(Rect initialSelection)
        {
            Selection = initialSelection;
        }

        public void NotifySelectionUpdate()
        {
            SelectionUpdated?.Invoke(this, selection);
        }
    }
}
