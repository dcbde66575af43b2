using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UI.Interfaces;

namespace UI.Boarding
{
    /// <summary>
    /// Shows the QR code the engine sends for a client to scan, the network this PC is on and,
    /// when the settings ask for it, a link to the manual Wi-Fi page.
    /// </summary>
    public partial class DiscoveryPage : BoardingPage
    {
        public event EventHandler? WantsManualWiFi;

        private ISettings SettingsRef { get; }
        private AccessoriesWarehouseCtrl WarehouseCtrl { get; }

        public DiscoveryPage(ISettings settings, AccessoriesWarehouseCtrl warehouseCtrl)
        {
            SettingsRef = settings;
            WarehouseCtrl = warehouseCtrl;
            InitializeComponent();

            SettingsRef.PropertyChanged += Links_PropertyChanged;
            WarehouseCtrl.PropertyChanged += Links_PropertyChanged;
            UpdateLinks();
        }

        /// <summary>
        /// modules holds one byte a module, row by row, the low bit set for a dark one.
        /// </summary>
        public void ShowQrCode(string qrString, IReadOnlyList<byte> modules)
        {
            int width = (int)Math.Sqrt(modules.Count);
            var pixels = new byte[width * width];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (modules[i] & 1) == 1 ? (byte)0 : (byte)255;
            }
            QrImage.Source = width == 0 ? null : BitmapSource.Create(width, width, 96, 96, PixelFormats.Gray8, null, pixels, width);
            QrText.Text = qrString;
        }

        public void UpdateNetworkName(string? networkName)
        {
            NetworkName.Text = networkName == null ? "This PC is not connected to a network" : $"Network: {networkName}";
        }

        /// <summary>
        /// The settings and the store may change off the UI thread.
        /// </summary>
        private void Links_PropertyChanged(object? sender, PropertyChangedEventArgs e) =>
            Dispatcher.Invoke(UpdateLinks);

        private void UpdateLinks()
        {
            ManualWiFiLink.Visibility = SettingsRef.ManualWiFiOptionInHome ? Visibility.Visible : Visibility.Collapsed;
            StoreLink.Visibility = WarehouseCtrl.StoreHasNewItems ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ManualWiFi_Click(object sender, RoutedEventArgs e)
        {
            WantsManualWiFi?.Invoke(this, EventArgs.Empty);
        }

        private void Store_Click(object sender, RoutedEventArgs e)
        {
            WarehouseCtrl.OnUserCheckedNewItems();
        }
    }
}
