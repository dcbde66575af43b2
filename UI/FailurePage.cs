/*
 * Builds a page holding one centered, wrapping text block: the failure sentence, then the error
 * message and the logs link, each after a line break.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UI.Interfaces;

namespace UI
{
    /// <summary>
    /// Tells that an action failed, with the error's message when there is one and, unless
    /// showLogs is false, a link that opens the logs folder.
    /// </summary>
    public class FailurePage : Page
    {
        public FailurePage(BundleID bundleID, string what, bool showLogs = true, Exception? error = null)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16)
            };
            // what is inserted as given, so "retina test" gives "The retina test failed."
            text.Inlines.Add(new Run($"The {what} failed."));
            if (error != null)
            {
                text.Inlines.Add(new LineBreak());
                text.Inlines.Add(new Run(error.Message));
            }
            if (showLogs)
            {
                var logsLink = new Hyperlink(new Run("Show logs"));
                // Opens the bundle's local app data folder, as mapped by Storage.AdjustedPath, in
                // Explorer; the quotes keep a path with spaces as one argument.
                logsLink.Click += (_, _) =>
                    Process.Start("explorer.exe", $"\"{Storage.AdjustedPath(Storage.LocalAppDataFolder(bundleID), bundleID)}\"");
                text.Inlines.Add(new LineBreak());
                text.Inlines.Add(logsLink);
            }
            Content = text;
        }
    }
}
