/*
 * Hosts an embedded HTML page in a WinForms browser control and feeds it network-quality numbers
 * and the display scale by calling page script functions, once a document has loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace UI
{
    public partial class VitalsWindow : System.Windows.Window
    {
        public VitalsWindow()
        {
            InitializeComponent();
            Closing += VitalsWindow_Closing;
            DpiChanged += VitalsWindow_DpiChanged;
            Browser.DocumentStream = typeof(VitalsWindow).Assembly.GetManifestResourceStream("UI.Resources.Vitals.html");
        }

        /// <summary>
        /// Shows the connection's latest network quality on the page, once it is loaded.
        /// </summary>
        public void UpdateQuality(double rtt, double lastRtt, double signalRtt, double throughput, double lastThroughput)
        {
            // Does nothing until a document exists.
            Browser.Document?.InvokeScript("updateQuality", new object[] { rtt, lastRtt, signalRtt, throughput, lastThroughput });
        }

        private void VitalsWindow_Closing(object sender, CancelEventArgs e)
        {
            Browser.Url = null;
        }

        private void Close(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void Vitals_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void VitalsWindow_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            e.Handled = true;

            // Moving the height up by one and back puts the window through a resize at the new
            // DPI.
            Height += 1;
            Height -= 1;

            if (Browser.Document != null)
            {
                double scale = e.NewDpi.DpiScaleX;
                Browser.Document.InvokeScript("updateScale", new object[] { scale });
            }
        }

        private void Browser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            var source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                // M11 is the horizontal device scale, for example 1.5 at 144 DPI.
                var scale = source.CompositionTarget.TransformToDevice.M11;
                Browser.Document.InvokeScript("updateScale", new object[] { scale });
            }
        }
    }
}
