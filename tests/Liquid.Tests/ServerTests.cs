/*
 * Tests the Server's engine features through the shared Engine: the missing-dependency list, the
 * QR code of its address, and pairing. They also cover the quality and link lines from a client,
 * the panic path, and single-instance detection with wake-up. Shutdown sent over the app mutex
 * port and recovery from a state sync written by a newer version complete the set. Environment
 * variables steer the engine and are unset afterwards. Asynchronous outcomes are awaited with
 * Engine.WaitFor.
 */
using LiquidFFI;
using UI.Interfaces;
using Xunit;

namespace Liquid.Tests;

public class ServerTests
{
    [Fact]
    public void MissingDepsMapsTheEnginesList()
    {
        // Entries are separated by ';' and fields are Id:Operation:UseCase. "UsbSupport" maps to
        // USBSupport and "RebootNeeded" to Operation.Reboot.
        Engine.setenv("LIQUID_MISSING_DEPS", "HidDriver:Install:pen input;UsbSupport:RebootNeeded:USB link", 1);

        var deps = Server.MissingDeps();

        Assert.Equal(2, deps.Count);
        Assert.Equal((UI.Interfaces.DependencyId.HidDriver, "pen input", UI.Interfaces.Operation.Install), (deps[0].Id, deps[0].UseCase, deps[0].Operation));
        // The second entry's use case is not checked.
        Assert.Equal((UI.Interfaces.DependencyId.USBSupport, UI.Interfaces.Operation.Reboot), (deps[1].Id, deps[1].Operation));
        Engine.unsetenv("LIQUID_MISSING_DEPS");
    }

    [Fact]
    public void ConnectivityGivesAQrCodeOfTheServersAddress()
    {
        // The QR string is set asynchronously after start.
        Engine.WaitFor(() => Engine.Server.QrString != null);

        Assert.StartsWith("liquid://127.0.0.1:", Engine.Server.QrString);
        // The modules form a square grid, so the count must be a perfect square at least 21 wide,
        // and at least one entry has its low bit set.
        int width = (int)Math.Sqrt(Engine.Server.QrCode.Count);
        Assert.True(width >= 21);
        Assert.Equal(width * width, Engine.Server.QrCode.Count);
        Assert.Contains(Engine.Server.QrCode, module => (module & 1) == 1);
    }

    [Fact]
    public void PairingWaitsForApprovalAndRejectionDropsTheClient()
    {
        // The rejected client must get REJECTED and then end of stream, shown by the null read.
        using (var rejected = Engine.Connect())
        {
            rejected.Send("PAIR Stranger");
            Engine.WaitFor(() => Engine.Server.PendingPairingName == "Stranger");
            Engine.Server.ApprovePairing(false);
            Assert.Equal("REJECTED", rejected.Read());
            Assert.Null(rejected.Read());
        }

        using var client = Engine.Connect();
        client.Send("PAIR iPad");
        Engine.WaitFor(() => Engine.Server.PendingPairingName == "iPad");
        Engine.Server.ApprovePairing(true);

        // The approved client gets OK, and the pending name is cleared once the peer is recorded.
        Assert.Equal("OK", client.Read());
        Engine.WaitFor(() => Engine.Server.PeerName == "iPad");
        Assert.Null(Engine.Server.PendingPairingName);
    }

    [Fact]
    public void QualityAndLinkLinesReachTheServerUntilTheClientLeaves()
    {
        IConnectivity link = Engine.State;
        var linked = new TaskCompletionSource<bool>();
        var disconnected = new TaskCompletionSource<bool>();
        EventHandler onLink = (_, _) =>
        {
            if (link.CurrentDataLinkType == DataLinkType.WiFi && link.SignalStrength == SignalStrength.Medium) linked.TrySetResult(true);
        };
        EventHandler<liquid_server_manager_event_type_t> watch = (_, e) =>
        {
            if (e == Engine.Event("ClientDisconnected")) disconnected.TrySetResult(true);
        };
        link.LinkTypeOrStrengthChanged += onLink;
        using (var client = Engine.Connect())
        {
            // The assertions tie the first field to rtt (12.5) and the fourth to throughput
            // (80.25). "LINK 2 2" must show up as WiFi with Medium strength.
            client.Send("QUALITY 12.5 14 3 80.25 79");
            client.Send("LINK 2 2");
            Engine.WaitFor(() => Engine.Server.CurrentQuality?.rtt == 12.5);
            Assert.True(Engine.WaitFor(linked));
            // Subscribed before the using block ends, so the disconnect caused by disposal is not
            // missed.
            Engine.Server.LiquidEvent += watch;
        }

        // The last quality reading stays after the client leaves.
        Assert.Equal(80.25, Engine.Server.CurrentQuality!.Value.throughput);
        Assert.True(Engine.WaitFor(disconnected));
        // After the disconnect, the link falls back to NoLink and NotConnected.
        Engine.WaitFor(() => link.CurrentDataLinkType == DataLinkType.NoLink && link.SignalStrength == SignalStrength.NotConnected);
        link.LinkTypeOrStrengthChanged -= onLink;
        Engine.Server.LiquidEvent -= watch;
    }

