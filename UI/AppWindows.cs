/*
 * Three small dialogs built in code rather than XAML: an About box, a feedback form and an
 * incompatible-protocol alert. Each sizes itself to its content, cannot be resized and opens
 * centred on screen. About and Feedback read the project name from the application's resources
 * under "UI.ProjectName". Feedback also reads "Support.Email" and hands the text to the system's
 * mail handler through a mailto URI, then closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace UI
{
    /// <summary>
    /// The app's name and version.
    /// </summary>
    public class AboutWindow : Window
    {
        public AboutWindow(Version version)
        {
            // The resource must be a string, or the cast throws.
            string projname = (string)Application.Current.Resources["UI.ProjectName"];
            Title = $"About {projname}";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // IsDefault lets Enter close the box as well as a click.
            var close = new Button { Content = "OK", MinWidth = 72, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            close.Click += (_, _) => Close();
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = projname, FontSize = 20 },
                    new TextBlock { Text = $"Version {version}" },
                    close
                }
            };
        }
    }

    /// <summary>
    /// Takes the user's feedback and mails it to the support address, as the diagnostic report's
    /// results page does.
    /// </summary>
    public class FeedbackWindow : Window
    {
        /// <summary>
        /// Fixed 400x200 multi-line box. Enter inserts a newline instead of triggering a default
        /// button, and a scroll bar appears once the text is taller than the box.
        /// </summary>
        private TextBox Feedback { get; } = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 200, Width = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public FeedbackWindow()
        {
            Title = "Send Feedback";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var send = new Button { Content = "Send", MinWidth = 72, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            send.Click += Send_Click;
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children = { new TextBlock { Text = "Tell us what you think:", Margin = new Thickness(0, 0, 0, 8) }, Feedback, send }
            };
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            string projname = (string)Application.Current.Resources["UI.ProjectName"];
            // Same cast rule as the project name: the resource must exist as a string.
            string supportEmail = (string)Application.Current.Resources["Support.Email"];
            // EscapeDataString percent-encodes spaces, ampersands and newlines. Without it the
            // user's text could end the body early or add query fields to the mailto URI.
            string subject = Uri.EscapeDataString($"{projname} [Windows] Feedback");
            // Explorer opens the mailto URI with the default mail handler. The quotes keep the
            // whole URI as one argument.
            Process.Start("explorer.exe", $"\"mailto:{supportEmail}?subject={subject}&body={Uri.EscapeDataString(Feedback.Text)}\"");
            // The window closes right after the handoff, and the typed text is not kept anywhere.
            Close();
        }
    }

    /// <summary>
    /// Tells that the client speaks a network protocol this app does not, so one of the two needs
    /// an update.
    /// </summary>
    public class NetProtocolAlert : Window
    {
        public NetProtocolAlert()
        {
            // Only a fixed message and an OK button; it raises no events and returns no result.
            Title = "Incompatible version";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost keeps the alert above the app's other windows until dismissed.
            Topmost = true;

            var ok = new Button { Content = "OK", MinWidth = 72, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            ok.Click += (_, _) => Close();
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = "The app on your other device is not compatible with this version. Update both apps to their latest versions.", TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                    ok
                }
            };
        }
    }
}
