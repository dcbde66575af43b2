using System.ComponentModel;
using System.Diagnostics;
using UI.Interfaces;

namespace UI
{
    /// <summary>
    /// Polls the accessories store at start and then on a timer, and exposes whether it has new
    /// items for the AppMenu's store item.
    /// </summary>
    public class AccessoriesWarehouseCtrl : INotifyPropertyChanged, IDisposable
    {
        private IAccessoriesWarehouse WarehouseRef { get; }
        private System.Timers.Timer PollTimer { get; }
        private TimeSpan PollInterval { get; } = TimeSpan.FromHours(6);
        private string? storeUrl;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool StoreHasNewItems => StoreUrl != null;

        public string? StoreUrl
        {
            get => storeUrl;
            private set
            {
                storeUrl = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StoreUrl)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StoreHasNewItems)));
            }
        }

        public AccessoriesWarehouseCtrl(IAccessoriesWarehouse warehouse)
        {
            WarehouseRef = warehouse;
            WarehouseRef.NewItemsInfoChanged += Warehouse_NewItemsInfoChanged;
            StoreUrl = WarehouseRef.NewItemsInfo.NewItemsUrl;

            PollTimer = new System.Timers.Timer(PollInterval.TotalMilliseconds) { AutoReset = true };
            PollTimer.Elapsed += (_, _) => WarehouseRef.PollNetwork();
            // The first poll runs off the caller's thread, as the timer's do.
            Task.Run(WarehouseRef.PollNetwork);
            PollTimer.Start();
        }

        private void Warehouse_NewItemsInfoChanged(object? sender, NewItemsInfo info)
        {
            StoreUrl = info.NewItemsUrl;
        }

        /// <summary>
        /// Opens the store's new items, then marks them as seen.
        /// </summary>
        public void OnUserCheckedNewItems()
        {
            if (StoreUrl != null)
            {
                Process.Start("explorer.exe", StoreUrl);
            }
            WarehouseRef.MarkNewItemsAsSeen();
        }

        public void Dispose()
        {
            PollTimer.Stop();
            PollTimer.Dispose();
            WarehouseRef.NewItemsInfoChanged -= Warehouse_NewItemsInfoChanged;
        }
    }
}
