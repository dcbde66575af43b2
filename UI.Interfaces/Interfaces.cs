/*
 * Contracts between the UI and the state layer. ISettings holds the stored preferences and raises
 * a change notice for each one. IStateSync gathers every area of live state into one object:
 * accessories, connectivity, Luna, stargate, debug, video and workspace. It adds a reset to the
 * suggested values. LiquidApp exposes its server's global state through it. Changes reach
 * subscribers through the events paired with each property, carrying the new value. IStargateCalcs
 * provides the fullscreen and zoomed rect geometry that selections are built from.
 */
using System.ComponentModel;
using System.Windows;

namespace UI.Interfaces
{
    public interface ISettings : INotifyPropertyChanged
    {
        bool Boarded { get; set; }
        bool CheckDepsEveryLaunch { get; set; }
        bool ManualWiFiOptionInHome { get; set; }
        bool CloseToSysTray { get; set; }
        bool ShowWelcomeScreen { get; set; }
        bool RetinaModeEnabled { get; set; }
        bool GPUDiffEnabled { get; set; }
        /// <summary>
        /// Nullable, so "not known" can be told apart from on and off.
        /// </summary>
        bool? HIDEnabled { get; set; }
        void RevokeAccessToKnownDevices();
        /// <summary>
        /// Async; a null argument means retina availability is not known.
        /// </summary>
        Task ResetToSuggested(bool? retinaModeAvailability);
        void LunaSetRetinaEnabled(bool enabled);
        void ResetLunaRetinaSettings();
    }

    public interface IAccessoriesWarehouse
    {
        NewItemsInfo NewItemsInfo { get; }
        event EventHandler<NewItemsInfo>? NewItemsInfoChanged;
        void PollNetwork();
        void MarkNewItemsAsSeen();
    }

    public interface IConnectivity
    {
        AllowedDataLinkType AllowedDataLinkType { get; set; }
        DataLinkType CurrentDataLinkType { get; }
        SignalStrength SignalStrength { get; }
        event EventHandler? LinkTypeOrStrengthChanged;
        bool OfficeMode { get; set; }
    }

    public interface IDebug
    {
        CursorRenderingType CursorRendering { get; set; }
        bool DumpLunaEdid { get; set; }
    }

    public interface ILuna
    {
        bool AllowDebugActions { get; }
        /// <summary>
        /// Each Mock method sets the matching state for testing, so subscribers of the paired event
        /// can be exercised.
        /// </summary>
        bool IsPlugged { get; }
        event EventHandler<bool>? Plugged;
        void MockPlugged(bool plugged);
        void MockShouldReplug(bool shouldReplug);
        void MockSetupProgress(float progress);
        bool IsStreamable { get; }
        event EventHandler<bool>? Streamable;
        void MockStreamable(bool streamable);
        bool IsRetinaEnabled { get; }
        bool IsRetinaRequested { get; }
        event EventHandler<bool>? RetinaEnabled;
        LunaArrangement Arrangement { get; }
        event EventHandler<LunaArrangement>? ArrangementChanged;
        float SetupProgress { get; }
        event EventHandler<float>? SetupProgressChanged;
        bool ShouldReplug { get; }
        event EventHandler<bool>? ShouldReplugChanged;
        LunaUnitType UnitType { get; }
        bool InitDeviceSetupRun { get; set; }
        byte InitDeviceSetupFailedAttempts { get; set; }
        void MoveLunaLeft();
        void MoveLunaRight();
        LunaMaxResolution MaxResolution { get; set; }
        LunaMaxRefreshRate MaxRefreshRate { get; set; }
        bool TeleprompterMode { get; set; }
    }

    public interface IStargate
    {
        event EventHandler? NeedsRefresh;
        int SelectedMonitorIdx { get; }
        event EventHandler<int>? MonitorIdxUpdated;
        Rect Selection { get; }
        event EventHandler<Rect>? FrameUpdated;
    }

    public interface IVideo
    {
        bool UseRetinaResolution { get; set; }
        event EventHandler<bool>? UseRetinaResolutionUpdated;
    }

    public interface IWorkspace
    {
        AppInfo FrontmostApp { get; }
        event EventHandler<AppInfo>? FrontmostAppUpdated;
    }

    /// <summary>
    /// The one object the UI binds to for all live engine state.
    /// </summary>
    public interface IStateSync : IAccessoriesWarehouse, IConnectivity, ILuna, IStargate, IDebug, IVideo, IWorkspace
    {
        void ResetToSuggested();
    }

    public interface IStargateCalcs
    {
        Rect FullscreenRect(Size monitorSize);
        /// <summary>
        /// Combines the monitor size with its scale and the zoom factor to produce the client rect.
        /// </summary>
        Rect ZoomedClientRect(Size monitorSize, Point monitorScale, float zoom);
    }
}
