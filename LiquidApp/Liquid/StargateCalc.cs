/*
 * Computes fullscreen and zoomed client rectangles for a fixed client size by calling the native
 * selection functions, converting WPF Size and Point values to native types and the result back.
 * When a native call reports failure, it logs and returns what StargateCalcsMock, built with the
 * same client size, computes instead.
 */
using System.Windows;
using UI.Interfaces;
using UI.Logic;

namespace Liquid;

public class StargateCalc : IStargateCalcs
{
    Size ClientSize { get; }

    public StargateCalc(Size clientSize)
    {
        ClientSize = clientSize;
    }

    public Rect FullscreenRect(Size monitorSize)
    {
        unsafe
        {
            // Left uninitialized; the native call writes it through the pointer, and it is read
            // only when the Result is OK.
            LiquidFFI.liquid_rect_t rect;
            Result r = new(LiquidFFI.Methods.liquid_selection_get_fullscreen_rect(
                                Converters.ToLiquid(ClientSize), Converters.ToLiquid(monitorSize), &rect));
            if (!r.IsOk)
            {
                Logger.ErrorMessage("Could not get a fullscreen rect from liquid, defaulting to UI calc...");
                return new StargateCalcsMock(ClientSize).FullscreenRect(monitorSize);
            }

            return Converters.ToUI(rect);
        }
    }

    public Rect ZoomedClientRect(Size monitorSize, Point monitorScale, float zoom)
    {
        unsafe
        {
            LiquidFFI.liquid_rect_t rect;
            Result r = new(LiquidFFI.Methods.liquid_selection_get_zoomed_client_rect(
                                Converters.ToLiquid(ClientSize), Converters.ToLiquid(monitorSize),
                                Converters.ToLiquid(monitorScale), zoom, &rect));
            if (!r.IsOk)
            {
                Logger.ErrorMessage("Could not get a zoomed rect from liquid, defaulting to UI calc...");
                return new StargateCalcsMock(ClientSize).ZoomedClientRect(monitorSize, monitorScale, zoom);
            }

            return Converters.ToUI(rect);
        }
    }
}
