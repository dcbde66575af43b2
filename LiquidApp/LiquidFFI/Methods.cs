/*
 * P/Invoke declarations for the native "liquid" library, grouped by the part of the engine they
 * serve. Most calls return a liquid_result_t and give their output through a pointer argument. A
 * handle comes back through a double pointer, is passed to later calls and is released by its
 * matching free function. Typical lifecycles run new or init, then start, then free, and
 * subscribers and receivers are created, then read from, then freed. Engine strings are
 * null-terminated sbyte buffers in both directions. Timeouts cross as milliseconds in a ulong.
 */
using System.Runtime.InteropServices;

#pragma warning disable CA1401 // P/Invoke method should not be visible

namespace LiquidFFI;

// Opaque handles: the engine owns their layout, the app only passes pointers to them.
public struct liquid_runtime { }
/// <summary>
/// Created and released through liquid_runtime_subscriber_new and liquid_runtime_subscriber_free;
/// events are read from it with a timeout.
/// </summary>
public struct liquid_runtime_subscriber { }
public struct liquid_server_manager_t { }
public struct liquid_server_manager_qrinfo_t { }
public struct liquid_logger_t { }
public struct liquid_appinfo_t { }
public struct liquid_session_channels_t { }
public struct liquid_server_data_t { }
/// <summary>
/// Created by liquid_named_pipes_connect_to_server, and every message call takes it.
/// </summary>
public struct liquid_named_pipes_client_stream_t { }
public struct liquid_luna_device_setup_event_receiver_t { }
public struct astro_accessories_warehouse_t { }
public struct ui_settings_manager_t { }
public struct networks_network_t { }

/// <summary>
/// The engine's C interface, one entry a function the app calls. Flags cross as a byte, 1 for
/// true; strings the engine returns are released with liquid_string_free.
/// </summary>
public static unsafe class Methods
{
    /// <summary>
    /// DllImport resolves this name with the platform's library prefix and suffix, for example
    /// liquid.dll on Windows.
    /// </summary>
    const string Lib = "liquid";

    // Process
    [DllImport(Lib)] public static extern void liquid_startup(sbyte* sentryDSN, sbyte* logFilePath, sbyte* stateSyncPath, sbyte* releaseName);
    [DllImport(Lib)] public static extern void liquid_shutdown();
    /// <summary>
    /// Strings from get_json, qrinfo_get_string, networks_get_name, recv_msg and the logger's
    /// expected path all go through this.
    /// </summary>
    [DllImport(Lib)] public static extern void liquid_string_free(sbyte* str);
    [DllImport(Lib)] public static extern liquid_result_t liquid_panic_test();
    [DllImport(Lib)] public static extern byte liquid_luna_debug_enabled();
    /// <summary>
    /// Bundle ID, version and build come in as strings; the handle comes back through appInfo and
    /// is released with liquid_appinfo_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_appinfo_new(liquid_appinfo_t** appInfo, sbyte* bundleID, sbyte* version, sbyte* build);
    [DllImport(Lib)] public static extern void liquid_appinfo_free(liquid_appinfo_t* appInfo);
    /// <summary>
    /// Fills a caller-owned struct, which is later handed back by value to
    /// liquid_dependencies_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_get_missing_deps(liquid_dependencies_t* deps);
    [DllImport(Lib)] public static extern void liquid_dependencies_free(liquid_dependencies_t deps);
    [DllImport(Lib)] public static extern liquid_result_t liquid_monitors_get_all(liquid_monitors_t* monitors);
    /// <summary>
    /// Both sizes go in by value and the result comes back through rect.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_selection_get_fullscreen_rect(liquid_size_t clientSize, liquid_size_t monitorSize, liquid_rect_t* rect);
    /// <summary>
    /// The zoomed rect also takes the monitor scale as a point and the zoom as a float.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_selection_get_zoomed_client_rect(liquid_size_t clientSize, liquid_size_t monitorSize, liquid_point_t monitorScale, float zoom, liquid_rect_t* rect);

    // Logger
    [DllImport(Lib)] public static extern liquid_result_t liquid_logger_get_expected_log_file_path(sbyte* bundleID, sbyte** path);
    /// <summary>
    /// The logger is created with its level, then started, and finally released with
    /// liquid_logger_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_logger_init(sbyte* bundleID, LiquidLoggerLevel level, liquid_logger_t** logger);
    [DllImport(Lib)] public static extern liquid_result_t liquid_logger_start(liquid_logger_t* logger);
    [DllImport(Lib)] public static extern void liquid_logger_free(liquid_logger_t* logger);
    /// <summary>
    /// Each message carries its source file, line and module name along with the level.
    /// </summary>
    [DllImport(Lib)] public static extern void liquid_log(LiquidLoggerLevel level, sbyte* sourcePath, uint sourceLine, sbyte* moduleName, sbyte* message);

