/*
 * Starts a native Luna device setup and relays its events to .NET subscribers. Start has native
 * code fill the receiver pointer, then a background task calls Recv repeatedly. Each call blocks
 * on the native receiver, turns the event into a DeviceSetupEvent and raises UpdateEvent. The task
 * ends on the first Complete or Failed event, or when a receive throws.
 */
using System;
using System.Threading.Tasks;
namespace Liquid;

public class LunaDeviceSetupController
{
	public class DeviceSetupEvent
	{
		public required LiquidFFI.liquid_luna_device_setup_event_type_t EventType { get; init; }
		public required float Progress { get; init; }
		public required string FailureMsg { get; init; }
	}

	unsafe LiquidFFI.liquid_luna_device_setup_event_receiver_t* eventsSource;
	public event EventHandler<DeviceSetupEvent>? UpdateEvent;

	/// <summary>
	/// Native setup writes the receiver into eventsSource and throws on failure. The returned task
	/// pumps events until the first non-Progress event or a failure, then frees the receiver.
	/// </summary>
	public unsafe Task Start(Server server) {
		// Pins the field so native code can write the new receiver pointer straight into it.
		fixed (LiquidFFI.liquid_luna_device_setup_event_receiver_t** source = &eventsSource) {
			var result = new Result(LiquidFFI.Methods.liquid_server_manager_luna_device_setup(server._server, source));
			if (!result.IsOk) {
				throw new LiquidException("Failed to initialize Luna Device Setup", result);
			}
		}
		// UpdateEvent handlers therefore run on a thread-pool thread, not on the caller's thread.
		return Task.Run(() => {
			try {
				while (Recv());
			} finally {
				var result = new Result(LiquidFFI.Methods.liquid_luna_device_setup_receiver_free(eventsSource));
				if (!result.IsOk) {
					Logger.ErrorMessage("failed to free Luna Device Setup recv");
				}
			}
		});
	}

	unsafe bool Recv() {
		LiquidFFI.liquid_luna_device_setup_event_t evt;
		var result = new Result(LiquidFFI.Methods.liquid_luna_device_setup_event_recv(eventsSource, &evt));
		if (!result.IsOk) {
			throw new LiquidException("failed to recv Luna Device Setup event", result);
		}
		// Only Failed events carry a message, and it is copied into managed memory before the
		// native string is freed below; an unknown event type throws, which ends the pump.
		var failureMsg = evt.event_type switch {
				LiquidFFI.liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Progress => "",
				LiquidFFI.liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Complete => "",
				LiquidFFI.liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Failed => new string(evt.failure_reason),
				_ => throw new NotImplementedException()
			};
		UpdateEvent?.Invoke(this, new DeviceSetupEvent { EventType = evt.event_type, Progress = evt.progress, FailureMsg = failureMsg });
		if (evt.failure_reason != null) {
			LiquidFFI.Methods.liquid_string_free(evt.failure_reason);
		}
		return evt.event_type == LiquidFFI.liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Progress;
	}
}
