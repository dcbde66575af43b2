/*
 * Main Luna window: it picks which page to show from the device state, keeps the taskbar progress
 * and the connection indicator in step with it, and controls how closing works. The constructor
 * builds the plug, configuring and settings pages once and subscribes to the state-sync events.
 * Each handler moves onto the UI thread with Dispatcher.Invoke, and most then call UpdateUIState
 * to navigate View to the matching page. Close unsubscribes and sets InAppCloseRequested so that
 * the Closing handler, hooked on first Show, lets the window go. Any other close attempt is
 * cancelled and turned into an exit confirmation dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using UI.Interfaces;

namespace UI.Luna
{
    /// <summary>
    /// Interaction logic for LunaWindow.xaml
    /// </summary>
    public partial class LunaWindow : AstroWindow
    {
        #region Properties
        /// <summary>
        /// Stays null until UpdateUIState reaches the settings page, where it copies
        /// SelectedMonitorIdx.
        /// </summary>
        public int? ConfiguredMonitorIdx { get; set; }

        private ISettings SettingsRef { get; }
        private IStateSync LunaRef { get; }

        /// <summary>
        /// Path of the bitmap now loaded into ConnImg, kept so repeated strength events with the
        /// same image skip reloading it.
        /// </summary>
        private string CurrentConnImgSrc { get; set; }
        private PlugPage PlugPage { get; }
        private ConfiguringPage ConfiguringPage { get; }
        private SettingsPage SettingsPage { get; }

        private bool IsStudio { get; }
        #endregion

        #region constructors
        /// <summary>
        /// Loaded is hooked before InitializeComponent, and TaskbarItemInfo is created before any
        /// handler or UpdateUIState writes its ProgressState or ProgressValue.
        /// </summary>
        public LunaWindow(ProjectIdentity project, ISettings settings, IStateSync luna)
        {
            SettingsRef = settings;
            LunaRef = luna;
            IsStudio = project == ProjectIdentity.Studio;

            // Given null, the plug page subscribes to no device events and never reports itself
            // skippable, so this window alone drives navigation.
            PlugPage = new PlugPage(null);
            ConfiguringPage = new ConfiguringPage(SettingsRef, LunaRef);
            SettingsPage = new SettingsPage(SettingsRef, LunaRef);

            // Plugged and Streamable share one handler, which ignores the event's bool and
            // rebuilds the UI from the current device state.
            LunaRef.Plugged += LunaRef_Event;
            LunaRef.ShouldReplugChanged += LunaRef_ShouldReplugChanged;
            LunaRef.Streamable += LunaRef_Event;
            LunaRef.SetupProgressChanged += LunaRef_SetupProgressChanged;
            LunaRef.LinkTypeOrStrengthChanged += LunaRef_LinkTypeOrStrengthChanged;

            Loaded += LunaWindow_Loaded;
            InitializeComponent();
            TaskbarItemInfo = new TaskbarItemInfo();
        }
        #endregion

        /// <summary>
        /// The app menu's exit goes through the same confirmation dialog as an unrequested window
        /// close.
        /// </summary>
        protected override void AppMenu_WantsExit(object sender, System.EventArgs e)
        {
            AskShutdownApp();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            AppMenu.PrefsEnabled = true;
        }

        #region LunaRef_LinkTypeChanged
        /// <summary>
        /// Maps link type and signal strength to a caption and an image path. NoLink and
        /// AccountLink clear both, and Wi-Fi that is NotConnected shows the "Wi-Fi" caption with no
        /// image. Any enum value not listed throws NotImplementedException on the calling thread,
        /// before anything reaches the UI.
        /// </summary>
        private void LunaRef_LinkTypeOrStrengthChanged(object sender, EventArgs e)
        {
            (string connStr, string imgPath) = LunaRef.CurrentDataLinkType switch
            {
                DataLinkType.NoLink => (connStr: "", imgPath: (string)null),
                DataLinkType.AccountLink => (connStr: "", imgPath: (string)null),
                DataLinkType.WiFi => LunaRef.SignalStrength switch
                {
                    SignalStrength.NotConnected => (connStr: "Wi-Fi", imgPath: (string)null),
                    SignalStrength.Weak => (connStr: "Low Quality", imgPath: "../Resources/Conn/WiFiConnected-1.png"),
                    SignalStrength.Medium => (connStr: "Med. Quality", imgPath: "../Resources/Conn/WiFiConnected-2.png"),
                    SignalStrength.Strong => (connStr: "High Quality", imgPath: "../Resources/Conn/WiFiConnected-3.png"),
                    _ => throw new NotImplementedException(),
                },
                DataLinkType.Ethernet => (connStr: "Ethernet", imgPath: "../Resources/Conn/EthernetCable.png"),
                DataLinkType.USB => (connStr: "USB", imgPath: "../Resources/Conn/USBCable.png"),
                DataLinkType.ThunderBolt => (connStr: "Thunderbolt", imgPath: "../Resources/Conn/ThunderboltCable.png"),
                _ => throw new NotImplementedException(),
            };

            Dispatcher.Invoke(() =>
            {
                ConnStr.Text = connStr;
                // A null path clears both the image and the cached path, so the next non-null path
                // always loads a fresh bitmap.
                if(imgPath == null)
                {
                    ConnImg.Source = null;
                    CurrentConnImgSrc = null;
                }
                else if (imgPath != CurrentConnImgSrc)
                {
                    // Only reached when the path changes: going from Weak to Medium loads a new
                    // bitmap, while Weak to Weak keeps the existing one and only updates the
                    // caption.
                    CurrentConnImgSrc = imgPath;
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(imgPath, UriKind.Relative);
                    bitmap.EndInit();
                    ConnImg.Source = bitmap;
                }
            });
        }
        #endregion

        /// <summary>
        /// Progress reaches the taskbar raw and the configuring page scaled. Events that arrive
        /// before View exists are dropped.
        /// </summary>
        private void LunaRef_SetupProgressChanged(object sender, float e)
        {
            Dispatcher.Invoke(() =>
            {
                if (View != null)
                {
                    TaskbarItemInfo.ProgressValue = e;
                    ConfiguringPage.UpdateProgress(e);
                }
            });
        }

        #region LunaWindow_Loaded
        /// <summary>
        /// Studio builds tint the connection image white. The indicator is always seeded from
        /// current state. The initial page choice is skipped when a device event has already
        /// navigated, so it is not overwritten.
        /// </summary>
        private void LunaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if(IsStudio)
            {
                ConnImg.Effect = new Effects.ColorizeEffect { NewColor = Color.FromRgb(255, 255, 255) };
            }
            LunaRef_LinkTypeOrStrengthChanged(this, EventArgs.Empty);

            if (Navigated)
            {
                return;
            }

            UpdateUIState();
        }

        #endregion

        /// <summary>
        /// Only a true value acts. It sets Replugging so that a later unplug keeps the replug page
        /// instead of switching to the plain plug page.
        /// </summary>
        private void LunaRef_ShouldReplugChanged(object sender, bool shouldReplug)
        {
            if (shouldReplug)
            {
                Replugging = true;
                LunaRef_Event(sender, shouldReplug);
            }
        }

        /// <summary>
        /// Navigated is set only when a navigation actually happens, so an event dropped for a
        /// missing View leaves the Loaded handler to pick the first page.
        /// </summary>
        private void LunaRef_Event(object sender, bool d)
        {
            Dispatcher.Invoke(() =>
            {
                if (View != null)
                {
                    Navigated = true;
                    UpdateUIState();
                }
            });
        }

        #region Flags
        private bool InAppCloseRequested { get; set; }
        private bool ClosingHooked { get; set; }
        private bool Navigated { get; set; }
        private bool Replugging { get; set; }
        #endregion

        #region UpdateUIState
        /// <summary>
        /// Checks run in priority order. Unplugged shows the plug page unless a replug is under
        /// way. A replug request shows the plug page in replug mode with an error taskbar state. A
        /// plugged device that is not yet streamable shows the configuring page with its progress.
        /// Anything else shows the settings page. For example, plugged with ShouldReplug false and
        /// IsStreamable false lands on the configuring page.
        /// </summary>
        private void UpdateUIState()
        {
            if (!LunaRef.IsPlugged)
            {
                // While replugging, an unplug leaves the current replug page in place rather than
                // resetting it to plain plug mode.
                if (!Replugging)
                {
                    PlugPage.ReplugMode = false;
                    TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                    View.Navigate(PlugPage);
                }
            }
            else if (LunaRef.ShouldReplug)
            {
                PlugPage.ReplugMode = true;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                View.Navigate(PlugPage);
            }
            else if (!LunaRef.IsStreamable)
            {
                // Reaching setup ends the replug phase, so a later unplug shows the ordinary plug
                // page again.
                Replugging = false;
                float progress = LunaRef.SetupProgress;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = progress;
                // The Retina caption shows if Retina is already enabled or only requested.
                ConfiguringPage.RetinaIsRequested = LunaRef.IsRetinaEnabled || LunaRef.IsRetinaRequested;
                ConfiguringPage.UpdateProgress(progress);
                View.Navigate(ConfiguringPage);
            }
            else
            {
                ConfiguredMonitorIdx = LunaRef.SelectedMonitorIdx;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                View.Navigate(SettingsPage);
            }
        }

        /// <summary>
        /// Hides the base Show so the Closing handler is attached on first display; ClosingHooked
        /// stops repeated Show calls from adding it twice.
        /// </summary>
        public new void Show()
        {
            base.Show();

            if (!ClosingHooked)
            {
                Closing += LunaWindow_Closing;
                ClosingHooked = true;
            }
        }

        /// <summary>
        /// Shows a hidden window and restores a minimized one before activating it. Calling this
        /// class's Show also hooks Closing.
        /// </summary>
        public new void Activate()
        {
            if(!IsVisible)
            {
                Show();
            }
            if (WindowState == WindowState.Minimized)
            {
                SystemCommands.RestoreWindow(this);
            }
            base.Activate();
        }

        /// <summary>
        /// The flag is set before base.Close so the Closing handler lets this close through.
        /// Unsubscribing stops the device state object from calling into the closed window.
        /// </summary>
        public new void Close()
        {
            InAppCloseRequested = true;
            LunaRef.Plugged -= LunaRef_Event;
            LunaRef.ShouldReplugChanged -= LunaRef_ShouldReplugChanged;
            LunaRef.Streamable -= LunaRef_Event;
            LunaRef.SetupProgressChanged -= LunaRef_SetupProgressChanged;
            LunaRef.LinkTypeOrStrengthChanged -= LunaRef_LinkTypeOrStrengthChanged;
            base.Close();
        }

        #endregion

        #region LunaWindow_Closing
        /// <summary>
        /// Any close that did not come from Close or from a confirmed shutdown is cancelled and
        /// replaced by the exit dialog.
        /// </summary>
        private void LunaWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!InAppCloseRequested)
            {
                e.Cancel = true;
                AskShutdownApp();
            }
        }


        /// <summary>
        /// The title-bar close button hides the window to the tray when that setting is on, and
        /// otherwise asks to quit.
        /// </summary>
        protected override void OnCloseClick(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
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

        /// <summary>
        /// ShowDialog returns a nullable bool, so only an explicit true quits. The flag is set
        /// first so the Closing event raised during shutdown is not cancelled and does not prompt
        /// again.
        /// </summary>
        private void AskShutdownApp()
        {
            var exitDialog = new ExitDialog() { Owner = this };
            if (exitDialog.ShowDialog() == true)
            {
                InAppCloseRequested = true;
                Application.Current.Shutdown();
            }
        }

        #endregion

    }
}