    // Global state
    [DllImport(Lib)] public static extern liquid_result_t liquid_global_state_rebuild(liquid_appinfo_t* appInfo, liquid_runtime_origin origin);
    /// <summary>
    /// The notify flag crosses as a byte like every other flag.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_statesync_reset(liquid_runtime* runtime, byte notify);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_free(liquid_runtime* runtime);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_subscriber_new(liquid_runtime* runtime, liquid_runtime_subscriber** subscriber);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_subscriber_free(liquid_runtime_subscriber* subscriber);
    /// <summary>
    /// Waits up to timeoutMs for the next event; each event received is released with
    /// liquid_runtime_event_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_subscriber_recv_timeout(liquid_runtime_subscriber* subscriber, ulong timeoutMs, liquid_runtime_event** runtimeEvent);
    [DllImport(Lib)] public static extern void liquid_runtime_event_free(liquid_runtime_event* runtimeEvent);
    /// <summary>
    /// Getters write into a bool pointer, one byte in unsafe code, while setters take the flag as a
    /// byte.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_bool(liquid_runtime* runtime, sbyte* key, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_set_bool(liquid_runtime* runtime, sbyte* key, byte value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_u8(liquid_runtime* runtime, sbyte* key, byte* value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_set_u8(liquid_runtime* runtime, sbyte* key, byte value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_i32(liquid_runtime* runtime, sbyte* key, int* value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_u32(liquid_runtime* runtime, sbyte* key, uint* value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_f32(liquid_runtime* runtime, sbyte* key, float* value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_set_f32(liquid_runtime* runtime, sbyte* key, float value);
    /// <summary>
    /// The JSON value comes back as an engine string, released with liquid_string_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_get_json(liquid_runtime* runtime, sbyte* key, sbyte** value);
    [DllImport(Lib)] public static extern liquid_result_t liquid_runtime_set_json(liquid_runtime* runtime, sbyte* key, sbyte* value);
    /// <summary>
    /// These take no handle or result and act directly on the engine.
    /// </summary>
    [DllImport(Lib)] public static extern void liquid_luna_move_left();
    [DllImport(Lib)] public static extern void liquid_luna_move_right();

    // Accessories
    [DllImport(Lib)] public static extern liquid_result_t astro_accessories_warehouse_new(liquid_runtime* runtime, astro_accessories_warehouse_t** warehouse);
    [DllImport(Lib)] public static extern liquid_result_t astro_accessories_warehouse_poll_network(astro_accessories_warehouse_t* warehouse);
    [DllImport(Lib)] public static extern liquid_result_t astro_accessories_warehouse_mark_new_items_as_seen(astro_accessories_warehouse_t* warehouse);
    [DllImport(Lib)] public static extern liquid_result_t astro_accessories_warehouse_free(astro_accessories_warehouse_t* warehouse);

    // Server manager
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_new(liquid_appinfo_t* appInfo, liquid_server_manager_t** server);
    [DllImport(Lib)] public static extern void liquid_server_manager_free(liquid_server_manager_t* server);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_start(liquid_server_manager_t* server);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_set_connectivity_enabled(liquid_server_manager_t* server, byte enabled);
    /// <summary>
    /// Each event returned is released with liquid_server_manager_event_free once it has been read.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_try_recv_event(liquid_server_manager_t* server, liquid_server_manager_event_t** serverEvent);
    [DllImport(Lib)] public static extern void liquid_server_manager_event_free(liquid_server_manager_event_t* serverEvent);
    /// <summary>
    /// Reads the quality data carried by an event.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_event_get_quality(liquid_server_manager_event_t* serverEvent, liquid_network_quality_t** quality);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_qrinfo_get_string(liquid_server_manager_qrinfo_t* qrInfo, sbyte** qrString);
    /// <summary>
    /// The QR code comes back as a byte buffer with its length in a nuint.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_qrinfo_get_code(liquid_server_manager_qrinfo_t* qrInfo, byte** code, nuint* length);
    [DllImport(Lib)] public static extern liquid_result_t liquid_conn_data_free(liquid_conn_data_t* connData);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_approve_pairing(liquid_server_manager_t* server, byte approve);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_disconnect(liquid_server_manager_t* server);
    /// <summary>
    /// Takes the monitor ID, an extra pointer argument and the monitor bounds.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_set_display(liquid_server_manager_t* server, uint monitorId, void* reserved, liquid_rect_t* bounds);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_set_selection(liquid_server_manager_t* server, liquid_rect_t* selection);
    /// <summary>
    /// The setting is passed by value.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_set_setting(liquid_server_manager_t* server, liquid_server_manager_setting setting);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_reset_network_prefs(liquid_server_manager_t* server);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_reset_network_secret(liquid_server_manager_t* server);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_reset_stargate_prefs(liquid_server_manager_t* server, byte retinaEnabled);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_send_report(liquid_server_manager_t* server);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_luna_set_retina(liquid_server_manager_t* server, byte enabled);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_luna_reset_retina(liquid_server_manager_t* server);
    /// <summary>
    /// Starts device setup and returns a receiver; events are read into a caller-owned struct, and
    /// the receiver is released afterwards.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_manager_luna_device_setup(liquid_server_manager_t* server, liquid_luna_device_setup_event_receiver_t** receiver);
    [DllImport(Lib)] public static extern liquid_result_t liquid_luna_device_setup_event_recv(liquid_luna_device_setup_event_receiver_t* receiver, liquid_luna_device_setup_event_t* setupEvent);
    [DllImport(Lib)] public static extern liquid_result_t liquid_luna_device_setup_receiver_free(liquid_luna_device_setup_event_receiver_t* receiver);
    /// <summary>
    /// Gives the runtime behind the server's global state, so the runtime calls above can reach the
    /// same store.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_get_global_state(liquid_server_manager_t* server, liquid_runtime** runtime);
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_test_client_crash(liquid_server_manager_t* server);
    /// <summary>
    /// The measured frame rate comes back through fps.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_server_test_retina_performances(int* fps);

