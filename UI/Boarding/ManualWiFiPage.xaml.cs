using System.Net;
using System.Windows;
using UI.Interfaces;

namespace UI.Boarding
{
    /// <summary>
    /// Shows this PC's address for a client that connects by hand. Back asks to go forward, which
    /// the controller turns into a return to the page it came from.
    /// </summary>
    public partial class ManualWiFiPage : BoardingPage
    {
        private ISettings SettingsRef { get; }

        public ManualWiFiPage(ISettings settings)
        {
            SettingsRef = settings;
            InitializeComponent();
        }

        public void SetIpInfo(IPAddress address)
        {
            IpText.Text = address?.ToString();
        }

        public override void ResetUI()
        {
            ShowInHome.IsChecked = SettingsRef.ManualWiFiOptionInHome;
            base.ResetUI();
        }

        private void ShowInHome_Click(object sender, RoutedEventArgs e)
        {
            SettingsRef.ManualWiFiOptionInHome = ShowInHome.IsChecked == true;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            OnWantsToGoForward();
        }
    }
}
