/*
 * Owns a native accessories warehouse created from the global state's backend, and exposes network
 * polling and marking new items as seen. The warehouse is freed once, from Dispose or from the
 * finalizer. Both operations return early after disposal, and native failures are logged, never
 * thrown.
 */
using System;

namespace LiquidBridge;

public class AccessoriesWarehouse : IDisposable
{
    private readonly unsafe LiquidFFI.astro_accessories_warehouse_t* warehousePtr;
    private bool disposedValue;

    public unsafe AccessoriesWarehouse(Liquid.GlobalState globalState)
    {
        Liquid.Result r;
        fixed (LiquidFFI.astro_accessories_warehouse_t** p = &warehousePtr)
        {
            r = new(LiquidFFI.Methods.astro_accessories_warehouse_new(globalState._backend, p));
        }
        if (!r.IsOk)
        {
            // A failed create leaves the pointer null, so disposal skips the native free.
            warehousePtr = null;
            Liquid.Logger.ErrorMessage($"failed to create accessories warehouse: {r}");
        }
    }

    public unsafe void PollNetwork()
    {
        // Returns early once disposed, so the freed pointer is never polled.
        if (disposedValue) return;

        Liquid.Result r = new(LiquidFFI.Methods.astro_accessories_warehouse_poll_network(warehousePtr));
        if (!r.IsOk)
        {
            Liquid.Logger.ErrorMessage($"failed to poll network in AccessoriesWarehouse: {r}");
        }
    }

    public unsafe void MarkNewItemsAsSeen()
    {
        // As in PollNetwork, the freed pointer is not passed on.
        if (disposedValue) return;

        Liquid.Result r = new(LiquidFFI.Methods.astro_accessories_warehouse_mark_new_items_as_seen(warehousePtr));
        if (!r.IsOk)
        {
            Liquid.Logger.ErrorMessage($"failed to mark new items in AccessoriesWarehouse as seen: {r}");
        }
    }

    protected virtual unsafe void Dispose(bool disposing)
    {
        // disposedValue lets disposal run at most once, whether reached from Dispose or the
        // finalizer; it is set even when the free reports failure.
        if (!disposedValue)
        {
            if (warehousePtr != null)
            {
                Liquid.Result r = new(LiquidFFI.Methods.astro_accessories_warehouse_free(warehousePtr));
                if (!r.IsOk)
                {
                    Liquid.Logger.ErrorMessage($"failed to free accessories warehouse: {r}");
                }
            }

            disposedValue = true;
        }
    }

    ~AccessoriesWarehouse()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // The native warehouse is already freed, so the finalizer is suppressed.
        GC.SuppressFinalize(this);
    }
}