    // Named pipes
    [DllImport(Lib)] public static extern liquid_result_t liquid_named_pipes_connect_to_server(sbyte* pipeName, ulong timeoutMs, liquid_named_pipes_client_stream_t** stream);
    /// <summary>
    /// timedOut reports whether the send ran out of time, separately from the returned result.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_named_pipes_client_stream_send_msg(liquid_named_pipes_client_stream_t* stream, sbyte* msg, ulong timeoutMs, bool* timedOut);
    /// <summary>
    /// The message comes back as an engine string, released with liquid_string_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t liquid_named_pipes_client_stream_recv_msg(liquid_named_pipes_client_stream_t* stream, ulong timeoutMs, sbyte** msg);
    [DllImport(Lib)] public static extern liquid_result_t liquid_named_pipes_client_stream_free(liquid_named_pipes_client_stream_t* stream);

    // Networks
    [DllImport(Lib)] public static extern liquid_result_t networks_get_first_connected(networks_network_t** network);
    [DllImport(Lib)] public static extern liquid_result_t networks_get_name(networks_network_t* network, sbyte** name);
    [DllImport(Lib)] public static extern void networks_network_t_free(networks_network_t* network);
    /// <summary>
    /// Fills a caller-owned struct, which is later passed by value to networks_ipv4_addresses_free.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t networks_ipv4_addresses(networks_ip_addresses_t* addresses);
    [DllImport(Lib)] public static extern liquid_result_t networks_ipv4_addresses_free(networks_ip_addresses_t addresses);

    // Settings stores
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_manager_t_new(ui_settings_manager_t** settings, sbyte* bundleID);
    [DllImport(Lib)] public static extern void ui_settings_manager_t_free(ui_settings_manager_t* settings);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_reset_defaults(ui_settings_manager_t* settings);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_get_boarded(ui_settings_manager_t* settings, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_set_boarded(ui_settings_manager_t* settings, byte value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_get_check_deps_every_launch(ui_settings_manager_t* settings, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_set_check_deps_every_launch(ui_settings_manager_t* settings, byte value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_get_manual_wifi_option_in_home(ui_settings_manager_t* settings, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_set_manual_wifi_option_in_home(ui_settings_manager_t* settings, byte value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_get_close_to_systray(ui_settings_manager_t* settings, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_set_close_to_systray(ui_settings_manager_t* settings, byte value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_get_show_welcome_screen(ui_settings_manager_t* settings, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t ui_settings_set_show_welcome_screen(ui_settings_manager_t* settings, byte value);
    /// <summary>
    /// These stores take the bundle ID on every call and keep no handle.
    /// </summary>
    [DllImport(Lib)] public static extern liquid_result_t services_settings_reset_defaults(sbyte* bundleID);
    [DllImport(Lib)] public static extern liquid_result_t services_settings_get_gpu_diff(sbyte* bundleID, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t services_settings_get_hid_input(sbyte* bundleID, bool* value);
    [DllImport(Lib)] public static extern liquid_result_t stargate_settings_get_retina_mode_enabled(sbyte* bundleID, bool* value);
}
