/*
 * Value sets shared between the UI and the state sync: the project kind, dependencies with the
 * operations applied to them, link types and signal strength, the cursor rendering mode and Luna
 * options. Values follow declaration order from zero unless they are set explicitly. Default is an
 * alias of Regular, so both have the same value.
 */
namespace UI.Interfaces
{
    public enum ProjectIdentity
    {
        Luna,
        Studio
    }

    public enum DependencyId
    {
        HidDriver,
        USBSupport,
        NearHID
    }

    public enum Operation
    {
        Install,
        Update,
        Reboot,
        Remove
    }

    /// <summary>
    /// Stored as a u8; AllowedDataLinkConverter maps the values 0..3 to the ComboBox indexes.
    /// </summary>
    public enum AllowedDataLinkType
    {
        Automatic = 0,
        WiFi = 1,
        Ethernet = 2,
        USB = 3
    }

    public enum DataLinkType
    {
        NoLink,
        AccountLink,
        WiFi,
        Ethernet,
        USB,
        ThunderBolt
    }

    public enum SignalStrength
    {
        NotConnected,
        Weak,
        Medium,
        Strong
    }

    public enum CursorRenderingType
    {
        Regular,
        Default = Regular,
        ForceGPU,
        ForceCPU
    }

    public enum LunaArrangement
    {
        Left,
        Right,
        Custom
    }

    public enum LunaUnitType
    {
        Normal,
        Pro
    }

    public enum LunaMaxResolution
    {
        Off,
        Res1280x720,
        Res1920x1080,
        Res2560x1440,
        Res3840x2160
    }

    public enum LunaMaxRefreshRate
    {
        Off,
        Hz30,
        Hz60
    }
}
