/*
 * Keeps one capture overlay window on the chosen monitor and one selection window on each other
 * monitor, and keeps their visibility in step. The overlay's Hidden and Restored events hide or
 * show every selection window. A selection window's Selected event swaps screens with the overlay.
 * ScheduleUIDismissal and CancelUIDismissal share a single cancellation source, so at most one
 * delayed minimize is pending at a time. Reset closes and rebuilds every window for a new monitor
 * layout, reusing the same state, calcs, settings and warehouse objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UI.Controls;
using UI.Interfaces;

namespace UI
{
    /// <summary>
    /// Owns the overlay and selection windows, creating them in the constructor and again in Reset.
    /// </summary>
    public class StarGateController
    {
        public StarGateWindow StarGateWindow { get; private set; }
        /// <summary>
        /// Replaced with a new list each time SetupSelectionWindows runs.
        /// </summary>
        private List<DisplaySelectionWindow> SelectionWindows { get; set; }

        private State StateRef { get; set; }
        private IStargateCalcs CalcsRef { get; set; }
        private ISettings SettingsRef { get; set; }
        private AccessoriesWarehouseCtrl WarehouseCtrl { get; }

        /// <summary>
        /// Non-null only while a delayed minimize is pending; ScheduleUIDismissal uses it as its
        /// "already scheduled" flag.
        /// </summary>
        private CancellationTokenSource DismissUICancelSwitch { get; set; }
        private TimeSpan DismissUIDelay { get; } = TimeSpan.FromSeconds(0.5);

        public StarGateController(
            State state,
            IStargateCalcs stargateCalcs,
            ISettings settings,
            AccessoriesWarehouseCtrl warehouseCtrl,
            Monitor selectedMonitor,
            IEnumerable<Monitor> restOfMonitors)
        {
            StateRef = state;
            CalcsRef = stargateCalcs;
            SettingsRef = settings;
            WarehouseCtrl = warehouseCtrl;

            SetupStargateWindow(selectedMonitor);
            SetupSelectionWindows(restOfMonitors);

            // Only the overlay needs showing here, because SetupSelectionWindows already shows
            // each selection window as it creates it.
            StarGateWindow.Show();
        }

        /// <summary>
        /// Re-shows any windows that were hidden, then maximizes the overlay even if it was already
        /// visible, which also brings it to the front.
        /// </summary>
        public void Show()
        {
            if (!StarGateWindow.IsVisible)
            {
                StarGateWindow.Show();
                foreach (DisplaySelectionWindow window in SelectionWindows)
                {
                    if (!window.IsVisible)
                    {
                        window.Show();
                    }
                }
            }
            StarGateWindow.Maximize();
        }

        public void Close()
        {
            StarGateWindow.Close();
            foreach (DisplaySelectionWindow window in SelectionWindows)
            {
                window.Close();
            }
        }

        public void Reset(Monitor selectedMonitor, IEnumerable<Monitor> restOfMonitors)
        {
            // These handlers are removed before Close, so the old overlay no longer acts on
            // selection windows that are about to be closed. Close takes its dimmed background
            // and selection adorner with it.
            StarGateWindow.Hidden -= StarGateWindow_Hidden;
            StarGateWindow.Restored -= StarGateWindow_Restored;
            StarGateWindow.Close();
            foreach (DisplaySelectionWindow window in SelectionWindows)
            {
                window.Selected -= Monitor_Selected;
                window.Close();
            }

            // The new overlay and selection windows get fresh handlers, so no event from the
            // closed windows reaches this controller.
            SetupStargateWindow(selectedMonitor);
            SetupSelectionWindows(restOfMonitors);
            StarGateWindow.Show();
        }

        private void SetupStargateWindow(Monitor selectedMonitor)
        {
            StarGateWindow = new StarGateWindow(selectedMonitor, StateRef, CalcsRef, SettingsRef, WarehouseCtrl);
            StarGateWindow.Hidden += StarGateWindow_Hidden;
            StarGateWindow.Restored += StarGateWindow_Restored;
        }

        /// <summary>
        /// A layout with a single monitor gives an empty list, so no selection windows are created.
        /// </summary>
        private void SetupSelectionWindows(IEnumerable<Monitor> restOfMonitors)
        {
            SelectionWindows = new List<DisplaySelectionWindow>();
            foreach (Monitor monitor in restOfMonitors)
            {
                DisplaySelectionWindow window = new DisplaySelectionWindow(monitor);
                SelectionWindows.Add(window);
                window.Selected += Monitor_Selected;
                window.Show();
            }
        }

        public void ScheduleUIDismissal()
        {
            // Skips the call if a dismissal is already pending, or if the overlay is hidden,
            // minimized or Topmost. The overlay is Topmost while the exit dialog is open and
            // briefly during Maximize.
            if (DismissUICancelSwitch != null || !StarGateWindow.IsVisible || StarGateWindow.WindowState == WindowState.Minimized || StarGateWindow.Topmost)
            {
                return;
            }
            DismissUICancelSwitch = new CancellationTokenSource();
            // The continuation runs through the current synchronization context so it can touch
            // the window, which means this method must be called on the UI thread.
            Task.Delay(DismissUIDelay, DismissUICancelSwitch.Token).ContinueWith(task =>
            {
                if (!task.IsCanceled)
                {
                    // The window is checked again because it may have been hidden or minimized
                    // during the half-second wait.
                    if (StarGateWindow.IsVisible && StarGateWindow.WindowState != WindowState.Minimized)
                    {
                        StarGateWindow.Minimize();
                    }
                    DisposeDismissUICancelSwitch();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Safe to call when nothing is pending, because both steps do nothing when the source is
        /// null.
        /// </summary>
        public void CancelUIDismissal()
        {
            DismissUICancelSwitch?.Cancel();
            DisposeDismissUICancelSwitch();
        }

        private void DisposeDismissUICancelSwitch()
        {
            if (DismissUICancelSwitch != null)
            {
                DismissUICancelSwitch.Dispose();
                DismissUICancelSwitch = null;
            }
        }

        private void StarGateWindow_Hidden(object sender, EventArgs e)
        {
            foreach (DisplaySelectionWindow window in SelectionWindows)
            {
                window.Hide();
            }
        }

        /// <summary>
        /// Restoring the overlay cancels any pending minimize so it does not undo the restore.
        /// </summary>
        private void StarGateWindow_Restored(object sender, EventArgs e)
        {
            CancelUIDismissal();
            foreach (DisplaySelectionWindow window in SelectionWindows)
            {
                window.Show();
            }
        }

        /// <summary>
        /// Swaps screens: the clicked selection window moves to the overlay's current monitor, and
        /// the overlay moves to the clicked monitor. Content is hidden during the move so the swap
        /// does not flash.
        /// </summary>
        private void Monitor_Selected(object sender, Monitor monitor)
        {
            if (sender is DisplaySelectionWindow window)
            {
                window.HideContent();
                StarGateWindow.HideContent();
                // This must run before the overlay moves, because StarGateWindow.MoveToScreen
                // replaces StarGateWindow.Monitor with the new monitor.
                window.MoveToScreen(StarGateWindow.Monitor);
                StarGateWindow.MoveToScreen(monitor);
                window.ShowContent();
                StarGateWindow.ShowContent();
            }
        }
    }
}
