using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.Boarding
{
    /// <summary>
    /// A boarding page of a heading, a text and, when continueText is given, a button that moves
    /// the flow on.
    /// </summary>
    public class InfoPage : BoardingPage
    {
        protected StackPanel Panel { get; }
        protected Button? ContinueButton { get; }

        protected InfoPage(string heading, string text, string? continueText = "Continue")
        {
            Width = 500;
            Height = 400;
            Panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(32) };
            Panel.Children.Add(new TextBlock { Text = heading, FontSize = 22, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
            Panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            if (continueText != null)
            {
                ContinueButton = new Button { Content = continueText, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
                ContinueButton.Click += (_, _) => OnContinue();
                Panel.Children.Add(ContinueButton);
            }
            Content = Panel;
        }

        /// <summary>
        /// The button's action: moves the flow on, unless a page has something to do first.
        /// </summary>
        protected virtual void OnContinue() => OnWantsToGoForward();
    }

    public class QuotePage : InfoPage
    {
        public QuotePage() : base("Welcome", "Turn your other device into a display for this PC.", "Get started") { }
    }

    public class SetupPage : InfoPage
    {
        public SetupPage() : base("Setup", "Next, this PC checks that it is fast enough for Retina resolution.") { }
    }

    public class SmallSetupPage : InfoPage
    {
        public SmallSetupPage() : base("Welcome", "Let's set up Luna. It only takes a few steps.", "Get started") { }
    }

    public class GetAppPage : InfoPage
    {
        public GetAppPage() : base("Get the app", "Install the app on the device you want to use as a display, then continue.") { }
    }

    /// <summary>
    /// The last page: the client connects from here, and connecting ends the boarding.
    /// </summary>
    public class ConnectPage : InfoPage
    {
        public ConnectPage() : base("Connect", "Open the app on your other device. It connects to this PC when both are on the same network.", null) { }
    }

    /// <summary>
    /// Shows a spinner while the owner runs the Retina test, then its result or failure; Continue
    /// is enabled once either is shown.
    /// </summary>
    public class RetinaTestPage : InfoPage
    {
        private BundleID BundleID { get; }
        private Frame Result { get; } = new Frame { Height = 160, NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };

        public RetinaTestPage(BundleID bundleID) : base("Retina test", "Checking how fast this PC is...")
        {
            BundleID = bundleID;
            Panel.Children.Insert(2, Result);
            Result.Navigate(new SpinnerPage("Testing Retina performance..."));
            ContinueButton!.IsEnabled = false;
        }

        public void ShowResult(int fps, bool supported)
        {
            Result.Navigate(new RetinaProfiler.ResultsPage(fps, supported));
            ContinueButton!.IsEnabled = true;
        }

        public void ShowFailure()
        {
            Result.Navigate(new FailurePage(BundleID, "retina test"));
            ContinueButton!.IsEnabled = true;
        }
    }
}
