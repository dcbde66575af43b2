using LiquidFFI;
using Xunit;

namespace Liquid.Tests;

public class ServerTests
{
    [Fact]
    public void MissingDepsMapsTheEnginesList()
    {
        Engine.setenv("LIQUID_MISSING_DEPS", "HidDriver:Install:pen input;UsbSupport:RebootNeeded:USB link", 1);

        var deps = Server.MissingDeps();

        Assert.Equal(2, deps.Count);
        Assert.Equal((UI.Interfaces.DependencyId.HidDriver, "pen input", UI.Interfaces.Operation.Install), (deps[0].Id, deps[0].UseCase, deps[0].Operation));
        Assert.Equal((UI.Interfaces.DependencyId.USBSupport, UI.Interfaces.Operation.Reboot), (deps[1].Id, deps[1].Operation));
        Engine.setenv("LIQUID_MISSING_DEPS", "", 1);
    }

    [Fact]
    public void ConnectivityGivesAQrCodeOfTheServersAddress()
    {
        Engine.WaitFor(() => Engine.Server.QrString != null);

        Assert.StartsWith("liquid://127.0.0.1:", Engine.Server.QrString);
        int width = (int)Math.Sqrt(Engine.Server.QrCode.Count);
        Assert.True(width >= 21);
        Assert.Equal(width * width, Engine.Server.QrCode.Count);
        Assert.Contains(Engine.Server.QrCode, module => (module & 1) == 1);
    }

    [Fact]
    public void PairingWaitsForApprovalAndRejectionDropsTheClient()
    {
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

        Assert.Equal("OK", client.Read());
        Engine.WaitFor(() => Engine.Server.PeerName == "iPad");
        Assert.Null(Engine.Server.PendingPairingName);
    }

    [Fact]
    public void QualityLinesAndLeavingReachTheServer()
    {
        var disconnected = new TaskCompletionSource<bool>();
        EventHandler<liquid_server_manager_event_type_t> watch = (_, e) =>
        {
            if (e == Engine.Event("ClientDisconnected")) disconnected.TrySetResult(true);
        };
        using (var client = Engine.Connect())
        {
            client.Send("QUALITY 12.5 14 3 80.25 79");
            Engine.WaitFor(() => Engine.Server.CurrentQuality?.rtt == 12.5);
            Engine.Server.LiquidEvent += watch;
        }

        Assert.Equal(80.25, Engine.Server.CurrentQuality!.Value.throughput);
        Assert.True(Engine.WaitFor(disconnected));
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

        var e = Assert.Throws<LiquidException>(() => new Server(Engine.Bundle, "", new Version(1, 2, 3, 4)));

        Assert.Equal(liquid_result_code_t.LiquidResultInstaceAlreadyRunning, e.Result.Code);
        Assert.True(Engine.WaitFor(wokenUp));
    }
}
