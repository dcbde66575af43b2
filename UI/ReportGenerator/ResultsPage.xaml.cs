/*
 * Final page of the diagnostic report flow. It binds a support mail link built from application
 * resources, and opens Explorer on the folder that holds the report.
 */
using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.ReportGenerator
{
    /// <summary>
    /// Interaction logic for ResultsPage.xaml
    /// </summary>
    public partial class ResultsPage : Page
    {
        string ReportPath { get; }
        BundleID BundleID { get; }

        public ResultsPage(BundleID bundleID, string reportPath)
        {
            string projname = (string)Application.Current.Resources["UI.ProjectName"];
            string supportEmail = (string)Application.Current.Resources["Support.Email"];
            ReportPath = reportPath;
            BundleID = bundleID;
            // An anonymous object as DataContext exposes SupportLink for the XAML binding; the
            // subject combines the project name with a fixed suffix.
            DataContext = new { SupportLink = $"mailto:{supportEmail}?subject={projname} [Windows] Diagnostic Report" };
            InitializeComponent();
        }

        private void RevealReportLink_Click(object sender, RoutedEventArgs e)
        {
            // Takes the report file's parent folder, lets Storage.AdjustedPath map it for this
            // bundle, and quotes it so paths with spaces reach Explorer as one argument.
            string baseDir = System.IO.Directory.GetParent(ReportPath).FullName;
            string dir = Storage.AdjustedPath(baseDir, BundleID);
            System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\"");
        }
    }
}
