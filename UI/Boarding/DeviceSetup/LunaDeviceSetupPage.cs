using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.Boarding.DeviceSetup
{
    /// <summary>
    /// Asks the owner to run the Luna device setup each time it is shown, then shows the progress,
    /// the completion, or the failure with a retry. Skipped once the setup has run.
    /// </summary>
    public class LunaDeviceSetupPage : InfoPage
    {
        public event EventHandler? ReadyToRun;

        /// <summary>
        /// Set by OnComplete, so the page stops appearing once a setup has completed.
        /// </summary>
        public override bool ShouldBeSkipped => LunaRef.InitDeviceSetupRun;

        private IStateSync LunaRef { get; }
        private ProgressBar Progress { get; } = new ProgressBar { Height = 8, Maximum = 100, Margin = new Thickness(0, 16, 0, 0) };
        private TextBlock Status { get; } = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        private bool Failed { get; set; }

        public LunaDeviceSetupPage(IStateSync luna) : base("Setting up Luna", "Keep Luna plugged in while it is being set up.")
        {
            LunaRef = luna;
            Panel.Children.Insert(2, Progress);
            Panel.Children.Insert(3, Status);
        }

        /// <summary>
        /// Every reset starts a fresh run, so each showing of the page sets the device up again.
        /// </summary>
        public override void ResetUI()
        {
            base.ResetUI();
            Run();
        }

        /// <summary>
        /// Clears the previous outcome and disables Continue until the host reports completion or
        /// failure through the methods below.
        /// </summary>
        private void Run()
        {
            Failed = false;
            Progress.Value = 0;
            Status.Text = "";
            ContinueButton!.Content = "Continue";
            ContinueButton.IsEnabled = false;
            ReadyToRun?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// progress is a 0 to 1 fraction.
        /// </summary>
        public void OnProgress(float progress)
        {
            // Example: 0.6 becomes a bar value of 60 out of Maximum 100.
            Progress.Value = progress * 100;
        }

        public void OnComplete()
        {
            LunaRef.InitDeviceSetupRun = true;
            Progress.Value = 100;
            Status.Text = "Luna is set up.";
            ContinueButton!.IsEnabled = true;
        }

        public void OnFailed(string reason)
        {
            // The counter lives in the shared state, so it keeps counting across retries. The
            // number shown already includes this failure.
            LunaRef.InitDeviceSetupFailedAttempts++;
            Failed = true;
            Status.Text = $"The setup failed: {reason} (attempt {LunaRef.InitDeviceSetupFailedAttempts})";
            ContinueButton!.Content = "Retry";
            ContinueButton.IsEnabled = true;
        }

        protected override void OnContinue()
        {
            // After a failure, Continue (labelled Retry) reruns the setup instead of moving
            // forward.
            if (Failed)
                Run();
            else
                base.OnContinue();
        }
    }
}
