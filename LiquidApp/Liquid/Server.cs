/*
 * Wraps a native server manager reached through FFI. The constructor takes a per-app mutex on a
 * port derived from the bundle id, starts the native engine and its logger, and creates the
 * manager. Start then polls the native event channel on a 40 ms timer; each fetched event first
 * updates properties such as QrString, InitialState, PeerName, PendingPairingName or
 * CurrentQuality, and is then raised through LiquidEvent. The polling flag and timer are shared by
 * the timer thread and callers under RecvLock, and SetConnectivityEnabled pauses polling to drain
 * events itself. Dispose stops polling, frees the manager with a bounded wait, then frees the
 * logger and shuts the engine down.
 */
using LiquidFFI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using UI.Interfaces;
using UI.Logic;

namespace Liquid
{
    /// <summary>
    /// Holds unmanaged pointers, so it has a finalizer as well as Dispose.
    /// </summary>
    public unsafe class Server : IDisposable
    {
        /// <summary>
        /// Stays null until the constructor's native call succeeds; Dispose frees it only when
        /// non-null.
        /// </summary>
        internal liquid_server_manager_t* _server;
        /// <summary>
        /// Set by LiquidStartup and freed in Dispose after the manager.
        /// </summary>
        private liquid_logger_t* _logger;

        /// <summary>
        /// Backing field for the lazy GlobalState property; Dispose disposes and clears it.
        /// </summary>
        private GlobalState globalState;
        private bool disposedValue;

