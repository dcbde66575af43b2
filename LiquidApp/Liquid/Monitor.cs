/*
 * Queries the system's monitors through native code and wraps each one as a Monitor with its id,
 * scale factor and pixel bounds.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Liquid;

public class Monitor
{
	public uint Index { get; private set; }
	public Point Scale { get; private set; }
	public Rect Bounds { get; private set; }

	public Monitor(uint index, Point scale, Rect bounds) {
		Index = index;
		Scale = scale;
		Bounds = bounds;
	}

	public static unsafe List<Monitor> ?All() {
		LiquidFFI.liquid_monitors_t monitors;

		// Makes at most three attempts and sleeps 100 ms after each of the first two failures; an
		// error and an empty list both count as failures, and null is returned after the third.
		for (int remaining_tries = 3;; remaining_tries--) {
			var result = new Result(LiquidFFI.Methods.liquid_monitors_get_all(&monitors));
			if (result.IsOk && monitors.len > 0) {
				Logger.InfoMessage("Fetched system monitors");
				break;
			} else if (result.IsOk) {
				Logger.WarnMessage("no monitors available, retrying...");
			} else {
				Logger.ErrorMessage($"failed to get system monitors: {result}, retrying...");
			}

			if (remaining_tries <= 1) {
				Logger.ErrorMessage("failed to get system monitors, giving up...");
				return null;
			}
			Thread.Sleep(100);
		}

		var list = new List<Monitor>();

		for (uint i = 0; i < monitors.len; i++) {
			var monitor = monitors.data + i;
			// Bounds turn two corners into origin plus size: corners (0,0) and (1920,1080) give a
			// 1920×1080 rect at (0,0).
			list.Add(new Monitor(monitor->os_id, new Point(monitor->scale.x, monitor->scale.y), new Rect(
				monitor->upper_left_x,
				monitor->upper_left_y,
				monitor->lower_right_x - monitor->upper_left_x,
				monitor->lower_right_y - monitor->upper_left_y
			)));
		}
		return list;
	}
}
