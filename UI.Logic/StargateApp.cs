/*
 * Drives a WPF tray application through two phases: a boarding flow of setup pages, then a
 * connected UI that shows either the Stargate selection window or the Luna device window.
 * InitBoarding builds the pages, starts a network-polling timer and hooks plug events.
 * InitConnectedUI stops the timer, picks a window from the plug state and project, and swaps the
 * event subscriptions over to the connected-time handlers. After that, StateSync events for
 * monitor index, plug state and frame changes move the app between the Stargate and Luna windows,
 * and two flags coordinate the order in which those events arrive. Each auxiliary window is kept
 * as a single instance that is nulled on close, while derived classes supply platform data,
 * calculations and crash hooks through abstract members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Timers;
using System.Windows;
using UI.Interfaces;
using UI.Boarding;
using UI.Boarding.DeviceSetup;
using UI.Boarding.DepsInstallation;
using static UI.Controls.AppMenu;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;

namespace UI.Logic;

/// <summary>
/// Settings, StateSync and SysTrayCtrl are dereferenced without null checks on the boarding and
/// connected-UI paths, so they must be set before either path starts.
/// </summary>
public abstract class StargateApp : System.Windows.Application
{
    public abstract BundleID BundleID { get; }

	/// <summary>
	/// Counts polls in which GetMainNetworkIp returned null; once it reaches three,
	/// NetworkTimer_Elapsed stops asking for the IP. Nothing in this class resets it.
	/// </summary>
	protected uint GetIpFailureCount;

	/// <summary>
	/// Reads the version of the entry assembly, the executable that started the process, which need
	/// not be the assembly declaring this class.
	/// </summary>
	public static System.Version GetVersion() =>
		System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version!;

	protected abstract void InitUI();
	public abstract ProjectIdentity ProjectId { get; }
	public abstract bool UseLunaStyleBoarding { get; }
	public abstract bool AllowsStargateUI { get; }
    protected abstract ClientInfo ClientInfo { get; }
	protected abstract List<Monitor> GetMonitors();
	protected abstract string GetConnectedNetwork();
	protected abstract IStargateCalcs GetStargateCalculator(Size referenceSize);
	protected abstract void OnSelectionUpdated(object sender, Rect selection);
	protected abstract void OnMonitorUpdated(object sender, Monitor monitor);
	protected abstract void SendSystemReport();
	protected abstract Task<int?> RetinaPerformance();
	protected abstract Task<string?> DiagnosticReport(CancellationToken cancellationToken);
	public abstract Task CheckForUpdates();
	protected abstract List<Dependency> GetMissingDeps();
	protected abstract void SetConnectivityEnabled(bool enabled);
	public abstract void BoardingReachedDiscovery(object sender, EventArgs e);
	public abstract void DependencyInstallationRequested(object sender, EventArgs e);
	public abstract void LunaDeviceSetupRequested(object sender, EventArgs e);
	public abstract void CrashLiquid();
	public abstract void CrashLiquidBridgeException();
	public abstract void CrashClient();

    public Version Version { get; }

	protected ISettings Settings { get; set; }

	public virtual IStateSync StateSync { get; }
	protected AccessoriesWarehouseCtrl WarehouseCtrl { get; set; }

	/// <summary>
	/// Retina results at or above this frame rate count as supported: 50 passes, 49 fails.
	/// </summary>
	public static int RetinaMinFPSSupported { get; } = 50;
	private System.Timers.Timer NetworkTimer { get; set; }
	/// <summary>
	/// Milliseconds between network polls during boarding, so one poll every 3 s.
	/// </summary>
	private double CheckNetworkInterval { get; } = 3000;
	protected BoardingController BoardingCtrl { get; set; }
	protected ManualWiFiPage ManualWiFiPage { get; set; }
	protected DiscoveryPage DiscoveryPage { get; set; }
	protected DepsInstallationPage DepsInstallationPage { get; set; }
	/// <summary>
	/// Set by the first InitBoarding; DefaultBoardingPages offers the dependency page only while
	/// this is still false.
	/// </summary>
	private bool HasShownBoarding { get; set; }
	/// <summary>
	/// Guards ConnectedUIFirstShown so that it fires at most once per process.
	/// </summary>
	private bool HasShownConnectedUI { get; set; }
	protected UI.Luna.PlugPage LunaBoardingPlugPage { get; private set; }
	protected LunaDeviceSetupPage LunaDeviceSetupPage { get; private set; }

	public event EventHandler? ConnectedUIFirstShown;

	protected State State { get; set; }
	public StarGateController StargateCtrl { get; protected set; }
	protected UI.Luna.LunaWindow LunaWindow { get; private set; }

	protected SysTrayController SysTrayCtrl { get; set; }

	protected AboutWindow AboutWindow { get; private set; }
	protected FeedbackWindow FeedbackWindow { get; private set; }

	protected PrefsWindow PrefsWindow { get; private set; }

	protected VitalsWindow VitalsWindow { get; private set; }

	protected Window RetinaTestWindow { get; private set; }
	
	protected Window DiagnosticReportWindow { get; private set; }

	protected bool IsBoarding { get; set; }
	/// <summary>
	/// True whenever the connected UI is up, whether that is the Stargate or the Luna window;
	/// InitBoarding reads it to decide whether to tear that UI down.
	/// </summary>
	protected bool ShowingStargate { get; set; }
	/// <summary>
	/// Set when an unplug should switch to Stargate but the Luna window has a configured monitor;
	/// the next non-negative monitor index completes the switch.
	/// </summary>
	private bool PendingShowStargate { get; set; }

	/// <summary>
	/// Set when a monitor index change has already switched from Luna to Stargate, so the unplug
	/// event that follows is swallowed once.
	/// </summary>
	private bool SynchronousLunaToStudioHandled { get; set; }

	protected bool ShowingIncompatibleNetProtocol { get; set; }

	protected virtual IPAddress GetMainNetworkIp() => new IPAddress(new byte[] { 0, 0, 0, 0 });

    protected StargateApp()
	{
		Version = GetVersion();
		// InitUI runs inside the base constructor, before any derived constructor body, so it
		// cannot rely on state that such a body sets.
		InitUI();

		// Ctrl+Shift+D on any of the app's windows reveals the tray's Debug menu.
		var wantsDebug = new System.Windows.Input.RoutedCommand();
		// Class bindings apply to every Window instance, including windows created later.
		System.Windows.Input.CommandManager.RegisterClassCommandBinding(typeof(Window), new System.Windows.Input.CommandBinding(wantsDebug, User_WantsDebug));
		System.Windows.Input.CommandManager.RegisterClassInputBinding(typeof(Window), new System.Windows.Input.KeyBinding(wantsDebug, System.Windows.Input.Key.D, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift));
	}

	/// <summary>
	/// Runs after base handling. The calls are null-conditional because the timer and controllers
	/// may never have been created, or the timer may already have been cleared by InitConnectedUI.
	/// </summary>
	protected override void
	OnExit(ExitEventArgs e)
	{
		base.OnExit(e);

		NetworkTimer?.Stop();
		NetworkTimer?.Dispose();

		WarehouseCtrl?.Dispose();
		SysTrayCtrl?.Dispose();
	}

	/// <summary>
	/// Losing app focus only schedules dismissal, and OnActivated cancels it, so switching back in
	/// time keeps the Stargate UI.
	/// </summary>
	protected override void
	OnDeactivated(EventArgs e)
	{
		base.OnDeactivated(e);
		StargateCtrl?.ScheduleUIDismissal();
	}

	protected override void
	OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		StargateCtrl?.CancelUIDismissal();
	}

	protected void
	OnWokenUp(object sender, EventArgs e)
	{
		Activate();
	}

	/// <summary>
	/// Shutdown is marshalled to the dispatcher, and Invoke blocks the raising thread until it
	/// completes.
	/// </summary>
	protected void
	OnInstructedToShutDown(object sender, EventArgs e)
	{
		Dispatcher.Invoke(() => Shutdown());
	}

	/// <summary>
	/// Brings forward whichever UI is current, in priority order: the boarding window, then
	/// Stargate, then the Luna window if one exists.
	/// </summary>
	public void
	Activate() =>
		Dispatcher.Invoke(() =>
		{
			if (IsBoarding)
				BoardingCtrl.UI.Activate();
			else if (StargateCtrl != null)
				StargateCtrl.Show();
			else
				LunaWindow?.Activate();
		});

	/// <summary>
	/// Runs either at startup or later to re-enter boarding from the connected UI. In the second
	/// case it closes the connected window and undoes the subscriptions InitConnectedUI added, then
	/// starts boarding again.
	/// </summary>
	protected void
	InitBoarding()
	{
		// System.Timers raises Elapsed on a thread-pool thread, so NetworkTimer_Elapsed marshals
		// to the dispatcher itself.
		NetworkTimer = new System.Timers.Timer(CheckNetworkInterval)
		{
			Enabled = true,
			AutoReset = true
		};
		NetworkTimer.Elapsed += NetworkTimer_Elapsed;
		NetworkTimer.Start();

		Dispatcher.Invoke(() =>
		{
			// MARK: ManualWiFiPage Setup
			ManualWiFiPage = new ManualWiFiPage(Settings);
			ManualWiFiPage.SetIpInfo(GetMainNetworkIp());

			// MARK: BoardingController Setup
			var boardingPages = DefaultBoardingPages();

			BoardingCtrl = new BoardingController(
								ProjectId,
								WarehouseCtrl,
								boardingPages,
								ManualWiFiPage);

			BoardingCtrl.HasReachedDiscovery += BoardingReachedDiscovery;
			BoardingCtrl.UI.WantsInteraction += User_WantsInteraction;
			BoardingCtrl.PageChanged += BoardingCtrl_PageChanged;

			// Captured before the teardown below clears the flag; it decides whether Prefs stays
			// enabled in the boarding menu.
			var wasShowingStargate = ShowingStargate;

			if (ShowingStargate) {
				if (AllowsStargateUI) {
					// InitConnectedUI adds these two handlers only for Stargate-capable apps, so
					// their removal mirrors the same condition.
					StateSync.MonitorIdxUpdated -= StateSync_StargateMonitorIdxUpdated;
					StateSync.Plugged -= StudioLuna_Plugged;
				}

				if (StargateCtrl != null)
					CloseStargate();
				else if (LunaWindow != null)
					CloseLunaWindow();

				ShowingStargate = false;
				SysTrayCtrl.StargateEnabled = false;
			}

			IsBoarding = true;
			HasShownBoarding = true;

			BoardingCtrl.Start();

			// Persist enablement past shutdown of StarGateWindow
			BoardingCtrl.UI.AppMenu.PrefsEnabled = wasShowingStargate;

			// Luna-only apps watch plug and replug state during boarding so they can return to the
			// plug page; InitConnectedUI removes these handlers.
			if (!AllowsStargateUI) {
				StateSync.Plugged += Luna_Plugged;
				StateSync.ShouldReplugChanged += Luna_ShouldReplug;
			}
		});
	}

	/// <summary>
	/// Switches to the connected UI, either at startup or at the end of boarding. initialState only
	/// matters on the Stargate path; the Luna window ignores it.
	/// </summary>
	protected void
	InitConnectedUI(InitialState? initialState)
	{
		// if we need to show boarding after it was dismissed,
		// still need to clean up NetworkTimer
		if (NetworkTimer != null) {
			NetworkTimer.Stop();
			NetworkTimer.Close();
			NetworkTimer = null;
		}

		// Bridge
		Dispatcher.Invoke(() =>
		{
			// A plugged device, or a Luna project regardless of plug state, gets the device
			// window; otherwise the Stargate selection window is built.
			if (StateSync.IsPlugged || ProjectId == ProjectIdentity.Luna)
				ShowLunaWindow();
			else
				ShowStargate(initialState);

			SysTrayCtrl.StargateEnabled = true;
			SysTrayCtrl.ManualWiFiEnabled = false;

			// This runs only when leaving boarding. It installs the connected-time handlers,
			// removes the boarding-time ones and drops the boarding objects so that InitBoarding
			// can build fresh ones.
			if (IsBoarding) {
				if (AllowsStargateUI) {
					StateSync.MonitorIdxUpdated += StateSync_StargateMonitorIdxUpdated;
					StateSync.Plugged += StudioLuna_Plugged;
				} else {
					StateSync.Plugged -= Luna_Plugged;
					StateSync.ShouldReplugChanged -= Luna_ShouldReplug;

					// event handlers hook these objects in, so drop them if necessary
					LunaBoardingPlugPage.UnsubscribeFromLuna();

					LunaBoardingPlugPage = null;
					LunaDeviceSetupPage = null;
				}

				// Cleanup
				BoardingCtrl.Stop();
				IsBoarding = false;

				// Marks setup as done, so the next DefaultBoardingPages builds the shorter boarded
				// page list.
				Settings.Boarded = true;

				DiscoveryPage = null;
				ManualWiFiPage = null;
				BoardingCtrl = null;
			}
		});

		if (!HasShownConnectedUI) {
			HasShownConnectedUI = true;
			ConnectedUIFirstShown?.Invoke(this, EventArgs.Empty);
		}

		ShowingStargate = true;
	}

	/// <summary>
	/// Rebuilds on the monitor the current State already holds, which requires ShowStargate to have
	/// run.
	/// </summary>
	private void
	StateSync_StargateNeedsRefresh(object sender, EventArgs e)
	{
		var monitorId = State.Monitor.Index;
		RebuildStargateUI(monitorId);
	}

	/// <summary>
	/// Negative indices are ignored. A pending unplug switch is handled first. Next, a Luna window
	/// configured for another monitor switches to Stargate and arms SynchronousLunaToStudioHandled.
	/// Otherwise an open Stargate moves only if the index changed. Example: with Luna configured
	/// for 1, index 2 triggers a switch, while index 1 does nothing.
	/// </summary>
	private void
	StateSync_StargateMonitorIdxUpdated(
		object sender, int newMonitorIdx)
	{
		if (newMonitorIdx >= 0)
		{
			if (PendingShowStargate) {
				SwitchFromLunaToStargate();
			} else if (LunaWindow?.ConfiguredMonitorIdx is not null &&
                LunaWindow.ConfiguredMonitorIdx != newMonitorIdx) {

				SynchronousLunaToStudioHandled = true;
                SwitchFromLunaToStargate();
            } else if (StargateCtrl != null && State.Monitor.Index != newMonitorIdx) {
				RebuildStargateUI((uint)newMonitorIdx);
			}
		}
	}

    private void SwitchFromLunaToStargate() {
        PendingShowStargate = false;

        // Stargate is shown before the Luna window closes, so a connected window exists throughout
        // the switch.
        Dispatcher.Invoke(() =>
        {
            ShowStargate(null);
            CloseLunaWindow();
        });
    }

    /// <summary>
    /// The index is a position in the GetMonitors list, and every other monitor is passed as the
    /// remaining set: with three monitors and index 1, monitors 0 and 2 are the others.
    /// </summary>
    private void RebuildStargateUI(uint selectedMonitorIdx)
	{
		var monitors = GetMonitors();
		var selectedMonitor = monitors[(int)selectedMonitorIdx];

		Dispatcher.Invoke(() =>
		{
			StargateCtrl.Reset(selectedMonitor,
							   monitors.Where((_, idx) => idx != selectedMonitorIdx));
			StargateCtrl.StarGateWindow.WantsInteraction += User_WantsInteraction;

			// The selection is re-derived from StateSync in the WPF units of the rebuilt window.
			State.Selection = StateSync.Selection.ToWPFUnits(
				StargateCtrl.StarGateWindow);
		});
	}

	/// <summary>
	/// Comparing on the event thread avoids a dispatcher round trip when nothing changed. The null
	/// check covers Stargate having been closed by the time the invoke runs.
	/// </summary>
	private void
	StateSync_StargateFrameUpdated(object sender, Rect newSelection)
	{
		if (State.Selection != newSelection)
		{
			Dispatcher.Invoke(() =>
			{
				var starGateWindow = StargateCtrl?.StarGateWindow;

				if (starGateWindow != null)
				{
					var wpfSelection = newSelection.ToWPFUnits(starGateWindow);
					State.Selection = wpfSelection;
				}
			});
		}
	}

	/// <summary>
	/// Boarding-time handler for Luna-only apps. Plugging in clears replug mode. An unplug outside
	/// replug mode sends the user back to the plug page, while an unplug during replug mode is left
	/// alone.
	/// </summary>
	private void Luna_Plugged(object sender, bool plugged)
	{
		if (plugged)
			LunaBoardingPlugPage.ReplugMode = false;
		else
			if (!LunaBoardingPlugPage.ReplugMode)
				GoBackToPlugPage();
	}

	/// <summary>
	/// Connected-time handler for Stargate-capable apps, where plugging in always moves to the Luna
	/// window. On unplug, the handler consumes the flag set by the monitor-index handler, or
	/// switches at once when the Luna window has no configured monitor, or else waits via
	/// PendingShowStargate. With no Luna window, an unplug does nothing.
	/// </summary>
	private void
	StudioLuna_Plugged(object sender, bool plugged)
	{
		if (plugged) {
			// A switch still waiting for a monitor index is dropped: the device window stays.
			PendingShowStargate = false;
			Dispatcher.Invoke(() => {
				ShowLunaWindow();
				if (StargateCtrl != null)
					CloseStargate();
			});

			return;
		}

		if (SynchronousLunaToStudioHandled) {
			SynchronousLunaToStudioHandled = false;

			return;
		}

		if (LunaWindow != null) {
			if (!LunaWindow.ConfiguredMonitorIdx.HasValue)
				SwitchFromLunaToStargate();
			else
				PendingShowStargate = true;
		}
	}

	private void
	Luna_ShouldReplug(object sender, bool shouldReplug)
	{
		// Entering replug mode first makes the unplug that follows a no-op in Luna_Plugged.
		if (shouldReplug) {
			LunaBoardingPlugPage.ReplugMode = true;
			GoBackToPlugPage();
		}
	}

	/// <summary>
	/// Resets boarding to the plug page's position in the current page list.
	/// </summary>
	private void GoBackToPlugPage() {
		Dispatcher.Invoke(
			() => BoardingCtrl.Reset(BoardingCtrl.Pages.IndexOf(LunaBoardingPlugPage))
		);
	}

	/// <summary>
	/// The tray offers manual WiFi on every boarding page except the Luna plug page.
	/// </summary>
	private void
	BoardingCtrl_PageChanged(object sender, EventArgs e)
	{
		var currentPageIsPlugPage =
			BoardingCtrl?.CurrentPage is UI.Luna.PlugPage;

		SysTrayCtrl.ManualWiFiEnabled = !currentPageIsPlugPage;
	}

	/// <summary>
	/// Declared async void so it can serve as an event handler; the update check is the only
	/// awaited case, and an exception from it is raised on the dispatcher. ManualWiFi dereferences
	/// BoardingCtrl, so it needs boarding to be active.
	/// </summary>
	public async void
	User_WantsInteraction(object sender, DesiredInteraction e)
	{
		switch (e)
		{
			case DesiredInteraction.About:
				ShowAboutWindow();
				break;

			case DesiredInteraction.Prefs:
				ShowPrefsWindow();
				break;

			case DesiredInteraction.UpdatesCheck:
				await CheckForUpdates();
				break;

			case DesiredInteraction.ManualWiFi:
				BoardingCtrl.MoveToManualWiFi(this, EventArgs.Empty);
				break;

			case DesiredInteraction.Vitals:
				ShowVitalsWindow();
				break;

			case DesiredInteraction.Logs:
				RevealLogFiles();
				break;

			case DesiredInteraction.DepsCheck:
				CheckForMissingDeps();
				break;
			
			case DesiredInteraction.RetinaTest:
				ShowRetinaTestWindow();
				break;

			case DesiredInteraction.DiagnosticReport:
				ShowDiagnosticReportWindow();
				break;

			case DesiredInteraction.Feedback:
				ShowFeedbackWindow();
				break;
		}
	}

	private Window? MissingDepsWindow { get; set; }
	protected List<Dependency>? MissingDeps { get; set; }

	/// <summary>
	/// Shows a single-instance, modal dependency check window. Connectivity is off for its duration
	/// and restored on close; while the dialog is open, a repeated request only restores or focuses
	/// it.
	/// </summary>
	private void
	CheckForMissingDeps()
	{
		if (MissingDepsWindow == null)
		{
			var spinnerPage = new SpinnerPage("Checking for missing dependencies...");

			MissingDepsWindow = new AstroWindow
			{
				Title = "Check for missing dependencies",
				Content = spinnerPage,
				Topmost = true,
				Width = 920,
				Height = 550,
				Background = (Brush)Resources["UI.Boarding.BackgroundMaterial"],
				WarehouseCtrl = WarehouseCtrl
			};

			MissingDepsWindow.Closed += OnMissingDepsWindowClosed;
			((AstroWindow)MissingDepsWindow).WantsInteraction += User_WantsInteraction;

			// The check starts once the spinner is on screen and runs off the UI thread. Its
			// result lands in MissingDeps, which DefaultBoardingPages also reads.
			spinnerPage.Loaded += async (_, _) => {
				await Task.Run(() =>
				{
					// Clients need to be logged out to update test-hook network interfaces
					SetConnectivityEnabled(false);

                    MissingDeps = GetMissingDeps();
				});

				// A non-empty list shows the installer page, which closes the window when the user
				// moves forward; an empty list shows a success page.
				if (MissingDeps.Count > 0)
				{
					DepsInstallationPage = new DepsInstallationPage(BundleID, Settings, MissingDeps);
					DepsInstallationPage.InstallationRequested += DependencyInstallationRequested;
					DepsInstallationPage.WantsToGoForward += (_, _) =>  MissingDepsWindow.Close();
					MissingDepsWindow.Background = (Brush)Resources["UI.Boarding.BackgroundMaterial"];

					MissingDepsWindow.Content = DepsInstallationPage;
				}
				else
				{
					MissingDepsWindow.Content = new SimpleSuccessPage("All dependencies are met!");
				}
			};

			MissingDepsWindow.ShowDialog();
		}
		else
		{
			if (MissingDepsWindow.WindowState == WindowState.Minimized)
				MissingDepsWindow.WindowState = WindowState.Normal;
			else
				MissingDepsWindow.Activate();
		}
	}

	/// <summary>
	/// Notifies derived classes, re-enables connectivity, then releases the window so the next
	/// request creates a new one.
	/// </summary>
	private void
	OnMissingDepsWindowClosed(object sender, EventArgs e)
	{
		DependencyInstallationFinished();
		SetConnectivityEnabled(true);

		MissingDepsWindow.Closed -= OnMissingDepsWindowClosed;
		MissingDepsWindow = null;
	}

	private void User_WantsDebug(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) =>
		SysTrayCtrl.ShowDebugMenu();

	/// <summary>
	/// Invoke blocks until the modal alert closes, so the flag stays true for as long as the dialog
	/// is up.
	/// </summary>
	protected void
	ShowNetProtocolAlert()
	{
		ShowingIncompatibleNetProtocol = true;

		Dispatcher.Invoke(() => new NetProtocolAlert().ShowDialog());

		ShowingIncompatibleNetProtocol = false;
	}

	/// <summary>
	/// Creates and shows the window when absent, otherwise restores it if minimized or focuses it;
	/// the Closed handler clears the reference so the next request builds a new one.
	/// </summary>
	public void
	ShowAboutWindow()
	{
		if (AboutWindow == null)
		{
			AboutWindow = new AboutWindow(Version);

			AboutWindow.Closed += AboutWindow_Closed;
			AboutWindow.Show();
		}
		else
		{
			if (AboutWindow.WindowState == WindowState.Minimized)
				AboutWindow.WindowState = WindowState.Normal;
			else
				AboutWindow.Activate();
		}
	}

	private void AboutWindow_Closed(object sender, EventArgs e) =>
		AboutWindow = null;

	/// <summary>
	/// Unlike About and Vitals, a minimized feedback window is only activated, not restored.
	/// </summary>
	public void
	ShowFeedbackWindow()
	{
		if (FeedbackWindow == null)
		{
			FeedbackWindow = new FeedbackWindow();

			FeedbackWindow.Closed += FeedbackWindow_Closed;
			FeedbackWindow.Show();
		}
		else
		{
			FeedbackWindow.Activate();
		}
	}

	public void
	FeedbackWindow_Closed(object sender, EventArgs e) =>
		FeedbackWindow = null;

	public void
	ShowPrefsWindow()
	{
		if (PrefsWindow == null)
		{
			PrefsWindow = new PrefsWindow(Settings, StateSync, ProjectId);

			PrefsWindow.Closed += PrefsWindow_Closed;
			PrefsWindow.Show();
		}
		else
		{
			PrefsWindow.Activate();
		}
	}

	private void
	PrefsWindow_Closed(object sender, EventArgs e) =>
		PrefsWindow = null;

	public void
	ShowVitalsWindow()
	{
		if (VitalsWindow == null)
		{
			VitalsWindow = new VitalsWindow();

			VitalsWindow.Closed += VitalsWindow_Closed;
			VitalsWindow.Show();
		}
		else
		{
			if (VitalsWindow.WindowState == WindowState.Minimized)
				VitalsWindow.WindowState = WindowState.Normal;
			else
				VitalsWindow.Activate();
		}
	}

	private void
	VitalsWindow_Closed(object sender, EventArgs e) =>
		VitalsWindow = null;

	/// <summary>
	/// Builds a fresh State sized to the client display and a new controller. Without an initial
	/// state, the monitor comes from StateSync with negative values clamped, so -1 becomes 0. The
	/// index must fall within the GetMonitors list, and CloseStargate removes the StateSync
	/// subscriptions made here.
	/// </summary>
	private void
	ShowStargate(InitialState? initState)
	{
		var displaySize = ClientInfo.DisplaySize;
		State = new State(displaySize);

		var monitors = GetMonitors();

		uint selectedMonitorIdx;
		Rect selection;

		if (initState != null) {
			selectedMonitorIdx = initState.MonitorId;
			selection = initState.Selection;
		} else {
			var stateSyncMonitorIdx = StateSync.SelectedMonitorIdx;
			selectedMonitorIdx = (uint)(stateSyncMonitorIdx < 0 ? 0 : stateSyncMonitorIdx);
			selection = StateSync.Selection;
		}

		var selectedMonitor = monitors[(int)selectedMonitorIdx];

		StargateCtrl = new StarGateController(
			State,
			GetStargateCalculator(displaySize),
			Settings,
			WarehouseCtrl,
			selectedMonitor,
			monitors.Where((_, idx) => idx != selectedMonitorIdx));

		StargateCtrl.StarGateWindow.WantsInteraction += User_WantsInteraction;

		// Converts the selection against the new window into WPF units before State starts.
		State.Init(selection.ToWPFUnits(StargateCtrl.StarGateWindow));

		StateSync.NeedsRefresh += StateSync_StargateNeedsRefresh;
		StateSync.FrameUpdated += StateSync_StargateFrameUpdated;

		// These hooks belong to this State instance, which the next ShowStargate replaces.
		State.SelectionUpdated += OnSelectionUpdated;
		State.MonitorUpdated += OnMonitorUpdated;
	}

	private void
	CloseStargate()
	{
		// Unsubscribes before closing so that no refresh or frame event reaches a nulled
		// controller.
		StateSync.NeedsRefresh -= StateSync_StargateNeedsRefresh;
		StateSync.FrameUpdated -= StateSync_StargateFrameUpdated;

		StargateCtrl.Close();
		StargateCtrl = null;
	}

	/// <summary>
	/// Reuses an open Luna window or builds one; LunaWindow_Closed clears the reference when the
	/// window closes.
	/// </summary>
	private void ShowLunaWindow()
	{
		if (LunaWindow == null) {
			LunaWindow = new UI.Luna.LunaWindow(ProjectId, Settings, StateSync);

			LunaWindow.WarehouseCtrl = WarehouseCtrl;
			LunaWindow.Closed += LunaWindow_Closed;
			LunaWindow.WantsInteraction += User_WantsInteraction;
			LunaWindow.Show();
		}
		else
		{
			LunaWindow.Activate();
		}
	}

	private void
	CloseLunaWindow()
	{
		LunaWindow.Close();
		LunaWindow = null;
	}

	/// <summary>
	/// Prefers the Stargate window's menu and falls back to the Luna window's, so one of the two
	/// must be open.
	/// </summary>
	protected void
	SetPeerName(string name)
	{
		var appMenu = StargateCtrl?.StarGateWindow?.AppMenu ??
					  LunaWindow.AppMenu;

		appMenu.PeerName = name;
	}

	private void LunaWindow_Closed(object sender, EventArgs e) =>
		LunaWindow = null;

	/// <summary>
	/// Shared shell for the Retina test and diagnostic report windows: centred, topmost and
	/// fixed-size.
	/// </summary>
	private static Window
	BuildProgressWindow(string title, Page content, double width = 400, double height = 300) =>
		new Window
		{
			Title = title,
			WindowStartupLocation = WindowStartupLocation.CenterScreen,
			Topmost = true,
			Width = width,
			Height = height,
			Content = content,
			ResizeMode = ResizeMode.NoResize
		};

	public void
	ShowRetinaTestWindow()
	{
		if (RetinaTestWindow == null)
		{
			var spinnerPage = new SpinnerPage("Testing Retina performance...");
			RetinaTestWindow = BuildProgressWindow("Retina performance test", spinnerPage, width:400);

			RetinaTestWindow.Closed += RetinaTestWindow_Closed;

			// The test starts once the spinner is visible, and closing the dialog during the await
			// clears RetinaTestWindow, hence the null check. A null fps shows a failure page;
			// otherwise results show a pass when fps is at least 50.
			spinnerPage.Loaded += async (object sender, RoutedEventArgs args) => {
				var fps = await RetinaPerformance();

				if (RetinaTestWindow != null) {
					RetinaTestWindow.Content = fps != null
						? new UI.RetinaProfiler.ResultsPage(fps.Value,
															(fps.Value >= RetinaMinFPSSupported))
						: new FailurePage(BundleID, "retina test");
				}
			};

			RetinaTestWindow.ShowDialog();
		}
		else
		{
			RetinaTestWindow.Activate();
		}
	}

	private void
	RetinaTestWindow_Closed(object sender, EventArgs e) =>
		RetinaTestWindow = null;

	public void
	ShowDiagnosticReportWindow()
	{
		if (DiagnosticReportWindow == null)
		{
			var spinnerPage = new SpinnerPage("Generating diagnostic report...");

			// Closing the window while the spinner is still shown cancels the report; once a
			// result page is up, closing no longer cancels anything.
			var cancelToken = new CancellationTokenSource();

			DiagnosticReportWindow = BuildProgressWindow("Diagnostic report generator", spinnerPage, width:400);
			DiagnosticReportWindow.Closed += (object sender, EventArgs e) =>
			{
				if (DiagnosticReportWindow.Content is SpinnerPage)
					cancelToken.Cancel();

				DiagnosticReportWindow = null;
			};

			spinnerPage.Loaded += async (object sender, RoutedEventArgs args) => {
				var reportPath = await DiagnosticReport(cancelToken.Token);

				if (DiagnosticReportWindow != null) {

					// If user closed the Diagnostic Report window and started a new one, don't show new results
					DiagnosticReportWindow.Content = reportPath is not null
						? new UI.ReportGenerator.ResultsPage(BundleID, reportPath)
						: new FailurePage(BundleID, "diagnostic report");
				}
			};

			DiagnosticReportWindow.ShowDialog();
		}
		else
		{
			DiagnosticReportWindow.Activate();
		}
	}

	public void
	RevealLogFiles() {
		// Opens Explorer on the bundle's local app data folder.
		var logsPath = Storage.LocalAppDataFolder(BundleID);
		Process.Start("explorer.exe", logsPath);
	}

	/// <summary>
	/// Boarded Luna-style pages run plug, discovery, connect, and boarded non-Luna pages run
	/// discovery, connect. First-run Luna-style pages run small setup, plug, device setup, get app,
	/// connect. First-run non-Luna pages run quote, setup, Retina test, get app, connect.
	/// </summary>
	protected List<BoardingPage>
	DefaultBoardingPages()
	{
		var pages = new List<UI.Interfaces.BoardingPage>();

		var boarded = Settings.Boarded;

		if (boarded) {
			DiscoveryPage = new UI.Boarding.DiscoveryPage(
				Settings,
				WarehouseCtrl);

			if (UseLunaStyleBoarding) {
				LunaBoardingPlugPage = new UI.Luna.PlugPage(StateSync);

					pages = new List<BoardingPage>
						{ LunaBoardingPlugPage };
				}

			pages.AddRange(
				new BoardingPage[] { DiscoveryPage, new ConnectPage() });
		} else {
			if (UseLunaStyleBoarding) {
				LunaBoardingPlugPage = new UI.Luna.PlugPage(StateSync);
				LunaDeviceSetupPage = new LunaDeviceSetupPage(StateSync);
				LunaDeviceSetupPage.ReadyToRun += LunaDeviceSetupRequested;

				pages = new List<BoardingPage>
				{ new SmallSetupPage(), LunaBoardingPlugPage, LunaDeviceSetupPage };
			} else {
				var retinaTestPage = new RetinaTestPage(BundleID);
				retinaTestPage.Loaded += async (sender, args) =>
					await TestAndSetRetinaSupport(retinaTestPage);

				pages = new List<BoardingPage>
					{ new QuotePage(), new SetupPage(), retinaTestPage };
			}

			pages.AddRange(
				new BoardingPage[] { new GetAppPage(), new ConnectPage() });
		}

		// Applies only on the first boarding of this process, and only when setup is unfinished or
		// boarded users opted into per-launch checks. MissingDeps must be set before that first
		// call; short-circuit evaluation skips it on later calls.
		if (!HasShownBoarding && MissingDeps.Count > 0)
		{
			if (!boarded || Settings.CheckDepsEveryLaunch)
			{
				DepsInstallationPage = new DepsInstallationPage(BundleID, Settings, MissingDeps);
				DepsInstallationPage.InstallationRequested += DependencyInstallationRequested;

				// Index 0 puts the installer before everything for boarded users; 1 places it
				// after SmallSetupPage; 2 places it after QuotePage and SetupPage, before the
				// Retina test.
				var depsInstallIndex = boarded
					? 0
					: UseLunaStyleBoarding
						? 1
						: 2;

				pages.Insert(depsInstallIndex, DepsInstallationPage);
			}
		}

		return pages;
	}

	/// <summary>
	/// UseRetinaResolution becomes true only for a measured rate of at least 50: 60 gives true, 45
	/// gives false, and a failed test gives false.
	/// </summary>
	private async Task
	TestAndSetRetinaSupport(RetinaTestPage page)
	{
		var fps = await RetinaPerformance();
		bool success = false;

		if (fps != null)
		{
			var loadedFPS = fps.Value;
			success = loadedFPS >= RetinaMinFPSSupported;

			page.ShowResult(loadedFPS, success);
		}
		else
		{
			page.ShowFailure();
		}

		StateSync.UseRetinaResolution = success;
	}

	/// <summary>
	/// Hook called each time the dependency check window closes; empty by default.
	/// </summary>
	public virtual void DependencyInstallationFinished() { }

	/// <summary>
	/// This method and the next two forward installer results to the page if one exists; with no
	/// page, the result is dropped.
	/// </summary>
	protected void
	InstallationSucceeded(bool needsReboot)
	{
		if (DepsInstallationPage != null)
			DepsInstallationPage.OnInstallationSucceeded(needsReboot);
	}

	protected void
	InstallationFailed(List<string> errors, bool needsReboot)
	{
		if (DepsInstallationPage != null)
			DepsInstallationPage.OnInstallationFailed(errors, needsReboot);
	}

	protected void
	InstallationSkipped()
	{
		if (DepsInstallationPage != null) {
			DepsInstallationPage.OnInstallationSkipped();
		}
	}

    /// <summary>
    /// Runs every 3 s on a timer thread, and the network name refreshes on every tick. IP lookup
    /// stops after three null results; a non-null address updates the manual WiFi page and leaves
    /// the count unchanged.
    /// </summary>
    private void NetworkTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		try
		{
			Dispatcher.Invoke(() =>
			{
				DiscoveryPage?.UpdateNetworkName(GetConnectedNetwork());

				if (GetIpFailureCount >= 3u) return;

				var newIpAddress = GetMainNetworkIp();

				if (newIpAddress != null) {
					ManualWiFiPage?.SetIpInfo(newIpAddress);
					return;
				}

				GetIpFailureCount++;
			});
		}
		catch (TaskCanceledException)
		{
			/* no-op
				 Since we are disposing of the NetworkTimer in the event of a successful connection,
				 avoid throwing this as an unhandled exception since we are disposing
				 of the timer that created it. */
		}
	}

	/// <summary>
	/// Converts a rect from WPF device-independent units to device pixels using the visual's
	/// TransformToDevice matrix, so the visual must be attached to a presentation source. At 150%
	/// scaling, (10, 20, 100, 50) becomes (15, 30, 150, 75).
	/// </summary>
	public static Rect PhysicalResSelection(Rect selection, Visual visualRef) {
		Matrix m = PresentationSource.FromVisual(visualRef).CompositionTarget.TransformToDevice;
		return TransformedRect(selection, m);
	}

	/// <summary>
	/// The size is transformed as a Vector, so any translation in the matrix moves the corner but
	/// leaves width and height unaffected.
	/// </summary>
	private static Rect TransformedRect(Rect rect, Matrix transformMatrix) {
		var newTopLeft = transformMatrix.Transform(rect.TopLeft);
		var newSize = transformMatrix.Transform((Vector)rect.Size);

		return new Rect(newTopLeft.X, newTopLeft.Y, newSize.X, newSize.Y);
	}

	/// <summary>
	/// Throws on the calling thread every time; it is virtual so derived apps can replace it.
	/// </summary>
	public virtual void CrashGUI()
	{
		throw new Exception("GUI Crash Test");
	}
}
