/*
 * Tests the layer over the LiquidFFI bindings: a named pipe client talking to a helper socket, the
 * device setup controller's event sequence, and the network and geometry queries answered by the
 * engine. Results come back as LiquidException result codes, controller events or plain values
 * compared with what the runtime reports.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LiquidFFI;
using Xunit;

namespace Liquid.Tests;

public class NamedPipeTests
{
    [Fact]
    public void MessagesMakeTheRoundTripWithTheHelper()
    {
        // The process id keeps concurrent test runs from sharing a socket.
        string name = $"liquid-test-{Environment.ProcessId}";
        // The test acts as the helper, listening on a Unix socket named after the pipe under
        // TMPDIR. The client's pipe path ends in the same name.
        string path = Path.Combine(Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp", name);
        // Removes a stale socket file, since Bind fails if the path exists.
        File.Delete(path);
        using var helper = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        helper.Bind(new UnixDomainSocketEndPoint(path));
        helper.Listen();

        using var pipe = NamedPipeClientStream.Connect($@"\\.\pipe\{name}", TimeSpan.FromSeconds(2))!;
        using var peer = new NetworkStream(helper.Accept(), ownsSocket: true);
        Assert.False(pipe.SendMsgWithTimeout("install HidDriver"u8.ToArray(), TimeSpan.FromSeconds(1)));
        // Messages are lines: the helper reads one and answers with a newline-terminated line.
        var line = new StreamReader(peer).ReadLine();
        peer.Write("Finished\n"u8);

        Assert.Equal("install HidDriver", line);
        Assert.Equal("Finished", pipe.RecvMsgWithTimeout(TimeSpan.FromSeconds(2)));
        // With nothing more sent, the receive times out and yields null.
        Assert.Null(pipe.RecvMsgWithTimeout(TimeSpan.FromMilliseconds(50)));
        File.Delete(path);
    }

    [Fact]
    public void ConnectingWhereNothingListensThrows()
    {
        var e = Assert.Throws<LiquidException>(() => NamedPipeClientStream.Connect("nobody-listens-here", TimeSpan.FromMilliseconds(100)));
        Assert.Equal(liquid_result_code_t.LiquidResultExternalSocketError, e.Result.Code);
    }
}

public class DeviceSetupTests
{
    /// <summary>
    /// Collects the controller's events in order. The test fails if Start's task has not finished
    /// within five seconds.
    /// </summary>
    static List<LunaDeviceSetupController.DeviceSetupEvent> RunSetup()
    {
        var events = new List<LunaDeviceSetupController.DeviceSetupEvent>();
        var controller = new LunaDeviceSetupController();
        controller.UpdateEvent += (_, e) => events.Add(e);
        Assert.True(controller.Start(Engine.Server).Wait(TimeSpan.FromSeconds(5)));
        return events;
    }

    [Fact]
    public void ProgressThenCompleteWhileLunaIsPlugged()
    {
        ((UI.Interfaces.ILuna)Engine.State).MockPlugged(true);

        var events = RunSetup();

        // The order must be: progress events, then exactly one Complete last.
        Assert.Equal(liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Complete, events.Last().EventType);
        Assert.All(events.SkipLast(1), e => Assert.Equal(liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Progress, e.EventType));
        var progress = events.SkipLast(1).Select(e => e.Progress).ToList();
        Assert.NotEmpty(progress);
        // Order() returning the same sequence means progress never went down.
        Assert.Equal(progress.Order(), progress);
    }

    [Fact]
    public void FailsWithItsReasonWhenLunaIsUnplugged()
    {
        ((UI.Interfaces.ILuna)Engine.State).MockPlugged(false);

        // Unplugged gives one event only, with no progress before the failure.
        var failure = Assert.Single(RunSetup());

        Assert.Equal(liquid_luna_device_setup_event_type_t.liquid_luna_device_setup_event_type_t_Failed, failure.EventType);
        Assert.Equal("Luna is unplugged", failure.FailureMsg);
    }
}

public class EngineQueriesTests
{
    [Fact]
    public void NetworksReportAnInterfaceInUseAndItsAddress()
    {
        // Every (interface name, address) pair for non-loopback IPv4 addresses on this machine.
        var ipv4 = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (n.Name, a.Address)))
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .ToList();

        string? network = Networks.GetConnected();
        IPAddress? address = Networks.GetMainIp();

        // Either both queries report nothing or both report something.
        Assert.Equal(network == null, address == null);
        if (network != null)
        {
            // The reported network and address must belong to the same interface.
            Assert.Contains((network, address!), ipv4);
        }
    }

    // The geometry types are reached by reflection: the tests compile without WindowsBase.
    static object Geometry(string type, params object[] args) =>
        Activator.CreateInstance(Type.GetType($"System.Windows.{type}, WindowsBase")!, args)!;

    /// <summary>
    /// Reads the rectangle's fields in X, Y, Width, Height order, for comparison with arrays.
    /// </summary>
    static double[] Bounds(object rect) =>
        new[] { "X", "Y", "Width", "Height" }.Select(name => (double)rect.GetType().GetProperty(name)!.GetValue(rect)!).ToArray();

    [Fact]
    public void SelectionMathsComeFromTheEngine()
    {
        // Built for an 800x600 size, compared below against a 1920x1080 monitor.
        var calc = Activator.CreateInstance(typeof(StargateCalc), Geometry("Size", 800d, 600d))!;
        var monitor = Geometry("Size", 1920d, 1080d);

        var full = typeof(StargateCalc).GetMethod("FullscreenRect")!.Invoke(calc, new[] { monitor })!;
        var zoomed = typeof(StargateCalc).GetMethod("ZoomedClientRect")!.Invoke(calc, new[] { monitor, Geometry("Point", 2d, 2d), 2f })!;

        // 800x600 scaled to width 1920 gives height 1440. Centred on 1080, the top is (1080 −
        // 1440) / 2 = −180.
        Assert.Equal(new[] { 0d, -180d, 1920d, 1440d }, Bounds(full));
        // The expected values equal an unscaled 800x600 centred on the monitor: (1920 − 800) / 2 =
        // 560 and (1080 − 600) / 2 = 240.
        Assert.Equal(new[] { 560d, 240d, 800d, 600d }, Bounds(zoomed));
    }
}
