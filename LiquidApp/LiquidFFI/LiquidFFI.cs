/*
 * Defines unmanaged C# structs and enums that mirror a native library's C data types, so values
 * can cross the interop boundary by value or through pointers. C# structs default to sequential
 * layout, so the field order here must match the native definitions exactly; moving or adding a
 * field shifts every later offset. Text is held as sbyte* pointers into native memory. Lists are a
 * data pointer paired with a nuint count. Event structs carry a type enum, and the settings struct
 * uses a tag to choose one member of an overlapping union.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

#pragma warning disable CA1401 // P/Invoke method should not be visible

namespace LiquidFFI;

public struct liquid_client_info_t
{
    public liquid_size_t size;

    public float scale;
}

public struct liquid_conn_data_t
{
    public unsafe liquid_session_channels_t* session_channels;

    public unsafe liquid_server_data_t* server_data;
}

public unsafe struct liquid_dependencies_t
{
    /// <summary>
    /// Elements are read as data[0] through data[len - 1]; a len of 0 leaves nothing to read.
    /// </summary>
    public liquid_dependency_t* data;

    public nuint len;
}

public enum liquid_dependency_op
{
    Install,

    Update,

    RebootNeeded,
}

public enum liquid_dependency_package
{
    HidDriver,

    UsbSupport,
}

public unsafe struct liquid_dependency_t
{
    public liquid_dependency_package package;

    /// <summary>
    /// Native string pointer, not a managed string; it must be converted, for example with
    /// Marshal.PtrToStringUTF8, before use as text.
    /// </summary>
    public sbyte* use_case;

    public liquid_dependency_op operation;
}

public struct liquid_initial_state_t
{
    public liquid_client_info_t client_info;

    public uint monitor_id;

    public liquid_rect_t selection;
}

public struct liquid_lost_message_t
{
    public uint msg_id;

    public byte msg_type;

    public byte channel;
}

public unsafe struct liquid_luna_device_setup_event_t
{
    public liquid_luna_device_setup_event_type_t event_type;

    public float progress;

    public sbyte* failure_reason;
}

public enum liquid_luna_device_setup_event_type_t
{

    liquid_luna_device_setup_event_type_t_Progress,

    liquid_luna_device_setup_event_type_t_Complete,

    liquid_luna_device_setup_event_type_t_Failed,
}

public struct liquid_message_header_t
{
    public byte channel;

    public byte msg_type;

    /// <summary>
    /// A ushort caps the payload described by one header at 65535 bytes.
    /// </summary>
    public ushort payload_len;
}

public struct liquid_monitor_t
{
    public uint os_id;

    /// <summary>
    /// Stored as a point, so x and y carry separate scale factors.
    /// </summary>
    public liquid_point_t scale;

    /// <summary>
    /// The corners are whole numbers, unlike the float scale. A monitor from (0, 0) to (1920, 1080)
    /// gives 1920 by subtracting the x values and 1080 by subtracting the y values.
    /// </summary>
    public int upper_left_x;

    public int upper_left_y;

    public int lower_right_x;

    public int lower_right_y;
}

public unsafe struct liquid_monitors_t
{
    /// <summary>
    /// Same pointer-plus-count pairing as the dependency list: valid entries run from data[0] to
    /// data[len - 1].
    /// </summary>
    public liquid_monitor_t* data;

    public nuint len;
}

public struct liquid_network_quality_t
{
    public double rtt;

    public double last_rtt;

    public double signal_rtt;

    public double throughput;

    public double last_throughput;

    public liquid_session_connection_type_t connection_type;
}

public enum liquid_peer_incompatible_t
{

    liquid_peer_incompatible_t_InvalidApp,

    liquid_peer_incompatible_t_PeerIsOlder,

    liquid_peer_incompatible_t_PeerIsNewer,
}

public struct liquid_point_t
{
    public float x;

    public float y;
}

public struct liquid_rect_t
{
    public liquid_point_t origin;

    public liquid_size_t size;
}

/// <summary>
/// The values are explicit so they match the native numbers. Zero is success, -1 to -6 and -1000
/// are general failures, and positive codes are grouped by thousands (3001 to 3012, 4000, 5000 to
/// 5001, 6000). Casting an unlisted int gives an unnamed enum value rather than an exception.
/// </summary>
public enum liquid_result_code_t
{
    LiquidResultSuccess = 0,
    LiquidResultInvalidArgument = -1,
    LiquidResultInvalidString = -2,
    LiquidResultInvalidSession = -3,
    LiquidResultInvalidAppInfo = -4,
    LiquidResultPayloadToolarge = -5,
    LiquidResultInstaceAlreadyRunning = -6,
    LiquidResultUnexpectedError = -1000,
    LiquidResultHandshakeVersionMismatch = 3001,
    LiquidResultHandshakeAppIdentityMismatch = 3002,
    LiquidResultHandshakeCommunicationError = 3003,
    LiquidResultHandshakePairingRejected = 3004,
    LiquidResultEmptyChannel = 3005,
    LiquidResultFeatureUnavailable = 3006,
    LiquidResultSettingsError = 3007,
    LiquidResultRustPanicError = 3008,
    LiquidResultNetworksError = 3009,
    LiquidResultUnsupportedOsVersion = 3010,
    LiquidResultManagerStopped = 3011,
    LiquidResultNetworksWiFiAddressesNotFound = 3012,
    LiquidResultCaptureSystemUnsupported = 4000,
    LiquidResultStateSyncError = 5000,
    LiquidResultStateSyncDowngradeError = 5001,
    LiquidResultExternalSocketError = 6000,
}

public unsafe struct liquid_result_t
{
    public liquid_result_code_t code;

    /// <summary>
    /// Native string pointer carried alongside code.
    /// </summary>
    public sbyte* msg;
}

public unsafe struct liquid_runtime_event
{
    public sbyte* key;

    public LiquidRuntimeType* ty;
}

public enum liquid_runtime_origin
{
    Client,

    Server,

    Either,
}

public unsafe struct liquid_server_manager_event_t
{
    public liquid_server_manager_event_type_t event_type;

    /// <summary>
    /// Untyped pointer, so reading it needs a cast to the type that matches event_type.
    /// </summary>
    public void* payload;
}

public enum liquid_server_manager_event_type_t
{
    liquid_server_manager_event_type_t_QrCodeGenerated,
    liquid_server_manager_event_type_t_ClientConnected,
    liquid_server_manager_event_type_t_PairRequest,
    liquid_server_manager_event_type_t_IncompatibleNetProtocol,
    liquid_server_manager_event_type_t_IncompatibleApplication,
    liquid_server_manager_event_type_t_ClientDisconnected,
    liquid_server_manager_event_type_t_ServicesStarted,
    liquid_server_manager_event_type_t_ServicesStopped,
    liquid_server_manager_event_type_t_VideoStarted,
    liquid_server_manager_event_type_t_QualityUpdate,
    liquid_server_manager_event_type_t_ConnectionTypeChanged,
}

public struct liquid_server_manager_setting
{
    /// <summary>
    /// Selects which union member in Anonymous holds the value.
    /// </summary>
    public liquid_server_manager_setting_Tag tag;

    public _Anonymous_e__Union Anonymous;

    /// <summary>
    /// Explicit layout at offset 0 makes all three one-byte structs share the same byte, so writing
    /// one overwrites the others. With tag HidInput, read Anonymous.Anonymous3.hid_input.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public _Anonymous1_e__Struct Anonymous1;

        [FieldOffset(0)]
        public _Anonymous2_e__Struct Anonymous2;

        [FieldOffset(0)]
        public _Anonymous3_e__Struct Anonymous3;

        public struct _Anonymous1_e__Struct
        {
            public byte retina_mode;
        }

        public struct _Anonymous2_e__Struct
        {
            public byte gpu_diff;
        }

        public struct _Anonymous3_e__Struct
        {
            public byte hid_input;
        }
    }
}

public enum liquid_server_manager_setting_Tag
{
    RetinaMode,

    GpuDiff,

    HidInput,
}

public unsafe struct liquid_server_peer_info_t
{
    public sbyte* name;

    public sbyte* identity;

    public ushort version;

    public liquid_peer_incompatible_t incompatible;
}

public enum liquid_session_connection_type_t
{
    liquid_session_connection_type_t_Wired,
    liquid_session_connection_type_t_Net4,
    liquid_session_connection_type_t_Net6,
    liquid_session_connection_type_t_P2PWiFi,
    liquid_session_connection_type_t_P2PUSB,
}

public struct liquid_size_t
{
    public float width;

    public float height;
}

public unsafe struct liquid_statesync_event_with_source
{
    /// <summary>
    /// nuint is pointer-sized, so this field is 4 bytes in a 32-bit process and 8 bytes in a 64-bit
    /// one.
    /// </summary>
    public nuint source_id;

    public sbyte* key;
}

public struct networks_ip_addr_t
{
    public byte octet_a;

    public byte octet_b;

    public byte octet_c;

    public byte octet_d;
}

public unsafe struct networks_ip_addresses_t
{
    /// <summary>
    /// Pointer-plus-count list of addresses, read from data[0] through data[len - 1].
    /// </summary>
    public networks_ip_addr_t* data;

    public nuint len;
}
