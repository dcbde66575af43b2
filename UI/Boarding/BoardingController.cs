using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.Boarding
{
    /// <summary>
    /// Shows the boarding pages one at a time in its own window, moving to the next page that is
    /// not to be skipped whenever the current one asks to go forward.
    /// </summary>
    public class BoardingController
    {
        public AstroWindow UI { get; }
        public BoardingPage CurrentPage { get; private set; }

        public event EventHandler? PageChanged;
        public event EventHandler? HasReachedDiscovery;

        public List<BoardingPage> Pages { get; }
        private ManualWiFiPage ManualWiFiPage { get; }
        private Frame View { get; }
        private int CurrentIndex { get; set; }

        public BoardingController(
            ProjectIdentity project,
            AccessoriesWarehouseCtrl warehouseCtrl,
            List<BoardingPage> pages,
            ManualWiFiPage manualWiFiPage)
        {
            Pages = pages;
            ManualWiFiPage = manualWiFiPage;
            View = new Frame { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
            UI = new AstroWindow
            {
                Title = (string)Application.Current.Resources["UI.ProjectName"],
                Background = (System.Windows.Media.Brush)Application.Current.Resources["UI.Boarding.BackgroundMaterial"],
                Content = View,
                WarehouseCtrl = warehouseCtrl
            };
            UI.AppMenu.ManualWiFiEnabled = true;
            // The app lives on in the tray: closing the window hides it until the tray brings it
            // back. The menu's Exit closes it too, then asks whether to quit the app; a No brings
            // the window back.
            UI.Closing += UI_Closing;
            UI.AppMenu.WantsExit += (_, _) =>
            {
                if (new ExitDialog().ShowDialog() == true)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    UI.Activate();
                }
            };

            foreach (var page in Pages)
            {
                page.WantsToGoForward += Page_WantsToGoForward;
                page.WantsResize += Page_WantsResize;
                if (page is DiscoveryPage discoveryPage)
                {
                    discoveryPage.WantsManualWiFi += MoveToManualWiFi;
                }
            }
            // Back from manual Wi-Fi goes to the page it was opened from.
            ManualWiFiPage.WantsToGoForward += (_, _) => ShowPage(CurrentIndex);
            ManualWiFiPage.WantsResize += Page_WantsResize;
        }

        public void Start()
        {
            Reset(0);
            UI.Show();
        }

        public void Stop()
        {
            UI.Closing -= UI_Closing;
            foreach (var page in Pages)
            {
                page.WantsToGoForward -= Page_WantsToGoForward;
                page.WantsResize -= Page_WantsResize;
                if (page is DiscoveryPage discoveryPage)
                {
                    discoveryPage.WantsManualWiFi -= MoveToManualWiFi;
                }
            }
            UI.Close();
        }

        /// <summary>
        /// Shows the page at pageIndex, or the first page after it that is not to be skipped.
        /// </summary>
        public void Reset(int pageIndex)
        {
            ShowPage(NextShownIndex(pageIndex));
        }

        public void MoveToManualWiFi(object sender, EventArgs e)
        {
            Show(ManualWiFiPage);
            UI.Activate();
        }

        private void Page_WantsToGoForward(object? sender, EventArgs e)
        {
            // Only the page on screen moves the flow on.
            if (sender == CurrentPage && CurrentIndex + 1 < Pages.Count)
            {
                ShowPage(NextShownIndex(CurrentIndex + 1));
            }
        }

        private int NextShownIndex(int index)
        {
            // The last page is shown even if it asks to be skipped, so the flow never runs out.
            while (index < Pages.Count - 1 && Pages[index].ShouldBeSkipped)
            {
                index++;
            }
            return index;
        }

        private void ShowPage(int index)
        {
            CurrentIndex = index;
            Show(Pages[index]);
        }

        private void Show(BoardingPage page)
        {
            CurrentPage = page;
            View.Navigate(page);
            page.ResetUI();
            PageChanged?.Invoke(this, EventArgs.Empty);
            // The client can connect from either page, so the engine must be reachable there.
            if (page is DiscoveryPage || page is ConnectPage)
            {
                HasReachedDiscovery?.Invoke(this, EventArgs.Empty);
            }
        }

        private void UI_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            UI.Hide();
        }

        private void Page_WantsResize(object? sender, WantsResizeArgs e)
        {
            if (!double.IsNaN(e.Width) && !double.IsNaN(e.Height))
            {
                UI.Width = e.Width;
                UI.Height = e.Height;
            }
        }
    }
}