    [Fact]
    public void CrashLiquidThrowsWithThePanicCode()
    {
        var e = Assert.Throws<LiquidException>(() => Engine.Server.CrashLiquid());
        Assert.Equal(liquid_result_code_t.LiquidResultRustPanicError, e.Result.Code);
    }

    [Fact]
    public void ASecondServerOfTheSameAppFailsAndWakesTheFirst()
    {
        var wokenUp = new TaskCompletionSource<bool>();
        Engine.Server.WokenUp += (_, _) => wokenUp.TrySetResult(true);

        // Same bundle as the running server: construction fails, and the first instance is woken.
        var e = Assert.Throws<LiquidException>(() => new Server(Engine.Bundle, "", new Version(1, 2, 3, 4)));

        Assert.Equal(liquid_result_code_t.LiquidResultInstaceAlreadyRunning, e.Result.Code);
        Assert.True(Engine.WaitFor(wokenUp));
    }

    [Fact]
    public void ShutdownFromAnInstallerReachesTheServer()
    {
        var shutdown = new TaskCompletionSource<bool>();
        Engine.Server.InstructedToShutDown += (_, _) => shutdown.TrySetResult(true);

        // The port is derived from the bundle. A shutdown request sent there must be acknowledged
        // with OkMsg and then reach the running server.
        Assert.Equal(AppMutexClient.OkMsg, AppMutexClient.Send(Server.MutexPort(Engine.Bundle), AppMutexClient.ShutdownMsg));

        Assert.True(Engine.WaitFor(shutdown));
    }

    /// <summary>
    /// LiquidApp.OnStartup's path for a state sync that a newer version wrote.
    /// </summary>
    [Fact]
    public async Task ANewerStateSyncIsRebuiltAndTheSettingsFactoryReset()
    {
        // Disposed before the stop so the changed settings are saved.
        using (var settings = new Settings(Engine.Bundle, new List<Dependency>(), Engine.Server))
        {
            settings.Boarded = true;
            settings.GPUDiffEnabled = false;
        }
        ((IStateSync)Engine.State).OfficeMode = true;
        Engine.StopServer();
        // Writes a version of 99 into the state sync's version file, so the next Server sees state
        // from a newer version.
        File.WriteAllText(Path.Combine(Storage.LocalAppDataFolder(Engine.Bundle), "statesync.version"), "99\n");

        var e = Assert.Throws<LiquidException>(() => new Server(Engine.Bundle, "", new Version(1, 2, 3, 4)));
        Assert.Equal(liquid_result_code_t.LiquidResultStateSyncDowngradeError, e.Result.Code);
        // After Rebuild, the same construction succeeds.
        GlobalState.Rebuild(Engine.Bundle, "1.2.3", "4");
        using var server = new Server(Engine.Bundle, "", new Version(1, 2, 3, 4));
        using var again = new Settings(Engine.Bundle, new List<Dependency>(), server);
        try
        {
            await again.PerformOnLaunchFactoryReset();
        }
        // Its last step, the Stargate reset, names StargateApp, a WPF Application, which does not
        // load here; the steps before it have run.
        catch (FileNotFoundException wpf) when (wpf.FileName!.StartsWith("PresentationFramework"))
        {
        }

        // The factory reset restored the defaults that were changed above, including the state
        // sync's OfficeMode.
        Assert.False(again.Boarded);
        Assert.True(again.GPUDiffEnabled);
        Assert.False(((IStateSync)server.GlobalState).OfficeMode);
    }
}
