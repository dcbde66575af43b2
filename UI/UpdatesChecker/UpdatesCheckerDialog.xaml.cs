/*
 * Update check dialog driven by its caller. On load it shows a spinner and raises Ready, after
 * which the caller runs the check and calls ShowUpToDate, ShowAvailable or ShowFailure. Only the
 * available-update page closes the dialog itself, setting DialogResult to the user's choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UI.UpdatesChecker
{
    /// <summary>
    /// Interaction logic for UpdatesCheckerDialog.xaml
    /// </summary>
    public partial class UpdatesCheckerDialog : Window
    {
        /// <summary>
        /// Raised from Loaded after the spinner page is shown, so View already exists when the
        /// caller responds.
        /// </summary>
        public event EventHandler Ready;
        private Interfaces.BundleID BundleID { get; }

        public UpdatesCheckerDialog(Interfaces.BundleID bundleID)
        {
            BundleID = bundleID;

            Loaded += UpdatesCheckerDialog_Loaded;
            InitializeComponent();
        }

        public void ShowUpToDate()
        {
            View.Navigate(new SimpleSuccessPage("The application is up to date!"));
        }

        public void ShowAvailable()
        {
            var page = new AvailablePage();
            page.Resolved += Available_Resolved;
            View.Navigate(page);
        }

        /// <summary>
        /// Setting DialogResult carries the install choice back as the dialog's result; Close then
        /// dismisses the window.
        /// </summary>
        private void Available_Resolved(object sender, bool wantsUpdate)
        {
            DialogResult = wantsUpdate;
            Close();
        }

        public void ShowFailure(Exception e)
        {
            View.Navigate(new FailurePage(BundleID, "updates check", false, e));
        }

        private void UpdatesCheckerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            View.Navigate(new SpinnerPage("Checking for updates..."));
            
            Ready?.Invoke(this, EventArgs.Empty);
        }
    }
}
