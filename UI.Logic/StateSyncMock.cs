/*
 * Stands in for live device state with fixed or in-memory values. Settings are plain properties,
 * and ResetToSuggested sets a subset of them back to defaults. The Mock methods let the tray's
 * simulation menu drive plug, replug, setup-progress and streamable changes, and each of them
 * raises the matching event. Arrangement moves and the new-items calls also raise events. Monitor,
 * selection and frontmost-app values are constant.
 */
using UI.Interfaces;
using System.Windows;
using System.Runtime;

namespace UI.Logic;

public class StateSyncMock : IStateSync
{
    /// <summary>
    /// Only the connectivity, office, teleprompter, resolution, refresh-rate and EDID settings are
    /// reset. CursorRendering, UseRetinaResolution and the setup flags keep their current values.
    /// </summary>
    public void ResetToSuggested()
    {
        // Connectivity
        AllowedDataLinkType = AllowedDataLinkType.Automatic;

        // General
        OfficeMode = false;

        // Luna
        TeleprompterMode = false;
        MaxResolution = LunaMaxResolution.Off;
        MaxRefreshRate = LunaMaxRefreshRate.Off;
        DumpLunaEdid = false;
    }

    /// <summary>
    /// Each change builds a new instance with `with` and raises NewItemsInfoChanged with that
    /// instance, so handlers get the value current at the time of the call.
    /// </summary>
    public NewItemsInfo NewItemsInfo { get; set; } = new NewItemsInfo();
    public event EventHandler<NewItemsInfo>? NewItemsInfoChanged;
    /// <summary>
    /// Explicit interface implementation, so it can only be called through IAccessoriesWarehouse.
    /// Each call sets the same fixed NewItemsUrl and raises the event, even if the value is
    /// unchanged.
    /// </summary>
    void IAccessoriesWarehouse.PollNetwork()
    {
        NewItemsInfo = NewItemsInfo with { NewItemsUrl = "https://shop.vendor.example/collections/shop/products/compact-easel" };
        NewItemsInfoChanged?.Invoke(this, NewItemsInfo);
    }
    void IAccessoriesWarehouse.MarkNewItemsAsSeen()
    {
        // A null NewItemsUrl marks that nothing new is pending.
        NewItemsInfo = NewItemsInfo with { NewItemsUrl = null };
        NewItemsInfoChanged?.Invoke(this, NewItemsInfo);
    }

    public AllowedDataLinkType AllowedDataLinkType { get; set; } = AllowedDataLinkType.Automatic;
    public DataLinkType CurrentDataLinkType => DataLinkType.Ethernet;
    public SignalStrength SignalStrength => SignalStrength.Strong;
    public event EventHandler? LinkTypeOrStrengthChanged;

    public bool OfficeMode { get; set; } = false;

    public bool IsPlugged { get; private set; } = false;
    public bool IsStreamable { get; private set; } = false;

    /// <summary>
    /// SysTrayController adds its Luna Simulation menu only when the state sync object is an ILuna
    /// whose AllowDebugActions is true.
    /// </summary>
    public bool AllowDebugActions { get; private set; } = true;

    public bool IsRetinaRequested => false;

    public bool IsRetinaEnabled => false; // Currently not implementing mock retina support

    public LunaArrangement Arrangement { get; private set; } = LunaArrangement.Left;

    public float SetupProgress { get; private set; } = 0;

    public bool ShouldReplug { get; private set; } = false;

    public LunaUnitType UnitType => LunaUnitType.Normal;

    public bool InitDeviceSetupRun { get; set; } = false;
    public byte InitDeviceSetupFailedAttempts { get; set; } = 0;

    public bool TeleprompterMode { get; set; }
    public LunaMaxResolution MaxResolution { get; set; }
    public LunaMaxRefreshRate MaxRefreshRate { get; set; }

    #pragma warning disable CS0067 // Event is never used
        public event EventHandler<bool>? Plugged;
        public event EventHandler<bool>? Streamable;
        public event EventHandler<bool>? RetinaEnabled;
        public event EventHandler<LunaArrangement>? ArrangementChanged;
        public event EventHandler<float>? SetupProgressChanged;
        public event EventHandler<bool>? ShouldReplugChanged;
    #pragma warning restore CS0067 // Event is never used

    /// <summary>
    /// The replug request is cleared before anything else. Plugging in then sets progress to 0.2.
    /// Unplugging raises Streamable(false) before progress returns to 0, so listeners see streaming
    /// stop before the setup progress resets.
    /// </summary>
    public void MockPlugged(bool plugged)
    {
        MockShouldReplug(false);

        IsPlugged = plugged;
        Plugged?.Invoke(this, plugged);

        if (plugged)
        {
            // Simulate first step complete when plugged
            MockSetupProgress(0.2f);
        }
        else
        {
            MockStreamable(false);
            MockSetupProgress(0);
        }
    }
    public void MockShouldReplug(bool shouldReplug)
    {
        // Each Mock setter updates its property before raising the event, so handlers that read
        // the property back see the new value.
        ShouldReplug = shouldReplug;
        ShouldReplugChanged?.Invoke(this, shouldReplug);
    }
    public void MockSetupProgress(float progress)
    {
        SetupProgress = progress;
        SetupProgressChanged?.Invoke(this, SetupProgress);
    }
    public void MockStreamable(bool streamable)
    {
        IsStreamable = streamable;
        Streamable?.Invoke(this, streamable);
    }

    public void MoveLunaLeft()
    {
        // The event is raised even when Luna is already on this side.
        Arrangement = LunaArrangement.Left;
        ArrangementChanged?.Invoke(this, Arrangement);
    }

    public void MoveLunaRight()
    {
        Arrangement = LunaArrangement.Right;
        ArrangementChanged?.Invoke(this, Arrangement);
    }

    /// <summary>
    /// Fixed values: index 2 and a 400x100 selection whose top-left corner is at (300, 200).
    /// </summary>
    public int SelectedMonitorIdx { get; } = 2;
    public Rect Selection { get; } = new Rect(300, 200, 400, 100);
    public event EventHandler? NeedsRefresh;
    public event EventHandler<int>? MonitorIdxUpdated;
    public event EventHandler<Rect>? FrameUpdated;

    public CursorRenderingType CursorRendering { get; set; } = CursorRenderingType.Regular;

    public bool DumpLunaEdid { get; set; } = false;

    public bool UseRetinaResolution { get; set; } = true;
    public event EventHandler<bool>? UseRetinaResolutionUpdated;

    /// <summary>
    /// Each read returns a new default AppInfo.
    /// </summary>
    public AppInfo FrontmostApp => new AppInfo();
    public event EventHandler<AppInfo>? FrontmostAppUpdated;
}
