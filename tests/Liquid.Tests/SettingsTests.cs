/*
 * Tests for Settings over the shared Engine bundle and server: UI flags survive into a new
 * instance, HIDEnabled stays null while NearHID still awaits installation, GPU diff and HID
 * toggles read back what was set, and revoking known-device access drops a connected client.
 */
using UI.Interfaces;
using Xunit;

namespace Liquid.Tests;

public class SettingsTests
{
    /// <summary>
    /// Every instance gets the same Engine.Bundle and Engine.Server, so instances share one store;
    /// the params array becomes the missing-dependency list, empty when none are passed.
    /// </summary>
    static Settings NewSettings(params Dependency[] missing) => new(Engine.Bundle, missing.ToList(), Engine.Server);

    [Fact]
    public void UISettingsAreKeptForANewSettingsOverTheSameStore()
    {
        // The first instance is disposed before the second is created.
        using (var settings = NewSettings())
        {
            settings.Boarded = true;
            settings.CloseToSysTray = false;
            settings.ManualWiFiOptionInHome = true;
        }

        using var again = NewSettings();
        Assert.True(again.Boarded);
        Assert.False(again.CloseToSysTray);
        Assert.True(again.ManualWiFiOptionInHome);
    }

    [Fact]
    public void HIDEnabledIsNullOnlyWhileNearHIDMustBeInstalled()
    {
        using var missing = NewSettings(new Dependency(DependencyId.NearHID, "pen input", Operation.Install));
        // A pending Remove, unlike Install, leaves HIDEnabled non-null.
        using var removing = NewSettings(new Dependency(DependencyId.NearHID, "pen input", Operation.Remove));

        Assert.Null(missing.HIDEnabled);
        Assert.NotNull(removing.HIDEnabled);
        missing.OnNewFeatureAvailable(DependencyId.NearHID);
        Assert.NotNull(missing.HIDEnabled);
    }

    [Fact]
    public void GPUDiffAndHIDSettersReachTheServicesStore()
    {
        using var settings = NewSettings();
        settings.GPUDiffEnabled = false;
        settings.HIDEnabled = true;
        Assert.False(settings.GPUDiffEnabled);
        Assert.True(settings.HIDEnabled);

        // Both values are flipped in both directions, so neither check passes just by matching an
        // initial value.
        settings.GPUDiffEnabled = true;
        settings.HIDEnabled = false;
        Assert.True(settings.GPUDiffEnabled);
        Assert.False(settings.HIDEnabled);
    }

    [Fact]
    public void RevokeAccessToKnownDevicesDropsTheConnectedClient()
    {
        var disconnected = new TaskCompletionSource<bool>();
        var connected = new TaskCompletionSource<bool>();
        EventHandler<LiquidFFI.liquid_server_manager_event_type_t> watch = (_, e) =>
        {
            if (e == Engine.Event("ClientConnected")) connected.TrySetResult(true);
            if (e == Engine.Event("ClientDisconnected")) disconnected.TrySetResult(true);
        };
        // The handler is attached before connecting so the ClientConnected event cannot be missed.
        Engine.Server.LiquidEvent += watch;
        using var client = Engine.Connect();
        Engine.WaitFor(connected);

        using var settings = NewSettings();
        settings.RevokeAccessToKnownDevices();

        Assert.True(Engine.WaitFor(disconnected));
        // After the revoke, the client's read returns null.
        Assert.Null(client.Read());
        Engine.Server.LiquidEvent -= watch;
    }
}