        /// <summary>
        /// Raised from timer ticks on thread-pool threads, or on the thread calling Start or
        /// SetConnectivityEnabled; by then FetchEvent has already updated the matching property.
        /// </summary>
        public event EventHandler<liquid_server_manager_event_type_t> LiquidEvent;
        /// <summary>
        /// Created in Start with AutoReset, but each tick stops it and restarts it only after the
        /// handler returns, so ticks never overlap and the 40 ms is a gap between polls.
        /// </summary>
        private System.Timers.Timer RecvTimer { get; set; }
        private double RecvIntervalMs { get; } = 40;
        /// <summary>
        /// Whether a tick fetches and restarts the timer; set with the timer under RecvLock.
        /// </summary>
        private bool RecvPolling { get; set; }
        private readonly object RecvLock = new();
        public bool IsRunning { get; private set; }
        /// <summary>
        /// InitialState is set on VideoStarted and cleared on ClientDisconnected, so this follows
        /// the video session.
        /// </summary>
        public bool IsConnected => InitialState != null;
        public bool ConnectivityEnabled { get; private set; }
        /// <summary>
        /// How long Dispose waits for the native manager to be freed before carrying on.
        /// </summary>
        private TimeSpan LiquidStopTimeout { get; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Static, so it works without a Server; on a failed native call it returns an empty list,
        /// indistinguishable from having no missing dependencies.
        /// </summary>
        public static List<Dependency> MissingDeps()
        {
            var missingDeps = new List<Dependency>();

            // Zero-initialized, then filled by the native call with a data pointer and element
            // count.
            liquid_dependencies_t deps = new();
            Result result = new(Methods.liquid_get_missing_deps(&deps));
            if (result.IsOk)
            {
                Logger.InfoMessage("Fetched missing dependencies");
            } else
            {
                Logger.ErrorMessage("Failed to get missing dependencies");
                return missingDeps;
            }

            for (uint i = 0; i < deps.len; i++)
            {
                // Pointer arithmetic counts in elements: element i sits at data + i *
                // sizeof(liquid_dependency_t) bytes, e.g. i = 2 with a 24-byte struct is data + 48.
                var dep = deps.data + i;
                // Any package or operation value outside the two switches throws
                // NotImplementedException.
                missingDeps.Add(new Dependency(
                    package: dep->package switch
                    {
                        liquid_dependency_package.HidDriver => DependencyId.HidDriver,
                        liquid_dependency_package.UsbSupport => DependencyId.USBSupport,
                        _ => throw new NotImplementedException()
                    },
                    useCase: new string(dep->use_case),
                    operation: dep->operation switch
                    {
                        liquid_dependency_op.Install => Operation.Install,
                        liquid_dependency_op.Update => Operation.Update,
                        liquid_dependency_op.RebootNeeded => Operation.Reboot,
                        _ => throw new NotImplementedException()
                    }
                ));
            }

            // Safe to free here because new string(sbyte*) has already copied every use_case into
            // managed strings.
            Methods.liquid_dependencies_free(deps);
            return missingDeps;
        }

        /// <summary>
        /// Order matters: the expected log path is fetched before liquid_startup so crash reports
        /// can attach logs, and the logger is created and started afterwards. A missing log path is
        /// only logged, while any logger failure throws.
        /// </summary>
        private static liquid_logger_t* LiquidStartup(sbyte* bundleID, sbyte* sentryDSN, sbyte* stateSyncPath, sbyte* releaseName)
        {
            sbyte* expectedFilePath = null;
            if (!new Result(Methods.liquid_logger_get_expected_log_file_path(bundleID, &expectedFilePath)).IsOk)
            {
                Logger.ErrorMessage("failed to get expected log path, crash reports won't have logs attached...");
                // Resets the pointer so liquid_startup receives null rather than whatever the
                // failed call may have left.
                expectedFilePath = null;
            }

            Methods.liquid_startup(sentryDSN, expectedFilePath, stateSyncPath, releaseName);

            liquid_logger_t* logger;
            Result loggerInitResult = new(Methods.liquid_logger_init(bundleID, LiquidLoggerLevel.LiquidLoggerLevel_Info, &logger));
            if (!loggerInitResult.IsOk)
            {
                throw new LiquidException("couldn't setup logger", loggerInitResult);
            }

            Result loggerStartResult = new(Methods.liquid_logger_start(logger));
            if (!loggerStartResult.IsOk)
            {
                throw new LiquidException("couldn't start logger", loggerStartResult);
            }

            return logger;
        }

        /// <summary>
        /// The caller owns the returned pointer; the constructor frees it right after creating the
        /// manager.
        /// </summary>
        public static liquid_appinfo_t* CreateAppInfo(sbyte* bundleID, sbyte* version, sbyte* build)
        {
            liquid_appinfo_t* appInfo;
            Result result = new(Methods.liquid_appinfo_new(&appInfo, bundleID, version, build));
            if (!result.IsOk)
            {
                throw new LiquidException("Failed to create appinfo", result);
            }
            return appInfo;
        }

        /// <summary>
        /// Takes the app mutex first: when another instance holds it, that one is woken up and
        /// this throws with LiquidResultInstaceAlreadyRunning. Then starts the engine, with the
        /// state sync kept in the bundle's local folder, and creates the server manager.
        /// </summary>
        public Server(BundleID bundleID, string sentryDSN, Version version)
        {
            // The port is computed by MutexPort, so every process of the same app contends for the
            // same mutex.
            AppMutexClient = new AppMutexClient(MutexPort(bundleID));
            if (!AppMutexClient.Acquire(MutexSetupTimeout, MutexWaitForShutdownSleep))
            {
                AppMutexClient.Dispose();
                AppMutexClient = null;
                throw new LiquidException("another instance is already running",
                    new Result(new liquid_result_t { code = liquid_result_code_t.LiquidResultInstaceAlreadyRunning }));
            }
            // Handlers are attached only after the mutex is acquired, and just relay to this
            // class's public events.
            AppMutexClient.WokenUp += (_, _) => OnWokenUp();
            AppMutexClient.InstructedToShutDown += (_, _) => OnInstructedToShutDown();

            try
            {
                // The same C string serves both the engine startup and the appinfo.
                var bundleId = Utils.ToCString(bundleID.ToString());
                var stateSyncPath = Storage.LocalAppDataFolder(bundleID);
                _logger = LiquidStartup(bundleId, Utils.ToCString(sentryDSN), Utils.ToCString(stateSyncPath), Utils.ToCString(version.ToString()));

                liquid_appinfo_t* appInfo = CreateAppInfo(bundleId, Utils.ToCString(version.ToString(3)), Utils.ToCString(version.Revision.ToString()));
                liquid_server_manager_t* server;
                Result result = new(Methods.liquid_server_manager_new(appInfo, &server));
                // Freed before the result check so the appinfo is released on both paths.
                Methods.liquid_appinfo_free(appInfo);
                if (!result.IsOk)
                {
                    throw new LiquidException("Failed to create server", result);
                }
                // Assigned only on success, so the Dispose in the catch skips freeing a manager
                // that was never created.
                _server = server;
            }
            catch
            {
                // Releases the mutex and the engine, so a new Server can be made after a fix.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each app gets its own port, the same in every process: 49152 + its bundle id's FNV-1a
        /// hash modulo 16000.
        /// </summary>
        internal static int MutexPort(BundleID bundleID)
        {
            // 32-bit FNV-1a offset basis; the loop XORs each UTF-16 char, not each byte, then
            // multiplies by the FNV prime.
            uint hash = 2166136261;
            foreach (char c in bundleID.ToString())
            {
                // The multiplication is meant to wrap modulo 2^32 as a uint, in the default
                // unchecked context.
                hash = (hash ^ c) * 16777619;
            }
            // The result lies in 49152..65151, since the remainder is at most 15999.
            return 49152 + (int)(hash % 16000);
        }

        public event EventHandler WokenUp;
        public event EventHandler InstructedToShutDown;
        private AppMutexClient AppMutexClient { get; set; }
        /// <summary>
        /// Passed to Acquire together with the sleep below.
        /// </summary>
        private TimeSpan MutexSetupTimeout { get; } = TimeSpan.FromSeconds(3);
        private TimeSpan MutexWaitForShutdownSleep { get; } = TimeSpan.FromSeconds(1);


        #region Properties

        public InitialState InitialState { get; private set; }
        public string PeerName { get; private set; }
        public NetworkQuality? CurrentQuality { get; private set; }

        /// <summary>
        /// Set by a PairRequest event and cleared by ApprovePairing.
        /// </summary>
        public string PendingPairingName { get; private set; }

        public string? QrString { get; private set; }
        /// <summary>
        /// A managed copy of the native QR bytes, replaced on each QrCodeGenerated event.
        /// </summary>
        public List<byte> QrCode { get; private set; }
        /// <summary>
        /// Created on first access from the manager; throws LiquidException if the native lookup
        /// fails. Access is not synchronized.
        /// </summary>
        public GlobalState GlobalState
        {
            get
            {
                if (globalState == null)
                {
                    SetupGlobalState();
                }

                return globalState;
            }
        }
        #endregion //Properties

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Server()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Stopped first so no tick calls FetchEvent on a manager that is about to be
                // freed.
                SetRecvPolling(false);

                // Managed objects are touched only from Dispose(), since on the finalizer path
                // they may already have been finalized.
                if (disposing)
                {
                    AppMutexClient?.Dispose();

                    globalState?.Dispose();
                    RecvTimer?.Dispose();
                }

                if (_server != null)
                {
                    // The free runs on a pool thread so a hung native stop cannot block shutdown
                    // for more than LiquidStopTimeout; Wait returns false on timeout and the task
                    // keeps running.
                    bool liquidStopped = Task.Run(() =>
                    {
                        Logger.InfoMessage("about to stop & free server");
                        Methods.liquid_server_manager_free(_server);
                        Logger.InfoMessage($"server is freed");
                    }).Wait(LiquidStopTimeout);

                    if (!liquidStopped)
                    {
                        Logger.ErrorMessage("Liquid is taking more than expected to stop, app will shutdown...");
                    }
                }

                // Freed after the manager, and liquid_shutdown comes last, reversing the startup
                // order.
                if (_logger != null)
                {
                    Methods.liquid_logger_free(_logger);
                }

                Methods.liquid_shutdown();

                AppMutexClient = null;

                globalState = null;
                RecvTimer = null;

                disposedValue = true;
            }
        }

        #endregion IDispose

        /// <summary>
        /// Must follow a successful constructor; if the native start fails it throws before any
        /// timer exists.
        /// </summary>
        public void Start()
        {
            Result startResult = new(Methods.liquid_server_manager_start(_server));

            if (!startResult.IsOk)
            {
                throw new LiquidException("Failed to start server", startResult);
            }

            // Elapsed is raised on thread-pool threads, and the timer starts disabled.
            RecvTimer = new(RecvIntervalMs) { AutoReset = true };

            RecvTimer.Elapsed += OnRecvTimer;
            RecvPolling = true;
            // The first poll runs synchronously on the calling thread, so an already queued event
            // is handled at once; its final step is also what enables the timer for the first
            // time.
            OnRecvTimer(null, null);

            IsRunning = true;
        }

        /// <summary>
        /// ConnectivityEnabled starts false, so an initial call with false returns immediately
        /// without a native call.
        /// </summary>
        public void SetConnectivityEnabled(bool enabled)
        {
            //Avoid sending redundant calls
            if (enabled == ConnectivityEnabled)
            {
                return;
            }

            // Stop the timer first to avoid busy waiting when testing connectivity
            if (!enabled)
            {
                SetRecvPolling(false);
            }

            // Convert.ToByte maps true to 1 and false to 0.
            Result connection_enabling_result = new(Methods.liquid_server_manager_set_connectivity_enabled(_server, Convert.ToByte(enabled)));
            if (!connection_enabling_result.IsOk)
            {
                Logger.ErrorMessage($"Failed to set connectivity_enabled as {enabled}: {connection_enabling_result}");
                if (!enabled)
                {
                    // Connectivity stays on, and so does polling.
                    SetRecvPolling(true);
                }
                return;
            }

            // If liquid was connected when turning connectivity off, wait for ServicesStopped
            if (!enabled && IsConnected)
            {
                Logger.InfoMessage("Waiting for the ServicesStopped signal...");

                // Busy-polls on the calling thread with no delay, which is why the timer was
                // stopped first; FetchEvent returns null for an empty channel or an error, so the
                // loop keeps spinning until ServicesStopped arrives.
                for (liquid_server_manager_event_type_t? eventType = FetchEvent();
                    eventType != liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ServicesStopped;
                    eventType = FetchEvent())
                {
                    if (eventType.HasValue)
                    {
                        Logger.InfoMessage($"Fetched Server event ({eventType.Value:G}) while waiting");
                        // The caller should know about events that occurred while setting connectivity
                        LiquidEvent?.Invoke(this, eventType.Value);
                    }
                }

                // send this event too
                LiquidEvent?.Invoke(this, liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ServicesStopped);
            }

            Logger.InfoMessage($"Server's ConnectivityEnabled = {enabled}");
            // Updated only after the native call succeeded.
            ConnectivityEnabled = enabled;

            if (enabled)
            {
                // When disabling, polling stays off until connectivity is enabled again.
                SetRecvPolling(true);
            }
        }

        /// <summary>
        /// Under RecvLock, so that once polling is stopped no tick fetches an event or restarts
        /// the timer.
        /// </summary>
        private void SetRecvPolling(bool polling)
        {
            lock (RecvLock)
            {
                RecvPolling = polling;
                if (RecvTimer != null)
                {
                    RecvTimer.Enabled = polling;
                }
            }
        }

        /// <summary>
        /// Sender and args are unused; Start calls this with nulls.
        /// </summary>
        private void OnRecvTimer(object _sender, ElapsedEventArgs __)
        {
            liquid_server_manager_event_type_t? maybeEvent;
            lock (RecvLock)
            {
                if (!RecvPolling)
                {
                    return;
                }
                // Stopped under the lock so a stop request cannot slip in between the flag check
                // and the fetch; the handler below runs outside the lock so it can call
                // SetRecvPolling or SetConnectivityEnabled without deadlocking.
                RecvTimer.Stop();
                maybeEvent = FetchEvent();
            }
            if (maybeEvent != null)
            {
                try
                {
                    //Only raise event if was received, otherwise miss and try the next one in the next timer
                    LiquidEvent?.Invoke(this, maybeEvent.Value);
                }
                catch (TaskCanceledException)
                {
                    //current use case for this is closing the app while connected and with the client visible
                }
            }

            // If polling was switched off while the handler ran, the timer stays stopped.
            lock (RecvLock)
            {
                if (RecvPolling)
                {
                    RecvTimer.Start();
                }
            }
        }

        /// <summary>
        /// Returns null for an empty channel or a failed receive; otherwise it updates state for
        /// the event's type, frees the event and returns its type. Types without a case are just
        /// returned.
        /// </summary>
        private liquid_server_manager_event_type_t? FetchEvent()
        {
            liquid_server_manager_event_t* liquidEvent = null;
            Result tryRecvResult = new(Methods.liquid_server_manager_try_recv_event(_server, &liquidEvent));

            if (!tryRecvResult.IsOk && tryRecvResult.Code != liquid_result_code_t.LiquidResultEmptyChannel)
            {
                Logger.ErrorMessage($"try receive event failed: {tryRecvResult}");
                return null;
            }

            if (tryRecvResult.Code == liquid_result_code_t.LiquidResultEmptyChannel)
            {
                return null;
            }

            // The payload is cast to a different type for each event, and it stays valid only
            // until the event is freed below.
            switch (liquidEvent->event_type)
            {
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_QrCodeGenerated:
                    HandleQrCodeGenerated((liquid_server_manager_qrinfo_t*)liquidEvent->payload);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_VideoStarted:
                    HandleVideoStarted((liquid_initial_state_t*)liquidEvent->payload);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ClientConnected:
                    Logger.InfoMessage("Client connected");
                    // The connection data payload is released here without being read.
                    Result freeResult = new(Methods.liquid_conn_data_free((liquid_conn_data_t*)liquidEvent->payload));
                    if (!freeResult.IsOk)
                    {
                        Logger.ErrorMessage($"failed to free connection data: {freeResult}");
                    }
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ClientDisconnected:
                    HandleClientDisconnected();
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_IncompatibleNetProtocol:
                    Logger.ErrorMessage("Incompatible Net Protocol");
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_PairRequest:
                    HandlePairRequest(liquidEvent->payload);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_QualityUpdate:
                    HandleQualityUpdate(liquidEvent);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ServicesStarted:
                    Logger.InfoMessage("Services started");
                    HandleServicesStarted((sbyte*)liquidEvent->payload);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ServicesStopped:
                    Logger.InfoMessage("Services stopped");
                    //Just ignore stop services events as it's only used when changing connectivity flag
                    break;
            }

            // Read before the free, since liquidEvent must not be dereferenced afterwards.
            liquid_server_manager_event_type_t currentEvent = liquidEvent->event_type;
            Methods.liquid_server_manager_event_free(liquidEvent);

            return currentEvent;
        }

        /// <summary>
        /// The pending name is cleared before the native call, so it is cleared even when approval
        /// fails.
        /// </summary>
        public void ApprovePairing(bool approve)
        {
            // Once we decide, clear the pending pair request
            PendingPairingName = null;

            Result approveResult = new(Methods.liquid_server_manager_approve_pairing(_server, (byte)(approve ? 1 : 0)));
            if (!approveResult.IsOk)
            {
                Logger.ErrorMessage("Failed to approve pairing");
            }
        }

        public System.Windows.Rect? UpdateStargateMonitor(uint monitorId)
        {
            Logger.InfoMessage($"Updating stargate monitor: {monitorId}");
            liquid_rect_t liquidRect;

            // The third argument is passed as null; the resulting rect comes back through the out
            // pointer.
            Result resultDisplay = new Result(Methods.liquid_server_manager_set_display(_server, monitorId, null, &liquidRect));
            if (resultDisplay.IsOk)
            {
                // Returns the converted rect on success and null on failure.
                return Converters.ToUI(liquidRect);
            }
            
            Logger.ErrorMessage($"Failed to update Stargate: {resultDisplay}");
            return null;
        }

        public void UpdateStargateSelection(Rect newSelection)
        {
            //Setup region update
            Logger.InfoMessage($"Updating stargate selection: {newSelection}");
            liquid_rect_t liquidRect = Converters.ToLiquid(newSelection);

            // Failures are only logged; the caller is not told.
            Result resultSelect = new Result(Methods.liquid_server_manager_set_selection(_server, &liquidRect));
            if (!resultSelect.IsOk)
            {
                Logger.ErrorMessage($"Failed to update Stargate: {resultSelect}");
            }
        }

        /// <summary>
        /// Copies both the QR text and the QR bytes out of the payload, because it is freed once
        /// FetchEvent returns.
        /// </summary>
        private void HandleQrCodeGenerated(liquid_server_manager_qrinfo_t* payload)
        {
            sbyte* qrString = null;

            Result getStringResult = new(Methods.liquid_server_manager_qrinfo_get_string(payload, &qrString));
            if (getStringResult.IsOk)
            {
                // new string(sbyte*) copies the text, so the native string can be freed on the
                // next line.
                QrString = new string(qrString);
                Methods.liquid_string_free(qrString);
                Logger.InfoMessage("QR Payload received: " + QrString);
            }
            else
            {
                Logger.ErrorMessage($"Failed to get QR code: {getStringResult}");
            }

            byte* qrCode = null;
            nuint qrCodeLength = 0;
            Result getCodeResult = new(Methods.liquid_server_manager_qrinfo_get_code(payload, &qrCode, &qrCodeLength));
            List<Byte> byteList = new();
            // Copies qrCodeLength bytes one by one; with a length of 0 QrCode becomes an empty
            // list.
            for(ulong i = 0; i < qrCodeLength; i++)
            {
                byteList.Add(qrCode[i]);
            }
            QrCode = byteList;
        }

        private void HandleServicesStarted(sbyte* remotePeerName)
        {
            // Copied into a managed string because the payload is freed after the handler returns.
            PeerName = new string(remotePeerName);
        }

        private void HandleVideoStarted(liquid_initial_state_t* initial_state)
        {
            Logger.InfoMessage("Video service started");
            // Dereferencing copies the native struct before the event is freed.
            InitialState = Converters.ToUI(*initial_state);
        }

        private void HandleClientDisconnected()
        {
            Logger.InfoMessage("Client disconnected");
            InitialState = null;
        }

        private void HandlePairRequest(void* payload)
        {
            // The payload is read as a C string naming the client that asked to pair.
            PendingPairingName = new string((sbyte*)payload);
            Logger.InfoMessage("Client pairing name: " + PendingPairingName);
        }

        /// <summary>
        /// Receives the whole event rather than its payload, because the native accessor takes the
        /// event.
        /// </summary>
        private void HandleQualityUpdate(liquid_server_manager_event_t* s_event)
        {
            liquid_network_quality_t* qualityStats = null;

            Result getQualityResult = new(Methods.liquid_server_event_get_quality(s_event, &qualityStats));

            if (getQualityResult.IsOk)
            {
                // Fields are copied out so CurrentQuality outlives the event.
                CurrentQuality = new NetworkQuality
                {
                    rtt = qualityStats->rtt,
                    last_rtt = qualityStats->last_rtt,
                    signal_rtt = qualityStats->signal_rtt,
                    throughput = qualityStats->throughput,
                    last_throughput = qualityStats->last_throughput
                };
            }
            else
            {
                Logger.ErrorMessage($"Failed to access quality struct, invalid event? result: {getQualityResult}");
            }
        }

        public void SendSystemReport()
        {
            Methods.liquid_server_manager_send_report(_server);
        }

        /// <summary>
        /// A Result built from a failing code is expected to throw LiquidException; a panic code is
        /// rethrown as a new LiquidException, other failure codes are swallowed, and a call that
        /// does not throw ends in the generic exception below.
        /// </summary>
        public void CrashLiquid()
        {
            try
            {
                new Result(Methods.liquid_panic_test());
                throw new Exception("Liquid Rust Panic Test Failed");
            }
            catch (LiquidException e)
            {
                if (e.Result.Code == liquid_result_code_t.LiquidResultRustPanicError)
                {
                    throw new LiquidException("Liquid Rust Panic Test", e.Result);
                }
            }
        }

        public void CrashLiquidBridgeException()
        {
            // Throws directly from managed code, with no native call involved.
            throw new Exception("LiquidBridge exception test");
        }

        public void CrashClient()
        {
            Methods.liquid_server_test_client_crash(_server);
        }

        private void SetupGlobalState()
        {
            liquid_runtime* runtime;
            // The runtime pointer is handed to GlobalState, which Dispose later disposes.
            Result getGlobalStateResult = new(Methods.liquid_server_get_global_state(_server, &runtime));
            if (!getGlobalStateResult.IsOk)
            {
                throw new LiquidException("Failed to access global state", getGlobalStateResult);
            }
            globalState = new GlobalState(runtime);
        }

        //Luna

        public void LunaSetRetinaEnabled(bool enabled)
        {
            // Failures are only logged.
            Result result = new(Methods.liquid_server_manager_luna_set_retina(_server, enabled ? (byte)1 : (byte)0));
            if (!result.IsOk)
            {
                Logger.ErrorMessage("Can't set retina right now");
            }
        }

        public void ResetLunaRetinaSettings()
        {
            // Failures are only logged, with the native result included.
            Result result = new(Methods.liquid_server_manager_luna_reset_retina(_server));
            if (!result.IsOk)
            {
                Logger.ErrorMessage($"failed to reset Luna retina settings: {result}");
            }
        }

        private void OnWokenUp()
        {
            // Relays the mutex client's wake-up to subscribers of this class.
            WokenUp?.Invoke(this, EventArgs.Empty);
        }

        private void OnInstructedToShutDown()
        {
            // Relays the mutex client's shutdown instruction to subscribers of this class.
            InstructedToShutDown?.Invoke(this, EventArgs.Empty);
        }
    }
}
