/*
 * An onboarding page that lists the missing dependencies and drives a request/callback exchange
 * with its host. The first Continue disables the button, shows a spinner and raises
 * InstallationRequested. The host then calls OnInstallationSucceeded or OnInstallationFailed,
 * which show the outcome and relabel the button. After success, Continue moves forward; after
 * failure, it requests installation again. Skip and OnInstallationSkipped move on at any point.
 */
using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.Boarding.DepsInstallation
{
    /// <summary>
    /// Lists the missing dependencies and asks the owner to install them; Skip moves on without.
    /// Once installed, the button moves on; after a failure it asks again.
    /// </summary>
    public class DepsInstallationPage : InfoPage
    {
        public event EventHandler? InstallationRequested;

        private BundleID BundleID { get; }
        private ISettings SettingsRef { get; }
        private Frame Result { get; } = new Frame { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
        private bool Installed { get; set; }

        public DepsInstallationPage(BundleID bundleID, ISettings settings, List<Dependency> missingDeps)
            : base("Missing dependencies",
                   string.Join(Environment.NewLine, missingDeps.Select(dep => $"{dep.Operation} {dep.Id}: {dep.UseCase}")),
                   "Install")
        {
            BundleID = bundleID;
            SettingsRef = settings;

            var everyLaunch = new CheckBox { Content = "Check for missing dependencies at every launch", IsChecked = SettingsRef.CheckDepsEveryLaunch, Margin = new Thickness(0, 12, 0, 0) };
            // Writes straight to the settings on every click, so the choice holds even if the page
            // is skipped.
            everyLaunch.Click += (_, _) => SettingsRef.CheckDepsEveryLaunch = everyLaunch.IsChecked == true;
            var skip = new Button { Content = "Skip", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            skip.Click += (_, _) => OnWantsToGoForward();

            // Insert throws unless the base page's panel already holds at least two children. The
            // result frame and checkbox go right after those two.
            Panel.Children.Insert(2, Result);
            Panel.Children.Insert(3, everyLaunch);
            Panel.Children.Add(skip);
        }

        protected override void OnContinue()
        {
            // Installed is set only by OnInstallationSucceeded.
            if (Installed)
            {
                base.OnContinue();
                return;
            }
            // Disabled so a second click cannot fire another request while one is running.
            ContinueButton!.IsEnabled = false;
            Result.Navigate(new SpinnerPage("Installing..."));
            InstallationRequested?.Invoke(this, EventArgs.Empty);
        }

        public void OnInstallationSucceeded(bool needsReboot)
        {
            Installed = true;
            Result.Navigate(new SimpleSuccessPage(needsReboot ? "Installed. Restart your PC to finish." : "Installed."));
            ContinueButton!.Content = "Continue";
            ContinueButton.IsEnabled = true;
        }

        public void OnInstallationFailed(List<string> errors, bool needsReboot)
        {
            string reboot = needsReboot ? $"{Environment.NewLine}Restart your PC before trying again." : "";
            // The error lines and any reboot hint are folded into one exception message for the
            // failure page.
            Result.Navigate(new FailurePage(BundleID, "installation", true, new Exception(string.Join(Environment.NewLine, errors) + reboot)));
            // Relabelled but left on the install path, because Installed is still false.
            ContinueButton!.Content = "Try again";
            ContinueButton.IsEnabled = true;
        }

        public void OnInstallationSkipped()
        {
            OnWantsToGoForward();
        }
    }
}
