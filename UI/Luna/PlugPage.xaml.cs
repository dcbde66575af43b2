/*
 * Onboarding page asking the user to plug in or replug Luna. It tells bindings to refresh Message
 * when replug mode changes, and asks to go forward when the device reports plugged or a fade-out
 * animation completes. With a null device reference it subscribes to nothing and is never skipped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using UI.Interfaces;

namespace UI.Luna
{
    /// <summary>
    /// Interaction logic for PlugPage.xaml
    /// </summary>
    public partial class PlugPage : BoardingPage, INotifyPropertyChanged
    {
        private ILuna LunaRef { get; }
        bool replugMode;
        /// <summary>
        /// True only when a device reference exists, the device is plugged and no replug is
        /// required; a null reference gives false.
        /// </summary>
        public override bool ShouldBeSkipped => (LunaRef?.IsPlugged ?? false) && !LunaRef.ShouldReplug;
        public bool ReplugMode
        {
            get => replugMode;
            // Raises PropertyChanged for Message rather than ReplugMode, because Message is the
            // bound text derived from it; true yields "Please re-plug Luna into your PC".
            set
            {
                replugMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
            }
        }
        public string Message => $"Please {(ReplugMode ? "re-" : "")}plug Luna into your PC";

        public PlugPage(ILuna luna)
        {
            LunaRef = luna;
            InitializeComponent();

            if(LunaRef != null)
            {
                LunaRef.Plugged += LunaRef_Plugged;
            }
        }

        /// <summary>
        /// Detaches the handler added in the constructor; it does nothing when the page was built
        /// without a device reference.
        /// </summary>
        public void UnsubscribeFromLuna()
        {
            if (LunaRef != null)
            {
                LunaRef.Plugged -= LunaRef_Plugged;
            }
        }

        public override void ResetUI()
        {
            OnWantsResize(new WantsResizeArgs(500, 500));
        }

        /// <summary>
        /// Unplug notifications are ignored; a plug notification is moved onto the UI thread before
        /// asking to advance.
        /// </summary>
        private void LunaRef_Plugged(object sender, bool plugged)
        {
            if(plugged)
            {
                Dispatcher.Invoke(() =>
                {
                    OnWantsToGoForward();
                });
            }
        }

        private void FadeOut_Completed(object sender, EventArgs e)
        {
            OnWantsToGoForward();
        }

        #region Property Change
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
