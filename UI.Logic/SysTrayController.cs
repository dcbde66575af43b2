/*
 * Owns the Windows Forms notification-area icon and its context menu. Most items forward clicks to
 * StargateApp.User_WantsInteraction with a DesiredInteraction value. Others call the app's crash,
 * activation and selection-UI methods, or the state sync's mock methods. The constructor builds
 * and wires every item. Afterwards, PeerName, PrefsEnabled, ManualWiFiEnabled and StargateEnabled
 * only change the text, enabled state or visibility of existing items. Dispose releases the icon.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using static UI.Controls.AppMenu;
using UI.Interfaces;
using WF = System.Windows.Forms;

namespace UI.Logic;

public class SysTrayController : IDisposable
{
    StargateApp AppRef { get; set; }
    NotifyIcon SysTrayIcon { get; set; }
    ToolStripMenuItem ConnStateItem { get; set; }
    ToolStripMenuItem ShowStarGateItem { get; set; }
    ToolStripMenuItem ShowPrefsItem { get; set; }
    /// <summary>
    /// Assigned only in the constructor. The setters below toggle its visibility.
    /// </summary>
    ToolStripMenuItem ManualWiFiItem { get; init; }
    ToolStripMenuItem VitalsItem { get; set; }
    ToolStripSeparator VitalsGroupSeparator { get; init; }
    ToolStripSeparator DebugMenuSeparator { get; set; }
    ToolStripMenuItem DebugMenu { get; set; }

    /// <summary>
    /// These flags start false, and the constructor reads them before any setter runs, so items
    /// built from them start hidden or disabled.
    /// </summary>
    bool prefsEnabled;
    bool manualWiFiEnabled;
    bool stargateEnabled;
    public string PeerName {
        // Write-only. Passing null shows "Disconnected".
        set => ConnStateItem.Text = " Connection: " + (value ?? "Disconnected");
    }
    public bool PrefsEnabled
    {
        get => prefsEnabled; set
        {
            // Returns early when the value is unchanged. The other two flag setters always reapply
            // visibility.
            if (prefsEnabled == value) return;
            prefsEnabled = value;
            ShowPrefsItem.Enabled = prefsEnabled;
        }
    }
    public bool ManualWiFiEnabled
    {
        get => manualWiFiEnabled; set
        {
            manualWiFiEnabled = value;
            ManualWiFiItem.Visible = manualWiFiEnabled;
            // The separator after the WiFi and Vitals items is shown when either feature is on, so
            // the group never leaves a stray divider.
            VitalsGroupSeparator.Visible = ManualWiFiEnabled || StargateEnabled;
        }
    }
    public bool StargateEnabled
    {
        get => stargateEnabled; set
        {
            stargateEnabled = value;
            // The selection item also needs the app's AllowsStargateUI. The Vitals item depends on
            // the flag alone.
            ShowStarGateItem.Visible = stargateEnabled && AppRef.AllowsStargateUI;
            VitalsItem.Visible = stargateEnabled;
            VitalsGroupSeparator.Visible = ManualWiFiEnabled || StargateEnabled;
        }
    }

    public SysTrayController(StargateApp app)
    {
        AppRef = app;
        // Makes Forms event-handler exceptions propagate instead of showing the Forms error
        // dialog. It must run before any Forms control or window is created on the thread, because
        // the call is rejected after that.
        WF.Application.SetUnhandledExceptionMode(WF.UnhandledExceptionMode.ThrowException);

        ShowStarGateItem = new ToolStripMenuItem("Selection UI") { Visible = StargateEnabled };
        ShowStarGateItem.Click += ShowStarGateItem_Click;

        var mainGroup = new ToolStripMenuItem("Luna Controls") { Visible = false }; // Not yet needed
        // The title comes from the app's "UI.ProjectName" resource.
        var about = new ToolStripMenuItem($"About {AppRef.Resources["UI.ProjectName"]}");
        about.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.About);
        ConnStateItem = new ToolStripMenuItem(" Connection: Disconnected") { Enabled = false };
        ShowPrefsItem = new ToolStripMenuItem("Preferences") { Enabled = PrefsEnabled };
        ShowPrefsItem.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.Prefs);
        ManualWiFiItem = new ToolStripMenuItem("WiFi Manual Connect...") { Visible = ManualWiFiEnabled };
        ManualWiFiItem.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.ManualWiFi);
        VitalsItem = new ToolStripMenuItem("Network Vitals...") { Visible = StargateEnabled };
        VitalsItem.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.Vitals);
        // Also assigns DebugMenuSeparator and DebugMenu, which ShowDebugMenu depends on.
        var diagnostics = CreateDiagnosticsMenu();
        var feedback = new ToolStripMenuItem("Provide Feedback...");
        feedback.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.Feedback);
        var help = new ToolStripMenuItem("Get help...");
        help.Click += (sender, e) =>
        {
            // Asks explorer.exe to open the help URL, which hands it to the default browser. The
            // returned process is not kept.
            _ = Process.Start("explorer.exe", "https://help.vendor.example");
        };
        var quit = new ToolStripMenuItem("Exit");
        // Exit shuts down the WPF application, not a Forms message loop.
        quit.Click += (_, _) => System.Windows.Application.Current.Shutdown();

        var menu = new ContextMenuStrip();
        _ = menu.Items.Add(ShowStarGateItem);
        _ = menu.Items.Add(mainGroup);
        // This separator is not stored in a field, so later StargateEnabled changes leave it with
        // the visibility set here.
        _ = menu.Items.Add(new ToolStripSeparator() { Visible = StargateEnabled });
        _ = menu.Items.Add(about);
        _ = menu.Items.Add(ConnStateItem);
        _ = menu.Items.Add(new ToolStripSeparator());
        _ = menu.Items.Add(ShowPrefsItem);

        var checkForUpdates = new ToolStripMenuItem("Check for updates...");
        checkForUpdates.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.UpdatesCheck);
        _ = menu.Items.Add(checkForUpdates);

        _ = menu.Items.Add(new ToolStripSeparator());
        _ = menu.Items.Add(ManualWiFiItem);
        _ = menu.Items.Add(VitalsItem);
        // Created after its neighbors. Its starting visibility uses the same rule as the flag
        // setters.
        VitalsGroupSeparator = new ToolStripSeparator() { Visible = ManualWiFiEnabled || StargateEnabled };
        _ = menu.Items.Add(VitalsGroupSeparator);
        _ = menu.Items.Add(diagnostics);
        _ = menu.Items.Add(feedback);
        _ = menu.Items.Add(help);
        _ = menu.Items.Add(new ToolStripSeparator());

        // The property pattern checks both the type and AllowDebugActions in one test, so the
        // simulation menu appears only for an ILuna that allows debug actions.
        if (AppRef.StateSync is ILuna { AllowDebugActions: true })
        {
            _ = menu.Items.Add(CreateLunaSimMenu());
            _ = menu.Items.Add(new ToolStripSeparator());
        }

        _ = menu.Items.Add(quit);

        // Uses the running executable's own icon. ProcessPath is asserted non-null.
        var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;

        // Visible is set to true, so the icon appears as soon as construction finishes.
        SysTrayIcon = new NotifyIcon { ContextMenuStrip = menu, Icon = icon, Visible = true };
        SysTrayIcon.MouseClick += SysTrayIcon_MouseClick;
    }

    /// <summary>
    /// Shows both the separator and the Debug submenu. Nothing in this class hides them again.
    /// </summary>
    public void ShowDebugMenu() => DebugMenuSeparator.Visible = DebugMenu.Visible = true;

    ToolStripMenuItem CreateDiagnosticsMenu()
    {
        var group = new ToolStripMenuItem("Diagnostics");
        var logs = new ToolStripMenuItem("Reveal Log Files");
        logs.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.Logs);
        var checkDeps = new ToolStripMenuItem("Check for missing dependencies...");
        checkDeps.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.DepsCheck);
        var retinaTest = new ToolStripMenuItem("Retina performance test");
        retinaTest.Click += (_, _) => AppRef.User_WantsInteraction(this, DesiredInteraction.RetinaTest);
        var report = new ToolStripMenuItem("Generate diagnostic report");
        report.Click += (sender, e) => AppRef.User_WantsInteraction(this, DesiredInteraction.DiagnosticReport);

        DebugMenuSeparator = new ToolStripSeparator { Visible = false };
        DebugMenu = CreateDebugMenu();
        // Order: logs, separator, the three checks, then the hidden debug separator and Debug
        // submenu at the end.
        group.DropDownItems.AddRange(new ToolStripItem[] { logs, new ToolStripSeparator(), checkDeps, retinaTest, report, DebugMenuSeparator, DebugMenu });
        return group;
    }

    ToolStripMenuItem CreateLunaSimMenu()
    {
        var group = new ToolStripMenuItem("Luna Simulation");
        var plugLuna = new ToolStripMenuItem("Plug in Luna");
        // Each item calls the matching mock method on the app's state sync, and that method raises
        // the event the rest of the UI listens to.
        plugLuna.Click += (_, _) => AppRef.StateSync!.MockPlugged(plugged: true);
        var unplugLuna = new ToolStripMenuItem("Unplug Luna");
        unplugLuna.Click += (_, _) => AppRef.StateSync!.MockPlugged(plugged: false);
        var askReplug = new ToolStripMenuItem("Ask for re-plug");
        askReplug.Click += (_, _) => AppRef.StateSync!.MockShouldReplug(shouldReplug: true);
        var streamLuna = new ToolStripMenuItem("Stream Luna");
        streamLuna.Click += (_, _) => AppRef.StateSync!.MockStreamable(streamable: true);
        group.DropDownItems.AddRange(new[] { plugLuna, unplugLuna, askReplug, streamLuna });
        return group;
    }

    ToolStripMenuItem CreateDebugMenu()
    {
        // Hidden until ShowDebugMenu is called.
        var debugMenu = new ToolStripMenuItem("Debug") { Visible = false };
        var crashLiquid = new ToolStripMenuItem("Crash Liquid");
        crashLiquid.Click += CrashLiquid_Click;
        var crashLiquidBridgeEx = new ToolStripMenuItem("Crash LiquidBridge Exception");
        crashLiquidBridgeEx.Click += CrashLiquidBridgeEx_Click;
        var crashGUI = new ToolStripMenuItem("Crash GUI");
        crashGUI.Click += CrashGUI_Click;
        var crashClient = new ToolStripMenuItem("Crash Client");
        crashClient.Click += CrashClient_Click;
        debugMenu.DropDownItems.AddRange(new[] { crashLiquid, crashLiquidBridgeEx, crashGUI, crashClient });
        return debugMenu;
    }

    void CrashClient_Click(object? sender, EventArgs e) => AppRef.CrashClient();
    void CrashGUI_Click(object? sender, EventArgs e) => AppRef.CrashGUI();
    void CrashLiquidBridgeEx_Click(object? sender, EventArgs e) => AppRef.CrashLiquidBridgeException();
    void CrashLiquid_Click(object? sender, EventArgs e) => AppRef.CrashLiquid();

    void SysTrayIcon_MouseClick(object? sender, MouseEventArgs e)
    {
        // Only a left click activates the app. Other buttons are left to the NotifyIcon's context
        // menu.
        if (e.Button == MouseButtons.Left) AppRef.Activate();
    }

    void ShowStarGateItem_Click(object? sender, EventArgs e)
    {
        AppRef.StargateCtrl.Show();
    }

    #region IDisposable
    /// <summary>
    /// Makes Dispose idempotent: after the first call, later calls do nothing.
    /// </summary>
    bool disposedValue;

    public void Dispose()
    {
        if (!disposedValue)
        {
            SysTrayIcon.Dispose();
            disposedValue = true;
        }
    }
    #endregion
}
