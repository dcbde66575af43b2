/*
 * Exposes a native key-value runtime through a set of UI-facing interfaces. Each property reads or
 * writes one string key through a typed native getter or setter. The constructor subscribes to the
 * runtime and starts a background loop. The loop waits for changes in 100 ms slices, maps each
 * changed key to its public event, and passes handlers the value freshly re-read from the runtime.
 * Getters throw LiquidException when a read fails, while setters only log. Dispose stops the loop
 * before freeing the subscriber and then the runtime handle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows;
using UI.Logic;
using UI.Interfaces;
using System.Diagnostics;

namespace Liquid
{
    /// <summary>
    /// Every interface is served by the one runtime handle. Each section below pairs string key
    /// constants with the properties and events that use them.
    /// </summary>
    public class GlobalState : IDisposable,
        IStateSync,
        IAccessoriesWarehouse,
        IConnectivity,
        ILuna,
        IStargate,
        IDebug,
        IVideo,
        IWorkspace
    {
        // MARK: - IAccessoriesWarehouse

        private const string AccessoriesNewItemsInfoKey = "accessories_warehouse.new_items_info";

        /// <summary>
        /// Created in the constructor with this instance and disposed in Dispose. The
        /// IAccessoriesWarehouse methods only delegate to it.
        /// </summary>
        LiquidBridge.AccessoriesWarehouse AccessoriesWarehouse { get; }

        /// <summary>
        /// Public so that Recv can raise it. The explicit interface event below only forwards
        /// subscriptions here, because an explicitly implemented event cannot be invoked directly;
        /// the same pattern repeats for every section.
        /// </summary>
        public event EventHandler<NewItemsInfo>? StoreNewItemsInfoChanged;
        /// <summary>
        /// Re-reads and deserializes the stored JSON on every access, so each read reflects the
        /// runtime's current value. A failed read throws LiquidException from GetJsonFromStateSync.
        /// </summary>
        NewItemsInfo IAccessoriesWarehouse.NewItemsInfo => JsonSerializer.Deserialize<NewItemsInfo>(GetJsonFromStateSync(AccessoriesNewItemsInfoKey))!;
        event EventHandler<NewItemsInfo>? IAccessoriesWarehouse.NewItemsInfoChanged
        {
            add { StoreNewItemsInfoChanged += value; }
            remove { StoreNewItemsInfoChanged -= value; }
        }

        void IAccessoriesWarehouse.PollNetwork()
        {
            AccessoriesWarehouse.PollNetwork();
        }

        void IAccessoriesWarehouse.MarkNewItemsAsSeen()
        {
            AccessoriesWarehouse.MarkNewItemsAsSeen();
        }

        // MARK: IConnectivity

        private const string ConnAllowedLinkTypeKey = "connectivity.allowed_data_link_type";
        private const string ConnCurrentLinkTypeKey = "connectivity.current_data_link_type";
        private const string ConnSignalStrengthKey = "connectivity.signal_strength";
        private const string ConnOfficeModeKey = "connectivity.office_mode";

        /// <summary>
        /// Stored as a single byte. The getter casts it to the enum without any range check, and
        /// the setter narrows the enum back to a byte.
        /// </summary>
        AllowedDataLinkType IConnectivity.AllowedDataLinkType { get => GetAllowedLinkTypeFromStateSync(); set => SetAllowedLinkTypeInStateSync(value); }
        /// <summary>
        /// Recv raises one argument-less event when either this key or the signal-strength key
        /// changes, so handlers must read both properties themselves to learn the new values.
        /// </summary>
        DataLinkType IConnectivity.CurrentDataLinkType => (DataLinkType) GetU8Prop(ConnCurrentLinkTypeKey);
        SignalStrength IConnectivity.SignalStrength => (SignalStrength) GetU8Prop(ConnSignalStrengthKey);
        public event EventHandler? ConnLinkTypeOrStrengthChanged;
        event EventHandler? IConnectivity.LinkTypeOrStrengthChanged
        {
            add { ConnLinkTypeOrStrengthChanged += value; }
            remove { ConnLinkTypeOrStrengthChanged -= value; }
        }

        /// <summary>
        /// No case in Recv matches this key, so changes to office mode raise no event. A failed
        /// write is only logged.
        /// </summary>
        bool IConnectivity.OfficeMode { get => GetBoolProp(ConnOfficeModeKey); set => SetBoolProp(ConnOfficeModeKey, value); }

        // MARK: IDebug

        private const string DebugCursorRenderingKey = "debug.cursor_rendering";
        /// <summary>
        /// Round-trips through a byte via GetCursorRenderingType and SetCursorRenderingType. No
        /// event is raised when the key changes.
        /// </summary>
        CursorRenderingType IDebug.CursorRendering { get => GetCursorRenderingType(); set => SetCursorRenderingType(value); }

        private const string DebugDumpLunaEdidKey = "debug.dump_luna_edid";
        bool IDebug.DumpLunaEdid { get => GetBoolProp(DebugDumpLunaEdidKey); set => SetBoolProp(DebugDumpLunaEdidKey, value); }

        // MARK: ILuna

        private const string LunaIsPluggedKey = "luna.device_plugged";
        private const string LunaIsStreamableKey = "luna.display_streamable";
        private const string LunaArrangementKey = "luna.arrangement";
        private const string LunaRetinaEnabledKey = "luna.retina_enabled";
        private const string LunaRetinaRequestedKey = "luna.retina_requested";
        private const string LunaSetupProgressKey = "luna.setup_progress";
        private const string LunaShouldReplugKey = "luna.should_replug";
        private const string LunaUnitTypeKey = "luna.device_type";
        private const string LunaInitDeviceSetupRunKey = "luna.init_update_run";
        private const string LunaInitDeviceSetupFailedAttemptsKey = "luna.init_update_failed_attempts";
        private const string LunaTeleprompterModeKey = "luna.teleprompt_mode";

        /// <summary>
        /// Evaluated once, by a native query, when the instance is constructed, so it stays fixed
        /// for the object's lifetime.
        /// </summary>
        bool ILuna.AllowDebugActions { get; } = CheckLunaDebugEnable();

        bool ILuna.IsPlugged => GetBoolProp(LunaIsPluggedKey);
        /// <summary>
        /// Raised by Recv for the "luna.service_did_init" key, which has no named constant and no
        /// property here.
        /// </summary>
        public event EventHandler<bool>? LunaServiceDidInit; // Not exposed in ILuna
        public event EventHandler<bool>? LunaDevicePlugged;
        event EventHandler<bool>? ILuna.Plugged
        {
            add { LunaDevicePlugged += value; }
            remove { LunaDevicePlugged -= value; }
        }
        /// <summary>
        /// Simulates a plug change by writing state keys directly. It always clears the replug flag
        /// first and then sets the plugged flag. Plugging then sets setup progress to 0.2.
        /// Unplugging first clears streamability through MockStreamable and then resets progress to
        /// 0.
        /// </summary>
        void ILuna.MockPlugged(bool plugged)
        {
            ((ILuna)this).MockShouldReplug(false);
            SetBoolProp(LunaIsPluggedKey, plugged);
            if (plugged)
                ((ILuna)this).MockSetupProgress(0.2f);
            else
            {
                ((ILuna)this).MockStreamable(false);
                ((ILuna)this).MockSetupProgress(0.0f);
            }
        }
        void ILuna.MockShouldReplug(bool shouldReplug)
        {
            SetBoolProp(LunaShouldReplugKey, shouldReplug);
        }
        /// <summary>
        /// Writes the value as given; no range is enforced here.
        /// </summary>
        void ILuna.MockSetupProgress(float progress)
        {
            SetFloatInStateSync(LunaSetupProgressKey, progress);
        }
        
        bool ILuna.IsStreamable => GetBoolProp(LunaIsStreamableKey);
        public event EventHandler<bool>? LunaDisplayStreamable;
        event EventHandler<bool>? ILuna.Streamable
        {
            add { LunaDisplayStreamable += value; }
            remove { LunaDisplayStreamable -= value; }
        }
        /// <summary>
        /// Writes the test-mode flag equal to the argument and the reconfiguring flag to its
        /// inverse, and only then the streamable flag. For example, true gives test_mode true,
        /// reconfiguring false and streamable true. Both helper keys are also matched by literal
        /// name in Recv.
        /// </summary>
        void ILuna.MockStreamable(bool streamable)
        {
            SetBoolProp("luna.test_mode", streamable);
            SetBoolProp("luna.reconfiguring", !streamable);
            SetBoolProp(LunaIsStreamableKey, streamable);
        }

        /// <summary>
        /// Raised only from Recv, for "luna.reconfiguring", "luna.test_mode" and the teleprompter
        /// key respectively. None of these three has an ILuna forwarding event here.
        /// </summary>
        public event EventHandler<bool>? LunaReconfiguring;
        public event EventHandler<bool>? LunaTestMode;
        public event EventHandler<bool>? LunaTelepromptMode;

        bool ILuna.IsRetinaEnabled => GetBoolProp(LunaRetinaEnabledKey);
        /// <summary>
        /// Recv has no case for the requested key; only the enabled key raises LunaRetinaEnabled.
        /// </summary>
        bool ILuna.IsRetinaRequested => GetBoolProp(LunaRetinaRequestedKey);
        public event EventHandler<bool>? LunaRetinaEnabled;
        event EventHandler<bool>? ILuna.RetinaEnabled
        {
            add { LunaRetinaEnabled += value; }
            remove { LunaRetinaEnabled -= value; }
        }

        /// <summary>
        /// Read as an unsigned 32-bit value and cast, unlike the other enums here, which are stored
        /// as bytes.
        /// </summary>
        LunaArrangement ILuna.Arrangement => GetArrangementFromStateSync();
        public event EventHandler<LunaArrangement>? LunaArrangementChanged;
        event EventHandler<LunaArrangement>? ILuna.ArrangementChanged
        {
            add { LunaArrangementChanged += value; }
            remove { LunaArrangementChanged -= value; }
        }

        /// <summary>
        /// Recv re-reads this same key and passes the float to LunaSetupProgressChanged.
        /// </summary>
        float ILuna.SetupProgress => GetFloatFromStateSync(LunaSetupProgressKey);
        public event EventHandler<float>? LunaSetupProgressChanged;
        event EventHandler<float>? ILuna.SetupProgressChanged
        {
            add { LunaSetupProgressChanged += value; }
            remove { LunaSetupProgressChanged -= value; }
        }

        bool ILuna.ShouldReplug => GetBoolProp(LunaShouldReplugKey);
        public event EventHandler<bool>? LunaShouldReplugChanged;
        event EventHandler<bool>? ILuna.ShouldReplugChanged
        {
            add { LunaShouldReplugChanged += value; }
            remove { LunaShouldReplugChanged -= value; }
        }

        /// <summary>
        /// No event is raised when this key changes.
        /// </summary>
        LunaUnitType ILuna.UnitType => GetLunaTypeFromStateSync();

        bool ILuna.InitDeviceSetupRun { get => GetBoolProp(LunaInitDeviceSetupRunKey); set => SetBoolProp(LunaInitDeviceSetupRunKey, value); }
        /// <summary>
        /// Byte-sized, so the stored count ranges from 0 to 255. A failed write is only logged.
        /// </summary>
        byte ILuna.InitDeviceSetupFailedAttempts { get => GetU8Prop(LunaInitDeviceSetupFailedAttemptsKey); set => SetU8Prop(LunaInitDeviceSetupFailedAttemptsKey, value); }

        /// <summary>
        /// Calls the native runtime directly without checking any result, instead of writing a
        /// state key.
        /// </summary>
        public void MoveLunaLeft()
        {
            unsafe { LiquidFFI.Methods.liquid_luna_move_left(); }
        }
        public void MoveLunaRight()
        {
            unsafe { LiquidFFI.Methods.liquid_luna_move_right(); }
        }

        private const string LunaMaxResKey = "luna.max_resolution";
        /// <summary>
        /// Stored as JSON whose shape is fixed by LunaMaxSetting's conversions. A failed read
        /// throws, while a failed write is only logged.
        /// </summary>
        LunaMaxResolution ILuna.MaxResolution { get => LunaMaxSetting.FromJsonSize(GetJsonFromStateSync(LunaMaxResKey)); set => SetJsonInStateSync(LunaMaxResKey, LunaMaxSetting.ToJsonSize(value)); }
        private const string LunaMaxRefreshKey = "luna.max_refresh_rate";
        /// <summary>
        /// Stored as a float and converted through LunaMaxSetting in both directions.
        /// </summary>
        LunaMaxRefreshRate ILuna.MaxRefreshRate { get => LunaMaxSetting.FromFloat(GetFloatFromStateSync(LunaMaxRefreshKey)); set => SetFloatInStateSync(LunaMaxRefreshKey, LunaMaxSetting.ToFloat(value)); }

        bool ILuna.TeleprompterMode { get => GetBoolProp(LunaTeleprompterModeKey); set => SetBoolProp(LunaTeleprompterModeKey, value); }

        // MARK: IStargate

        private const string ScreenNeedsRefreshKey = "screen.needs_refresh_id";
        /// <summary>
        /// Raised with no argument: only the key's change matters, and its value is never read.
        /// </summary>
        public event EventHandler? StargateNeedsRefresh;
        event EventHandler? IStargate.NeedsRefresh
        {
            add { StargateNeedsRefresh += value; }
            remove { StargateNeedsRefresh -= value; }
        }

        private const string ScreenSelectedIdxKey = "screen.selected_screen_index";
        /// <summary>
        /// Read as a signed 32-bit index. Recv reads the same key and passes it to
        /// StargateMonitorIdxUpdated.
        /// </summary>
        int IStargate.SelectedMonitorIdx => GetI32Prop(ScreenSelectedIdxKey);
        public event EventHandler<int>? StargateMonitorIdxUpdated;
        event EventHandler<int>? IStargate.MonitorIdxUpdated
        {
            add { StargateMonitorIdxUpdated += value; }
            remove { StargateMonitorIdxUpdated -= value; }
        }

        private const string StargateSelectedFrameKey = "stargate.selected_frame";
        /// <summary>
        /// Parsed from a JSON object with x, y, width and height by GetRectFromStateSync.
        /// </summary>
        Rect IStargate.Selection => GetRectFromStateSync(StargateSelectedFrameKey);
        public event EventHandler<Rect>? StargateFrameUpdated;
        event EventHandler<Rect>? IStargate.FrameUpdated
        {
            add { StargateFrameUpdated += value; }
            remove { StargateFrameUpdated -= value; }
        }

        // MARK: IVideo

        private const string VideoUseRetinaResKey = "video.use_retina_resolution";
        /// <summary>
        /// Stored as a bool. Recv raises VideoUseRetinaResolutionUpdated with the re-read value
        /// when this key changes.
        /// </summary>
        bool IVideo.UseRetinaResolution { get => GetBoolProp(VideoUseRetinaResKey); set => SetBoolProp(VideoUseRetinaResKey, value); }
        public event EventHandler<bool>? VideoUseRetinaResolutionUpdated;
        event EventHandler<bool>? IVideo.UseRetinaResolutionUpdated
        {
            add { VideoUseRetinaResolutionUpdated += value; }
            remove { VideoUseRetinaResolutionUpdated -= value; }
        }

        // MARK: IWorkspace

        private const string WorkspaceFrontmostAppKey = "workspace.frontmost_app";
        /// <summary>
        /// Built from JSON by GetAppInfoFromStateSync, both here and in Recv.
        /// </summary>
        AppInfo IWorkspace.FrontmostApp => GetAppInfoFromStateSync(WorkspaceFrontmostAppKey);
        public event EventHandler<AppInfo>? FrontmostAppInfoUpdated;
        event EventHandler<AppInfo>? IWorkspace.FrontmostAppUpdated
        {
            add { FrontmostAppInfoUpdated += value; }
            remove { FrontmostAppInfoUpdated -= value; }
        }

        // MARK: «Process scope stuff»

        internal readonly unsafe LiquidFFI.liquid_runtime* _backend;

        /// <summary>
        /// Filled by the native subscribe call in the constructor through a pinned pointer. Recv
        /// reads it on the background task, and Dispose frees it.
        /// </summary>
        readonly unsafe LiquidFFI.liquid_runtime_subscriber* _subscriber;

        private CancellationTokenSource RecvCancellationSwitch { get; }
        /// <summary>
        /// Bounds each native receive, so an idle loop rechecks cancellation about every 100 ms.
        /// RecvStopTimeoutMs bounds how long Dispose waits for the loop to finish.
        /// </summary>
        private UInt64 RecvTimeoutMs { get; }
        private Int32 RecvStopTimeoutMs { get; }
        private Task RecvTask { get; }

        /// <summary>
        /// Subscribes to the runtime's changes and receives them on a task of its own until
        /// disposed.
        /// </summary>
        public unsafe GlobalState(LiquidFFI.liquid_runtime* backend)
        {
            _backend = backend;
            RecvTimeoutMs = 100;
            RecvStopTimeoutMs = 1000;
            // The field lives inside a movable managed object, so it is pinned while native code
            // writes the new subscriber pointer into it. If subscribing fails, the constructor
            // throws and no receive task is ever started.
            fixed (LiquidFFI.liquid_runtime_subscriber** subscriber = &_subscriber)
            {
                var result = new Result(LiquidFFI.Methods.liquid_runtime_subscriber_new(backend, subscriber));
                if (!result.IsOk)
                {
                    throw new LiquidException("failed to subscribe to the global state", result);
                }
            }
            // Created after subscribing and before the loop starts, so everything the loop or its
            // handlers may touch already exists.
            AccessoriesWarehouse = new LiquidBridge.AccessoriesWarehouse(this);

            RecvCancellationSwitch = new CancellationTokenSource();
            // The loop runs on a thread-pool thread, so every event below is raised off the UI
            // thread. Handlers that touch WPF objects need to marshal to the dispatcher
            // themselves.
            RecvTask = Task.Run(() =>
            {
                while (!RecvCancellationSwitch.IsCancellationRequested)
                {
                    Recv();
                }
            });
        }

        /// <summary>
        /// Needs no instance. It builds a native app-info record from three strings, asks the
        /// runtime to rebuild its global state with a server origin, and logs the outcome instead
        /// of throwing.
        /// </summary>
        public static unsafe void Rebuild(BundleID bundleID, string version, string build)
        {
            var bundleId = Utils.ToCString(bundleID.ToString());
            var bundleVersion = Utils.ToCString(version);
            var bundleBuild = Utils.ToCString(build);
            
            LiquidFFI.liquid_appinfo_t *appinfo = Server.CreateAppInfo(bundleId, bundleVersion, bundleBuild);
            var rebuild_result = new Result(LiquidFFI.Methods.liquid_global_state_rebuild(appinfo, LiquidFFI.liquid_runtime_origin.Server));
            if (!rebuild_result.IsOk)
            {
                Logger.ErrorMessage($"failed to rebuild GlobalState: {rebuild_result}");
            }
            else
            {
                Logger.InfoMessage("GlobalState rebuilt!");
            }
            // Freed whether or not the rebuild succeeded.
            LiquidFFI.Methods.liquid_appinfo_free(appinfo);
        }

        /// <summary>
        /// Asks the runtime to reset its state. A failure is logged rather than thrown, so callers
        /// get no signal of it.
        /// </summary>
        public unsafe void ResetToSuggested()
        {
            var res = new Result(LiquidFFI.Methods.liquid_statesync_reset(_backend, 1));
            Logger.InfoMessage("GlobalState reset");
            if (!res.IsOk)
            {
                Logger.ErrorMessage($"failed to reset GlobalState: {res}");
            }
        }
        
        /// <summary>
        /// Keeps the native handles from being freed twice if Dispose is called more than once.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The managed branch runs only from Dispose(): it cancels the loop, waits up to
        /// RecvStopTimeoutMs, then disposes the task, token source and warehouse. The native
        /// handles are freed on both the Dispose and finalizer paths, subscriber first and runtime
        /// second.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Logger.InfoMessage("Signaling GlobalState loop to stop");
                    // Recv checks this flag after each receive returns, so the loop normally
                    // notices within the 100 ms timeout plus any time spent in handlers.
                    RecvCancellationSwitch.Cancel();
                    // A false result means the wait timed out; disposal continues anyway, and the
                    // unfinished task, which cannot be disposed, is left to end on its own.
                    bool stopped = RecvTask.Wait(RecvStopTimeoutMs);
                    Logger.InfoMessage($"GlobalState loop stopped, forced: {!stopped}");
                    if (stopped)
                    {
                        RecvTask.Dispose();
                    }
                    RecvCancellationSwitch.Dispose();
                    AccessoriesWarehouse.Dispose();
                }
                // The results are constructed but not inspected, so disposal proceeds whatever the
                // frees report.
                new Result(LiquidFFI.Methods.liquid_runtime_subscriber_free(_subscriber));
                new Result(LiquidFFI.Methods.liquid_runtime_free(_backend));
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It frees
        /// only the native handles.
        /// </summary>
        ~GlobalState()
        {
            Dispose(false);
        }

        private static bool CheckLunaDebugEnable()
        {
            unsafe { return (LiquidFFI.Methods.liquid_luna_debug_enabled() != 0); }
        }

        /// <summary>
        /// Handles at most one event per call. A failed receive is logged, and the loop simply
        /// calls again. A successful receive with a null event does nothing. For a real event, the
        /// key is matched, the current value is re-read with the typed getter for that key and
        /// passed to the event, and the native event is then freed. Keys with no matching case are
        /// only freed.
        /// </summary>
        private unsafe void Recv()
        {
            LiquidFFI.liquid_runtime_event* _event;
            var recvResult = new Result(LiquidFFI.Methods.liquid_runtime_subscriber_recv_timeout(_subscriber, RecvTimeoutMs, &_event));
            if (!recvResult.IsOk)
            {
                Logger.ErrorMessage("Error receiving event: " + recvResult.Message);
            }
            else if (_event != null)
            {
                // last chance to break before invalidating the runtime
                if (RecvCancellationSwitch.IsCancellationRequested)
                {
                    // Freed here because returning early skips the free at the end, and no handler
                    // runs once disposal has begun.
                    LiquidFFI.Methods.liquid_runtime_event_free(_event);
                    return;
                }
                // Only the key is taken from the event; each case fetches the value separately
                // from the runtime.
                var key = new string(_event->key);
                switch (key)
                {
                    case AccessoriesNewItemsInfoKey:
                    {
                        var new_items_info = ((IAccessoriesWarehouse) this).NewItemsInfo;
                        StoreNewItemsInfoChanged?.Invoke(this, new_items_info);
                        break;
                    }
                    // Both keys share one argument-less event, so handlers read
                    // CurrentDataLinkType and SignalStrength for the values.
                    case ConnCurrentLinkTypeKey:
                    case ConnSignalStrengthKey:
                    {
                        ConnLinkTypeOrStrengthChanged?.Invoke(this, EventArgs.Empty);
                        break;
                    }
                    case "luna.service_did_init":
                    {
                        LunaServiceDidInit?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaIsPluggedKey:
                    {
                        LunaDevicePlugged?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaIsStreamableKey:
                    {
                        LunaDisplayStreamable?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case "luna.reconfiguring":
                    {
                        LunaReconfiguring?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case "luna.test_mode":
                    {
                        LunaTestMode?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaTeleprompterModeKey:
                    {
                        LunaTelepromptMode?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaRetinaEnabledKey:
                    {
                        LunaRetinaEnabled?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaArrangementKey:
                    {
                        // Uses the 32-bit arrangement reader rather than a bool getter, matching
                        // how this key is stored.
                        LunaArrangementChanged?.Invoke(this, GetArrangementFromStateSync());
                        break;
                    }
                    case LunaShouldReplugKey:
                    {
                        LunaShouldReplugChanged?.Invoke(this, GetBoolProp(key));
                        break;
                    }
                    case LunaSetupProgressKey:
                    {
                        var progress = GetFloatFromStateSync(key);
                        LunaSetupProgressChanged?.Invoke(this, progress);
                        break;
                    }
                    case ScreenNeedsRefreshKey:
                    {
                        StargateNeedsRefresh?.Invoke(this, EventArgs.Empty);
                        break;
                    }
                    case ScreenSelectedIdxKey:
                    {
                        var monitor_idx = GetI32Prop(key);
                        StargateMonitorIdxUpdated?.Invoke(this, monitor_idx);
                        break;
                    }
                    case StargateSelectedFrameKey:
                    {
                        var frame = GetRectFromStateSync(key);
                        StargateFrameUpdated?.Invoke(this, frame);
                        break;
                    }
                    case VideoUseRetinaResKey:
                    {
                        bool enabled = GetBoolProp(key);
                        VideoUseRetinaResolutionUpdated?.Invoke(this, enabled);
                        break;
                    }
                    case WorkspaceFrontmostAppKey:
                    {
                        FrontmostAppInfoUpdated?.Invoke(this, GetAppInfoFromStateSync(key));
                        break;
                    }
                }
                // Freed after the handlers return, for matched and unmatched keys alike.
                LiquidFFI.Methods.liquid_runtime_event_free(_event);
            }
        }

        /// <summary>
        /// The typed getters share one pattern: convert the key, call the native getter with the
        /// address of a local, and throw LiquidException naming the key on failure. The matching
        /// setters log failures instead, so a write never throws to its caller.
        /// </summary>
        private unsafe bool GetBoolProp(string key)
        {
            bool value;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_bool(_backend, Utils.ToCString(key), &value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get {key} value from global state", res);
            }
            return value;
        }
        private unsafe void SetBoolProp(string key, bool value)
        {
            var keystring = Utils.ToCString(key);
            // The native setter takes a byte, so true is sent as 1 and false as 0.
            var setResult = new Result(LiquidFFI.Methods.liquid_runtime_set_bool(_backend, keystring, (byte)((value) ? 1 : 0)));
            if (!setResult.IsOk)
            {
                Logger.ErrorMessage($"failed to set {key} key in the global state: {setResult}");
            }
        }
        private unsafe byte GetU8Prop(string key)
        {
            byte value;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_u8(_backend, Utils.ToCString(key), &value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get {key} value from global state", res);
            }
            return value;
        }
        private unsafe void SetU8Prop(string key, byte value)
        {
            var setResult = new Result(LiquidFFI.Methods.liquid_runtime_set_u8(_backend, Utils.ToCString(key), value));
            if (!setResult.IsOk)
            {
                Logger.ErrorMessage($"failed to set {key} key in the global state: {setResult}");
            }
        }
        private unsafe int GetI32Prop(string key)
        {
            int value;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_i32(_backend, Utils.ToCString(key), &value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get {key} value from global state", res);
            }
            return value;
        }
        private unsafe float GetFloatFromStateSync(string key)
        {
            float value = 0f;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_f32(_backend, Utils.ToCString(key), &value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get {key} value from global state", res);
            }
            return value;
        }
        private unsafe void SetFloatInStateSync(string key, float value)
        {
            var keystring = Utils.ToCString(key);
            var setResult = new Result(LiquidFFI.Methods.liquid_runtime_set_f32(_backend, keystring, value));
            if (!setResult.IsOk)
            {
                Logger.ErrorMessage($"failed to set {key} key in the global state: {setResult}");
            }
        }
        /// <summary>
        /// The native call hands back a C string, which is copied into a managed string and freed
        /// with the runtime's own free before parsing. The native memory is therefore released even
        /// if parsing then throws.
        /// </summary>
        private unsafe JsonNode GetJsonFromStateSync(string key)
        {
            sbyte *_value;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_json(_backend, Utils.ToCString(key), &_value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get {key} value from global state", res);
            }
            var value = new string(_value);
            LiquidFFI.Methods.liquid_string_free(_value);
            return JsonNode.Parse(value);
        }
        private unsafe void SetJsonInStateSync(string key, JsonNode json)
        {
            var keyString = Utils.ToCString(key);
            // Serialized to compact JSON text before crossing into native code.
            var valueString = Utils.ToCString(json.ToJsonString());
            var setResult = new Result(LiquidFFI.Methods.liquid_runtime_set_json(_backend, keyString, valueString));
            if (!setResult.IsOk)
            {
                Logger.ErrorMessage($"failed to set {key} key in the global state: {setResult}");
            }
        }
        /// <summary>
        /// Expects an object with numeric x, y, width and height. A missing property means GetValue
        /// is called on null, which throws NullReferenceException, and a negative width or height
        /// makes Rect's constructor throw. Example: {"x":10,"y":20,"width":300,"height":200} gives
        /// a rectangle at (10,20) sized 300 by 200.
        /// </summary>
        private Rect GetRectFromStateSync(string key)
        {
            JsonNode json = GetJsonFromStateSync(key);
            return new Rect(
                json["x"]!.GetValue<float>(),
                json["y"]!.GetValue<float>(),
                json["width"]!.GetValue<float>(),
                json["height"]!.GetValue<float>());
        }
        /// <summary>
        /// Has its own error message and an unchecked enum cast, so any 32-bit value passes through
        /// as a LunaArrangement.
        /// </summary>
        private unsafe LunaArrangement GetArrangementFromStateSync()
        {
            uint value = 0;
            var res = new Result(LiquidFFI.Methods.liquid_runtime_get_u32(_backend, Utils.ToCString(LunaArrangementKey), &value));
            if (!res.IsOk)
            {
                throw new LiquidException($"failed to get luna.arrangement value from global state", res);
            }
            return (LunaArrangement)value;
        }

        private LunaUnitType GetLunaTypeFromStateSync()
        {
            return (LunaUnitType) GetU8Prop(LunaUnitTypeKey);
        }

        private CursorRenderingType GetCursorRenderingType()
        {
            return (CursorRenderingType) GetU8Prop(DebugCursorRenderingKey);
        }
        private void SetCursorRenderingType(CursorRenderingType value)
        {
            SetU8Prop(DebugCursorRenderingKey, (byte) value);
        }

        private AllowedDataLinkType GetAllowedLinkTypeFromStateSync()
        {
            return (AllowedDataLinkType)GetU8Prop(ConnAllowedLinkTypeKey);
        }
        private void SetAllowedLinkTypeInStateSync(AllowedDataLinkType allowed)
        {
            SetU8Prop(ConnAllowedLinkTypeKey, (byte) allowed);
        }

        /// <summary>
        /// All three fields are optional. A missing localizedName or path leaves that property
        /// null, and a missing bundleVersion becomes "Unknown". For example, an object with only a
        /// path gives a null name, that path, and version "Unknown".
        /// </summary>
        private AppInfo GetAppInfoFromStateSync(string key)
        {
            JsonNode json = GetJsonFromStateSync(key);
            return new AppInfo() {
                LocalizedName = json["localizedName"]?.GetValue<string>(),
                Path = json["path"]?.GetValue<string>(),
                Version = json["bundleVersion"]?.GetValue<string>() ?? "Unknown"
            };
        }
    }
}
