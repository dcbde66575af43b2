/*
 * A context menu that passes each item click on to its owner and does no other work, except for
 * the help item. Most items raise WantsInteraction with one DesiredInteraction value. The store
 * item raises the bubbling routed event StoreLinkOpened, and exit raises WantsExit. The help item
 * starts explorer.exe with a fixed web address and notifies no one. The dependency properties hold
 * state that can be set or bound from outside, and PeerName writes straight into the header of
 * ConnStateItem.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace UI.Controls
{
    public partial class AppMenu : ContextMenu
    {
        public AppMenu()
        {
            // PeerName writes to ConnStateItem, which exists only after this call has loaded the
            // markup and its named items.
            InitializeComponent();
        }

        /// <summary>
        /// Values carried by WantsInteraction, one per interaction handler below; store, help and
        /// exit have no value here because they use their own paths.
        /// </summary>
        public enum DesiredInteraction
        {
            About,
            Prefs,
            UpdatesCheck,
            ManualWiFi,
            Vitals,
            Logs,
            DepsCheck,
            RetinaTest,
            DiagnosticReport,
            Feedback
        }

        /// <summary>
        /// Registered without metadata, so AppName and StoreUrl default to null and
        /// StoreHasNewItems to false until set.
        /// </summary>
        public static readonly DependencyProperty AppNameProperty =
            DependencyProperty.Register("AppName", typeof(string), typeof(AppMenu));

        public string AppName
        {
            get { return (string)GetValue(AppNameProperty); }
            set { SetValue(AppNameProperty, value); }
        }

        public static readonly DependencyProperty StoreHasNewItemsProperty =
            DependencyProperty.Register("StoreHasNewItems", typeof(bool), typeof(AppMenu));

        public bool StoreHasNewItems
        {
            get { return (bool)GetValue(StoreHasNewItemsProperty); }
            set { SetValue(StoreHasNewItemsProperty, value); }
        }

        public static readonly DependencyProperty StoreUrlProperty =
            DependencyProperty.Register("StoreUrl", typeof(string), typeof(AppMenu));

        public string StoreUrl
        {
            get { return (string)GetValue(StoreUrlProperty); }
            set { SetValue(StoreUrlProperty, value); }
        }

        /// <summary>
        /// Bubbling means handlers attached on the menu or on elements above it in the tree receive
        /// the event, with the menu as its source.
        /// </summary>
        public static readonly RoutedEvent StoreLinkOpenedEvent =
                   EventManager.RegisterRoutedEvent(
                       "StoreLinkOpened",  // Event name
                       RoutingStrategy.Bubble,  // Routing strategy
                       typeof(RoutedEventHandler),  // Event handler type
                       typeof(AppMenu)  // Owner type
                   );

        // Custom event to raise when opening store link
        public event RoutedEventHandler StoreLinkOpened
        {
            add { AddHandler(StoreLinkOpenedEvent, value); }
            remove { RemoveHandler(StoreLinkOpenedEvent, value); }
        }

        /// <summary>
        /// Write-only and not a dependency property, so it cannot be bound or read back; null gives
        /// the header " Connection: Disconnected", and "X" gives " Connection: X", each with a
        /// leading space.
        /// </summary>
        public string PeerName
        {
            set
            {
                ConnStateItem.Header = $" Connection: {value ?? "Disconnected"}";
            }
        }

        /// <summary>
        /// PrefsEnabled and ManualWiFiEnabled default to false, so they stay off until set.
        /// </summary>
        public static readonly DependencyProperty PrefsEnabledProperty =
            DependencyProperty.Register("PrefsEnabled", typeof(bool), typeof(AppMenu), new PropertyMetadata(false));

        public bool PrefsEnabled
        {
            get { return (bool)GetValue(PrefsEnabledProperty); }
            set { SetValue(PrefsEnabledProperty, value); }
        }

        public static readonly DependencyProperty ManualWiFiEnabledProperty =
            DependencyProperty.Register("ManualWiFiEnabled", typeof(bool), typeof(AppMenu), new PropertyMetadata(false));

        public bool ManualWiFiEnabled
        {
            get { return (bool)GetValue(ManualWiFiEnabledProperty); }
            set { SetValue(ManualWiFiEnabledProperty, value); }
        }

        /// <summary>
        /// Unlike the two flags above, this one defaults to true.
        /// </summary>
        public static readonly DependencyProperty VitalsEnabledProperty =
            DependencyProperty.Register("VitalsEnabled", typeof(bool), typeof(AppMenu), new PropertyMetadata(true));

        public bool VitalsEnabled
        {
            get { return (bool)GetValue(VitalsEnabledProperty); }
            set { SetValue(VitalsEnabledProperty, value); }
        }

        /// <summary>
        /// The ?.Invoke calls skip a null delegate, so with no subscriber these clicks do nothing.
        /// </summary>
        public event EventHandler<DesiredInteraction> WantsInteraction;

        private void About_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.About);
        }

        /// <summary>
        /// Opening StoreUrl is left to handlers of StoreLinkOpened; this method only raises the
        /// event.
        /// </summary>
        private void Store_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(StoreLinkOpenedEvent, this));
        }

        private void Prefs_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.Prefs);
        }

        private void Updates_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.UpdatesCheck);
        }

        private void ManualWiFi_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.ManualWiFi);
        }

        private void Vitals_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.Vitals);
        }

        private void Logs_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.Logs);
        }

        private void DepsCheck_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.DepsCheck);
        }

        private void RetinaTest_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.RetinaTest);
        }

        private void DiagnosticReport_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.DiagnosticReport);
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            WantsInteraction?.Invoke(this, DesiredInteraction.Feedback);
        }

        /// <summary>
        /// Explorer hands the address to the system's default handler; no event is raised, so the
        /// owner is not told.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", "https://help.example");
        }

        public event EventHandler WantsExit;

        /// <summary>
        /// The menu does not close anything itself; ending the app is up to WantsExit subscribers.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            WantsExit?.Invoke(this, EventArgs.Empty);
        }
    }
}
