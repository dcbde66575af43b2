using System.Windows;
using LiquidFFI;
using UI.Logic;

namespace Liquid;

/// <summary>
/// Between the engine's geometry structs and the UI's types; floats widen to double one way and
/// narrow back the other.
/// </summary>
public static class Converters
{
	public static Rect ToUI(liquid_rect_t rect) =>
		new(rect.origin.x, rect.origin.y, rect.size.width, rect.size.height);

	public static Size ToUI(liquid_size_t size) =>
		new(size.width, size.height);

	public static Point ToUI(liquid_point_t point) =>
		new(point.x, point.y);

	public static InitialState ToUI(liquid_initial_state_t state) =>
		new(new ClientInfo(ToUI(state.client_info.size), state.client_info.scale), state.monitor_id, ToUI(state.selection));

	public static liquid_rect_t ToLiquid(Rect rect) =>
		new() { origin = ToLiquid(rect.Location), size = ToLiquid(rect.Size) };

	public static liquid_size_t ToLiquid(Size size) =>
		new() { width = (float)size.Width, height = (float)size.Height };

	public static liquid_point_t ToLiquid(Point point) =>
		new() { x = (float)point.X, y = (float)point.Y };
}
