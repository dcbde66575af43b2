/*
 * Code-behind for the capture overlay window, which is paired with a dimmed background window that
 * it shows, hides, moves and closes along with itself. Dragging the toolbar or a corner handle
 * changes State.Selection continuously, and State.NotifySelectionUpdate runs only when a drag ends
 * or a zoom or full-screen button is used. Minimizing, hiding and window-state changes raise
 * Hidden or Restored, which the controller uses to follow along with the selection windows. A
 * close that does not come from inside the app is cancelled and turned into the exit prompt.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using UI.Controls;
using UI.Interfaces;

namespace UI
{
    public partial class StarGateWindow : System.Windows.Window
    {
        public event EventHandler Hidden;
        public event EventHandler Restored;
        public event EventHandler<AppMenu.DesiredInteraction> WantsInteraction;

        public Monitor Monitor { get; private set; }
        public AppMenu AppMenu => AppMenuItem;

        private State StateRef { get; }
        private IStargateCalcs StargateCalcsRef { get; }
        private ISettings SettingsRef { get; }
        /// <summary>
        /// Bindings read State and WarehouseCtrl through the anonymous DataContext set in the
        /// constructor.
        /// </summary>
        public AccessoriesWarehouseCtrl WarehouseCtrl { get; }

        /// <summary>
        /// Set before a close that the app itself asks for, so the Closing handler lets it through.
        /// </summary>
        private bool InAppCloseRequested { get; set; }
        private bool ClosingHooked { get; set; }
        private DimmedBackground DimmedBackground { get; }
        private SelectionAdorner SelectionAdorner { get; set; }

        public StarGateWindow(
            Monitor monitor,
            State state,
            IStargateCalcs stargateCalcs,
            ISettings settings,
            AccessoriesWarehouseCtrl warehouseCtrl)
        {
            // NOTE: We have to set these fields before InitializeComponent is called,
            // as it relies on these values being populated.

            StateRef = state;
            // Assigning State.Monitor raises State.MonitorUpdated.
            StateRef.Monitor = Monitor = monitor;
            StargateCalcsRef = stargateCalcs;
            SettingsRef = settings;
            WarehouseCtrl = warehouseCtrl;
            DataContext = new { 
                State = StateRef, 
                WarehouseCtrl = WarehouseCtrl 
            };

            DimmedBackground = new DimmedBackground(state, monitor);

            InitializeComponent();
            Loaded += StarGateWindow_Loaded;
            StateChanged += StarGateWindow_StateChanged;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native handle exists from this point on, which MaximizeToMonitor needs for its
            // MoveWindow call.
            this.MaximizeToMonitor(Monitor.ScreenBounds);
        }

        private void StarGateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Brush backgroundBrush = (Brush)Application.Current.Resources["UI.Stargate.BarBackground"];
            Brush handlesBorderBrush = (Brush)Application.Current.Resources["UI.Stargate.SelectionHandlesBorder"];
            // The adorner layer is only available once the visual tree is loaded, so the selection
            // adorner is created here and not in the constructor.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(SelectionArea);
            SelectionAdorner = new SelectionAdorner(SelectionArea, backgroundBrush, handlesBorderBrush);
            SelectionAdorner.DragDelta += Selection_DragDelta;
            SelectionAdorner.DragCompleted += Selection_DragCompleted;
            layer.Add(SelectionAdorner);
        }

        private void CanExecuteWindowBindings(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Toolbar_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Rect is a struct, so the copy is offset and then assigned back, which makes the
            // setter raise its change notifications.
            var selection = StateRef.Selection;
            selection.Offset(e.HorizontalChange, e.VerticalChange);
            StateRef.Selection = selection;
        }

        private void Toolbar_DragCompleted(object sender, EventArgs e)
        {
            StateRef.NotifySelectionUpdate();
        }

        /// <summary>
        /// Resizing is driven by vertical movement only; horizontal movement is derived from it, so
        /// a drag with no vertical part is ignored.
        /// </summary>
        private void Selection_DragDelta(object sender, SelectionAdorner.DragDeltaEventArgs args)
        {
            if (args.DeltaY == 0) {
                return;
            }

            double deltaY = args.DeltaY;
            // For example, with a 16:9 reference and DeltaY of 9, deltaX is 16.
            double deltaX = args.DeltaY * StateRef.ReferenceRatio; // We're bound by aspect ratio

            // Each case moves the dragged corner and keeps the opposite corner fixed. With deltaX
            // 16 and deltaY 9, TopLeft moves by (16, 9) and shrinks the selection, while
            // BottomRight moves by (16, 9) and grows it.
            switch (args.Source)
            {
                case SelectionAdorner.DragHandler.TopLeft:
                    Point tl = StateRef.Selection.TopLeft;
                    tl.Offset(deltaX, deltaY);
                    StateRef.Selection = new Rect(tl, StateRef.Selection.BottomRight);
                    return;
                case SelectionAdorner.DragHandler.TopRight:
                    Point tr = StateRef.Selection.TopRight;
                    // The right-hand corners move against deltaX so that a downward drag shrinks
                    // the width on top handles and grows it on bottom handles, in step with the
                    // height.
                    tr.Offset(-deltaX, deltaY);
                    StateRef.Selection = new Rect(tr, StateRef.Selection.BottomLeft);
                    return;
                case SelectionAdorner.DragHandler.BottomRight:
                    Point br = StateRef.Selection.BottomRight;
                    br.Offset(deltaX, deltaY);
                    StateRef.Selection = new Rect(br, StateRef.Selection.TopLeft);
                    return;
                case SelectionAdorner.DragHandler.BottomLeft:
                    Point bl = StateRef.Selection.BottomLeft;
                    bl.Offset(-deltaX, deltaY);
                    StateRef.Selection = new Rect(bl, StateRef.Selection.TopRight);
                    return;
            }
        }

        private void Selection_DragCompleted(object sender, EventArgs e)
        {
            StateRef.NotifySelectionUpdate();
        }

        private void Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            Minimize();
        }

        /// <summary>
        /// When the setting says to close to the system tray, the window is only hidden and the app
        /// keeps running.
        /// </summary>
        private void Exit(object sender, ExecutedRoutedEventArgs e)
        {
            if (SettingsRef.CloseToSysTray)
            {
                Hide();
            }
            else
            {
                AskShutdownApp();
            }
        }

        private void AskShutdownApp()
        {
            const bool EXIT_RESULT = true;

            // We temporarily bring up the dimmed background to overlap the auto-capture,
            // so that the dialog stands out from the content behind it

            DimmedBackground.Topmost = Topmost = true;
            // ShowDialog returns a nullable bool, so a dialog that is dismissed without a result
            // counts as a cancel.
            if (new ExitDialog() { Owner = this }.ShowDialog() == EXIT_RESULT)
            {
                InAppCloseRequested = true;
                Application.Current.Shutdown();
            }
            DimmedBackground.Topmost = Topmost = false;
        }

        /// <summary>
        /// Shows the dimmed background first so it sits behind the overlay.
        /// </summary>
        public new void Show()
        {
            if (!DimmedBackground.IsVisible)
            {
                DimmedBackground.Show();
            }
            base.Show();

            // We hook this here instead of the constructor because the windows haven't been instantiated yet by then
            if (!ClosingHooked)
            {
                this.Closing += StarGateWindow_Closing;
                ClosingHooked = true;
            }
        }

        /// <summary>
        /// These change opacity rather than visibility, so the window keeps its place and state
        /// while it moves between screens.
        /// </summary>
        public void ShowContent()
        {
            DimmedBackground.ShowContent();
            Opacity = 1;
        }

        public void HideContent()
        {
            DimmedBackground.HideContent();
            Opacity = 0;
        }

        /// <summary>
        /// Both windows are moved before Monitor is updated, and the update also reaches State,
        /// which raises MonitorUpdated.
        /// </summary>
        public void MoveToScreen(Monitor monitor)
        {
            DimmedBackground.MaximizeToMonitor(monitor.ScreenBounds);
            this.MaximizeToMonitor(monitor.ScreenBounds);
            StateRef.Monitor = Monitor = monitor;
        }

        /// <summary>
        /// Minimizes without taking focus and raises Hidden itself, so the controller hides the
        /// selection windows.
        /// </summary>
        public void Minimize()
        {
            DimmedBackground.Hide();
            this.MinimizeWithoutActivating();
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Topmost is set and cleared around Activate to bring the window to the front without
        /// leaving it above other windows.
        /// </summary>
        public void Maximize()
        {
            SystemCommands.MaximizeWindow(this);
            Topmost = true;
            Activate();
            Topmost = false;
        }

        public new void Hide()
        {
            DimmedBackground.Hide();
            base.Hide();
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Relies on Loaded having created the adorner. The flag is set first so the Closing
        /// handler does not turn this close into the exit prompt.
        /// </summary>
        public new void Close()
        {
            InAppCloseRequested = true;

            SelectionAdorner.DragDelta -= Selection_DragDelta;
            SelectionAdorner.DragCompleted -= Selection_DragCompleted;
            SelectionAdorner.Dispose();
            SelectionAdorner = null;

            DimmedBackground.Close();
            base.Close();
        }

        /// <summary>
        /// Only the Minimized and Maximized states raise events here; a change to Normal raises
        /// neither.
        /// </summary>
        private void StarGateWindow_StateChanged(object sender, EventArgs e)
        {
            switch (WindowState)
            {
                case WindowState.Minimized:
                    if (DimmedBackground.IsVisible)
                    {
                        DimmedBackground.Hide();
                    }
                    Hidden?.Invoke(this, EventArgs.Empty);
                    break;
                case WindowState.Maximized:
                    if (!DimmedBackground.IsVisible)
                    {
                        DimmedBackground.Show();
                    }
                    Restored?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private void StarGateWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!InAppCloseRequested)
            {
                e.Cancel = true;
                AskShutdownApp();
            }
        }

        private void Zoom100_Click(object sender, RoutedEventArgs e)
        {
            ResetSelection(1.0f);
        }

        private void Zoom200_Click(object sender, RoutedEventArgs e)
        {
            ResetSelection(2.0f);
        }

        /// <summary>
        /// Like ResetSelection, this sets the selection and notifies listeners at once, since no
        /// drag follows.
        /// </summary>
        private void FullScreen_Click(object sender, RoutedEventArgs e)
        {
            var adjustedRect = StargateCalcsRef.FullscreenRect(Monitor.ScreenBounds.Size);
            StateRef.Selection = adjustedRect.ToWPFUnits(this);
            StateRef.NotifySelectionUpdate();
        }

        private void ResetSelection(float zoom)
        {
            // The rectangle is computed from the monitor's bounds and scale, then converted with
            // ToWPFUnits before it is stored.
            Rect adjustedRect = StargateCalcsRef.ZoomedClientRect(Monitor.ScreenBounds.Size, Monitor.Scale, zoom);
            StateRef.Selection = adjustedRect.ToWPFUnits(this);
            StateRef.NotifySelectionUpdate();
        }

        private void AppMenu_WantsInteraction(object sender, AppMenu.DesiredInteraction e)
        {
            // Passes on the original sender, not this window.
            WantsInteraction?.Invoke(sender, e);
        }

        private void AppMenu_WantsExit(object sender, EventArgs e)
        {
            AskShutdownApp();
        }

        private void AppMenuItem_StoreLinkOpened(object sender, RoutedEventArgs e)
        {
            WarehouseCtrl.OnUserCheckedNewItems();
        }
    }
}
