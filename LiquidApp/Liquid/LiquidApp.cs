/*
 * Builds the StargateApp around the native engine. Startup creates one Server. When the stored
 * state sync comes from a newer version, it rebuilds that state and then factory-resets the
 * settings. When another instance is already running, it shuts down. Server events arrive off the
 * UI thread, and each one is passed through the Dispatcher to the pairing prompt, QR display,
 * connected UI or vitals window. The overrides forward selection, monitor and connectivity changes
 * to the Server. The class also checks for updates, zips diagnostic logs and drives dependency
 * installation and Luna device setup. StateSync, ClientInfo and every forwarding override need
 * Server to be built first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using LiquidFFI;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using UI;
using UI.Interfaces;
using UI.Logic;
using UI.UpdatesChecker;

namespace Liquid
{
    /// <summary>
    /// The StargateApp over the liquid engine: one Server for the process, its GlobalState as the
    /// state sync, and the server's events routed to the UI.
    /// </summary>
    public abstract class LiquidApp : StargateApp
    {
        /// <summary>
        /// Supplied by the concrete app and passed unchanged to every Server constructor call in
        /// OnStartup.
        /// </summary>
        protected abstract string SentryDSN { get; }
        protected abstract string AppCenterSecret { get; }
        /// <summary>
        /// Must point to an app installer XML file: CheckForUpdates parses it and also hands it to
        /// the App Installer as the install source.
        /// </summary>
        protected abstract string FallbackUpdatesURL { get; }

        /// <summary>
        /// Only OnStartup assigns it, once more after a state rebuild, and it stays null when
        /// startup ends early because another instance runs.
        /// </summary>
        protected Server Server { get; private set; }
        /// <summary>
        /// Kept as the concrete Settings type for the launch factory reset, new feature
        /// announcements and disposal, which the base Settings property is not used for.
        /// </summary>
        private Settings LiquidSettings { get; set; }

        /// <summary>
        /// The helper's pipe name is derived from the bundle, so with BundleID "a.b" it is
        /// "a.b.DepInstaller".
        /// </summary>
        private string DepInstallerPipeName => $"{BundleID}.DepInstaller";
        /// <summary>
        /// Used both to connect to the helper and to wait for it to accept the request.
        /// </summary>
        private TimeSpan DepInstallerConnectTimeout { get; } = TimeSpan.FromSeconds(5);
        // The helper waits on the user's answer to the administrator prompt before it reports.
        private TimeSpan DepInstallerMsgTimeout { get; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Valid only once OnStartup has built Server; before that this throws a
        /// NullReferenceException.
        /// </summary>
        public override IStateSync StateSync => Server.GlobalState;

        protected override ClientInfo ClientInfo => Server.InitialState.ClientInfo;

        /// <summary>
        /// async void, so anything after the awaited factory reset runs later on the dispatcher
        /// while WPF startup carries on.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A tray app: closing its last window does not end it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppCenter.Start(AppCenterSecret, typeof(Analytics));
            RelaunchHelper.RegisterApplicationRestart(null, RelaunchHelper.RestartFlags.NONE);

            bool factoryReset = false;
            try
            {
                // Other LiquidException result codes are not caught here and leave OnStartup.
                Server = new Server(BundleID, SentryDSN, Version);
            }
            catch (LiquidException error) when (error.Result.Code == liquid_result_code_t.LiquidResultInstaceAlreadyRunning)
            {
                // The running instance has been woken up instead.
                Shutdown();
                // Returning here leaves Server and the settings null and the events unsubscribed,
                // which OnExit allows for with its null checks.
                return;
            }
            catch (LiquidException error) when (error.Result.Code == liquid_result_code_t.LiquidResultStateSyncDowngradeError)
            {
                Logger.WarnMessage("State sync comes from a newer version, rebuilding it");
                GlobalState.Rebuild(BundleID, Version.ToString(3), Version.Revision.ToString());
                Server = new Server(BundleID, SentryDSN, Version);
                // Remembered so the settings are reset once the new Settings object exists.
                factoryReset = true;
            }
            // Handlers are attached before Server.Start below, so they are in place for the first
            // events.
            Server.WokenUp += OnWokenUp;
            Server.InstructedToShutDown += OnInstructedToShutDown;
            Server.LiquidEvent += Server_LiquidEvent;

            // A snapshot taken once per launch; InstallDependencies later works from this list,
            // not from a fresh query.
            MissingDeps = GetMissingDeps();
            Settings = LiquidSettings = new Settings(BundleID, MissingDeps, Server);
            if (factoryReset)
            {
                // Server.Start and the boarding wait for this reset to finish.
                await LiquidSettings.PerformOnLaunchFactoryReset();
            }
            WarehouseCtrl = new AccessoriesWarehouseCtrl(StateSync);
            SysTrayCtrl = new SysTrayController(this);
            // The preferences entry of the tray menu stays disabled until the connected UI has
            // been shown once; the change is marshalled onto the UI thread.
            ConnectedUIFirstShown += (_, _) => Dispatcher.Invoke(() => SysTrayCtrl.PrefsEnabled = true);

            // Boarding starts only after the server is running, because its discovery step reads
            // the server's QR code and connectivity.
            Server.Start();
            InitBoarding();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Null-conditional because startup may have returned before either object was built;
            // the settings are disposed before the server they were given.
            LiquidSettings?.Dispose();
            Server?.Dispose();
        }

        /// <summary>
        /// Runs on the server's timer thread, so the UI is reached through the Dispatcher.
        /// </summary>
        private void Server_LiquidEvent(object sender, liquid_server_manager_event_type_t e)
        {
            // Event types not listed here are ignored.
            switch (e)
            {
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_QrCodeGenerated:
                    Dispatcher.Invoke(() => DiscoveryPage?.ShowQrCode(Server.QrString, Server.QrCode));
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_PairRequest:
                    // Read before the dialog opens, so the prompt names the peer that asked.
                    string peer = Server.PendingPairingName;
                    // Dispatcher.Invoke blocks this event thread until the user answers; closing
                    // the dialog gives null, which counts as a refusal.
                    bool approved = Dispatcher.Invoke(() =>
                        new YesNoDialog($"Allow \"{peer}\" to connect to this PC?") { Title = "Pairing request", Topmost = true }.ShowDialog() == true);
                    // The answer reaches the server only after the dialog has closed.
                    Server.ApprovePairing(approved);
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_VideoStarted:
                    // Called on the event thread itself; only the peer name updates are
                    // marshalled.
                    InitConnectedUI(Server.InitialState);
                    Dispatcher.Invoke(() =>
                    {
                        SetPeerName(Server.PeerName);
                        SysTrayCtrl.PeerName = Server.PeerName;
                    });
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_ClientDisconnected:
                    // The tray forgets the peer on every disconnect, whether or not boarding
                    // restarts.
                    Dispatcher.Invoke(() => SysTrayCtrl.PeerName = null);
                    // A client that leaves before video starts leaves the boarding as it is.
                    if (!IsBoarding)
                    {
                        InitBoarding();
                    }
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_IncompatibleNetProtocol:
                    ShowNetProtocolAlert();
                    break;
                case liquid_server_manager_event_type_t.liquid_server_manager_event_type_t_QualityUpdate:
                    // A null quality skips the update, so the vitals window keeps its last values.
                    if (Server.CurrentQuality is NetworkQuality q)
                    {
                        Dispatcher.Invoke(() => VitalsWindow?.UpdateQuality(q.rtt, q.last_rtt, q.signal_rtt, q.throughput, q.last_throughput));
                    }
                    break;
            }
        }

        /// <summary>
        /// Turns connectivity on; when it already was, the QR code it gave is shown again.
        /// </summary>
        public override void BoardingReachedDiscovery(object sender, EventArgs e)
        {
            SetConnectivityEnabled(true);
            // QrCode stays null until the server has generated one; before that the
            // QrCodeGenerated event shows it instead.
            if (Server.QrCode != null)
            {
                DiscoveryPage?.ShowQrCode(Server.QrString, Server.QrCode);
            }
        }

        protected override void SetConnectivityEnabled(bool enabled) =>
            Server.SetConnectivityEnabled(enabled);

        /// <summary>
        /// A null result from the engine becomes an empty list; each engine monitor is copied into
        /// a UI.Monitor with the same index, scale and bounds.
        /// </summary>
        protected override List<UI.Monitor> GetMonitors() =>
            (Monitor.All() ?? new List<Monitor>())
                .Select(monitor => new UI.Monitor(monitor.Index, monitor.Scale, monitor.Bounds))
                .ToList();

        protected override string GetConnectedNetwork() => Networks.GetConnected();

        protected override IPAddress GetMainNetworkIp() => Networks.GetMainIp();

        protected override IStargateCalcs GetStargateCalculator(Size referenceSize) => new StargateCalc(referenceSize);

        /// <summary>
        /// The server receives the selection converted to physical pixels for the stargate window's
        /// current monitor.
        /// </summary>
        protected override void OnSelectionUpdated(object sender, Rect selection) =>
            Server.UpdateStargateSelection(PhysicalResSelection(selection, StargateCtrl.StarGateWindow));

        /// <summary>
        /// The selection goes along with the monitor, in the new monitor's physical pixels.
        /// </summary>
        protected override void OnMonitorUpdated(object sender, UI.Monitor monitor)
        {
            Server.UpdateStargateMonitor(monitor.Index);
            // Sent after the monitor index, so the server converts the current selection against
            // the new monitor.
            Server.UpdateStargateSelection(PhysicalResSelection(State.Selection, StargateCtrl.StarGateWindow));
        }

        protected override void SendSystemReport() => Server.SendSystemReport();

        /// <summary>
        /// Runs the profiler on a pool thread to keep the UI responsive; a null result is passed on
        /// as is.
        /// </summary>
        protected override Task<int?> RetinaPerformance() => Task.Run(RetinaProfiler.FPSPerformance);

        protected override List<Dependency> GetMissingDeps() => Server.MissingDeps();

        public override void CrashLiquid() => Server.CrashLiquid();

        public override void CrashLiquidBridgeException() => Server.CrashLiquidBridgeException();

        public override void CrashClient() => Server.CrashClient();

        /// <summary>
        /// Offers the version the app installer file names when it is newer than this one, and
        /// installs it through the App Installer.
        /// </summary>
        public override Task CheckForUpdates()
        {
            var dialog = new UpdatesCheckerDialog(BundleID);
            // The check runs only when the dialog reports Ready, while ShowDialog below keeps the
            // dialog modal.
            dialog.Ready += async (_, _) =>
            {
                try
                {
                    using var http = new HttpClient();
                    // Any download, parse or lookup failure below is caught and shown in the
                    // dialog instead of leaving the handler.
                    var appInstaller = XDocument.Parse(await http.GetStringAsync(FallbackUpdatesURL));
                    // The root's Version is the installer file's own; the app's is on its main package.
                    var main = appInstaller.Root!.Elements().First(element => element.Name.LocalName is "MainBundle" or "MainPackage");
                    var available = System.Version.Parse(main.Attribute("Version")!.Value);
                    if (available > Version)
                        dialog.ShowAvailable();
                    else
                        dialog.ShowUpToDate();
                }
                catch (Exception error)
                {
                    Logger.ErrorMessage($"updates check failed: {error}");
                    dialog.ShowFailure(error);
                }
            };
            // Only a true result, the user accepting the offered update, starts the install.
            if (dialog.ShowDialog() == true)
            {
                Process.Start("explorer.exe", $"ms-appinstaller:?source={FallbackUpdatesURL}");
            }
            // The dialog has already closed by this point, so the returned task is already
            // complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Zips the logs folder, after the engine has written its system report there, into its
        /// Reports folder. Null when it failed or was cancelled.
        /// </summary>
        protected override Task<string?> DiagnosticReport(CancellationToken cancellationToken) => Task.Run(() =>
        {
            // The logs live in the app's local app data folder, and reports are written to a
            // subfolder of it.
            string logsFolder = Storage.LocalAppDataFolder(BundleID);
            string reportsFolder = Path.Combine(logsFolder, "Reports");
            // The name is stamped to the second, so separate runs produce separate archives.
            string report = Path.Combine(reportsFolder, $"DiagnosticReport-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            try
            {
                // Runs first so the engine's system report is in the logs folder before it is
                // zipped.
                SendSystemReport();
                Directory.CreateDirectory(reportsFolder);
                using (var zip = ZipFile.Open(report, ZipArchiveMode.Create))
                {
                    foreach (string file in Directory.EnumerateFiles(logsFolder, "*", SearchOption.AllDirectories)
                                                     .Where(file => !file.StartsWith(reportsFolder)))
                    {
                        // Cancellation is checked once per file; it throws an
                        // OperationCanceledException, which the catch below turns into a null
                        // result.
                        cancellationToken.ThrowIfCancellationRequested();
                        // The engine keeps its log open for writing.
                        using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // Entries keep their path under the logs folder, so subfolders survive in
                        // the archive.
                        using var entry = zip.CreateEntry(Path.GetRelativePath(logsFolder, file)).Open();
                        source.CopyTo(entry);
                    }
                }
                return report;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is OperationCanceledException)
            {
                Logger.ErrorMessage($"diagnostic report failed: {error.Message}");
                // The using block has already closed the archive, so a partly written file can be
                // removed.
                if (File.Exists(report))
                {
                    File.Delete(report);
                }
                return null;
            }
        });

        /// <summary>
        /// Runs on a pool thread because the helper can take up to DepInstallerMsgTimeout per
        /// message.
        /// </summary>
        public override void DependencyInstallationRequested(object sender, EventArgs e) =>
            Task.Run(InstallDependencies);

        /// <summary>
        /// Asks the installer helper to install the missing dependencies and follows its
        /// DepInstallerEventType messages to the end of the installation.
        /// </summary>
        private void InstallDependencies()
        {
            // A copy, so the list announced at the end is the one that was requested.
            var deps = MissingDeps.ToList();
            var errors = new List<string>();
            try
            {
                // A null stream from Connect becomes a LiquidException carrying an external socket
                // error, handled by the catch below.
                using var helper = NamedPipeClientStream.Connect(DepInstallerPipeName, DepInstallerConnectTimeout)
                    ?? throw new LiquidException("no installer helper", new Result(new liquid_result_t { code = liquid_result_code_t.LiquidResultExternalSocketError }));
                // One Operation:Id pair per dependency, joined with ';', e.g.
                // "Install:HidDriver;Update:USBSupport".
                string request = string.Join(";", deps.Select(dep => $"{dep.Operation}:{dep.Id}"));
                // A true result is treated as the helper not taking the request within the
                // timeout.
                if (helper.SendMsgWithTimeout(Encoding.ASCII.GetBytes(request), DepInstallerConnectTimeout))
                {
                    throw new TimeoutException("the installer helper did not take the request");
                }

                // Leaves only by returning on a final event or by throwing.
                while (true)
                {
                    // A null message means nothing arrived within the ten-minute wait.
                    string msg = helper.RecvMsgWithTimeout(DepInstallerMsgTimeout) ?? throw new TimeoutException("the installer helper stopped answering");
                    // Messages that do not name a DepInstallerEventType are logged and skipped,
                    // and the loop waits for the next one.
                    if (!Enum.TryParse(msg, out DepInstallerEventType installerEvent))
                    {
                        Logger.WarnMessage($"unknown installer message: {msg}");
                        continue;
                    }
                    Logger.InfoMessage($"Dependency installer: {installerEvent}");
                    switch (installerEvent)
                    {
                        case DepInstallerEventType.FailedPkgInstall:
                            // Failures are collected and reported only when the helper finishes.
                            errors.Add("A dependency failed to install.");
                            break;
                        case DepInstallerEventType.Finished:
                        case DepInstallerEventType.FinishedNeedsReboot:
                            bool needsReboot = installerEvent == DepInstallerEventType.FinishedNeedsReboot;
                            // A single failed package makes the whole run a failure, and no
                            // feature is announced.
                            if (errors.Count > 0)
                            {
                                Dispatcher.Invoke(() => InstallationFailed(errors, needsReboot));
                                return;
                            }
                            // Every requested dependency is announced as a new feature.
                            deps.ForEach(dep => LiquidSettings.OnNewFeatureAvailable(dep.Id));
                            Dispatcher.Invoke(() => InstallationSucceeded(needsReboot));
                            return;
                        case DepInstallerEventType.UserCancelled:
                            Dispatcher.Invoke(InstallationSkipped);
                            return;
                        case DepInstallerEventType.FailedToConnectToHelper:
                            // Caught below like any other IO failure and reported without a reboot
                            // request.
                            throw new IOException("the helper could not ask for administrator rights");
                    }
                }
            }
            catch (Exception error) when (error is LiquidException || error is IOException || error is TimeoutException)
            {
                Logger.ErrorMessage($"dependency installation failed: {error.Message}");
                // Appended after any package failures already collected, so the user sees all of
                // them.
                errors.Add(error.Message);
                Dispatcher.Invoke(() => InstallationFailed(errors, false));
            }
        }

        /// <summary>
        /// Runs the engine's Luna device setup and feeds its events to the device setup page.
        /// </summary>
        public override void LunaDeviceSetupRequested(object sender, EventArgs e)
        {
            var controller = new LunaDeviceSetupController();
            // Setup events are marshalled onto the UI thread before they reach the page, which may
            // be null by then.
            controller.UpdateEvent += (_, update) => Dispatcher.Invoke(() =>
            {
                switch (update.EventType)
                {
                    case liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Progress:
                        LunaDeviceSetupPage?.OnProgress(update.Progress);
                        break;
                    case liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Complete:
                        LunaDeviceSetupPage?.OnComplete();
                        break;
                    case liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Failed:
                        LunaDeviceSetupPage?.OnFailed(update.FailureMsg);
                        break;
                }
            });
            try
            {
                // Only a faulted task reaches the page, with the message of its first inner
                // exception.
                controller.Start(Server).ContinueWith(task =>
                    Dispatcher.Invoke(() => LunaDeviceSetupPage?.OnFailed(task.Exception!.InnerException!.Message)),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (LiquidException error)
            {
                // Catches failures thrown synchronously by Start; this runs on the calling thread
                // without the Dispatcher.
                LunaDeviceSetupPage?.OnFailed(error.Message);
            }
        }
    }
}
